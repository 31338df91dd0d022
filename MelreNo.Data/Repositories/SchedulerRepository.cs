/*
 * Gives the scheduler's job and execution tables a persistence layer, where each write saves to
 * the database before it returns. It also builds a monitor view that pairs every job with its
 * newest execution and the next time its CRON schedule is due.
 */
using MelreNo.Core.Interfaces;
using MelreNo.Core.Models;
using MelreNo.Data.Context;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelreNo.Data.Repositories
{
    public class SchedulerRepository : ISchedulerRepository
    {
        private readonly SchedulerDbContext _context;

        public SchedulerRepository(SchedulerDbContext context)
        {
            _context = context;
        }

        public async Task<List<JobDefinition>> GetJobsAsync()
        {
            // Loads every job in one query, with no filter or ordering.
            return await _context.Jobs.ToListAsync();
        }

        public async Task<JobDefinition> GetJobAsync(Guid id)
        {
            // Yields null when no job has this id, so callers must check the result.
            return await _context.Jobs
                .FirstOrDefaultAsync(x => x.Id == id);
        }

        public async Task AddJobAsync(JobDefinition job)
        {
            await _context.Jobs.AddAsync(job);
            await _context.SaveChangesAsync();
        }

        public async Task UpdateJobAsync(JobDefinition job)
        {
            // Update tracks the whole entity as modified, so every mapped column is written back,
            // not just the ones that changed.
            _context.Jobs.Update(job);
            await _context.SaveChangesAsync();
        }

        public async Task DeleteJobAsync(Guid id)
        {
            var job = await _context.Jobs
                .FirstOrDefaultAsync(x => x.Id == id);

            // An unknown id does nothing and skips the save rather than throwing.
            if (job != null)
            {
                _context.Jobs.Remove(job);
                await _context.SaveChangesAsync();
            }
        }

        public async Task AddExecutionAsync(JobExecution execution)
        {
            await _context.JobExecutions.AddAsync(execution);
            await _context.SaveChangesAsync();
        }

        /// <summary>Zeitstempel aus DB (UTC) in lokale Zeit umwandeln.</summary>
        private static DateTime? ToLocal(DateTime? utc)
        {
            if (!utc.HasValue) return null;
            // Marking the value as UTC first makes ToLocalTime shift it even if it came back
            // tagged as local, so a stored 08:00 UTC shows as 10:00 under a UTC+2 zone.
            return DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();
        }


public async Task<List<JobMonitorItem>> GetMonitorItemsAsync()
{
    var jobs = await _context.Jobs.ToListAsync();

    // Newest-first ordering lets the per-job FirstOrDefault below pick the latest execution
    // without a grouping query.
    var executions = await _context.JobExecutions
        .OrderByDescending(x => x.StartTime)
        .ToListAsync();

    return jobs.Select(job =>
    {
        var execution = executions
            .FirstOrDefault(x => x.JobId == job.Id);

        DateTime? nextRun = null;

        try
        {
            if (!string.IsNullOrWhiteSpace(job.CronExpression))
            {
                var cron = Cronos.CronExpression.Parse(
                    job.CronExpression,
                    Cronos.CronFormat.IncludeSeconds);

                // The schedule is read in the local zone, and false excludes the current instant
                // itself. Cronos hands back a UTC value, which is shifted to local time below.
                var nextUtc = cron.GetNextOccurrence(
                    DateTime.UtcNow,
                    TimeZoneInfo.Local,
                    false);

                if (nextUtc.HasValue)
                    nextRun = nextUtc.Value.ToLocalTime();
            }
        }
        catch
        {
            // Invalid CRON ignorieren
        }

        // A job with no execution shows READY, LastSuccess false, DurationMs 0 and an empty
        // Message.
        return new JobMonitorItem
        {
            JobId = job.Id,
            Name = job.Name,
            Type = job.Type.ToString(),
            CronExpression = job.CronExpression,
            IsActive = job.IsActive,

            // DB speichert DateTime.UtcNow – muss auf Display nach Lokal konvertiert werden
            LastRun = ToLocal(execution?.StartTime),
            NextRun = nextRun,

            LastSuccess = execution?.Success ?? false,
            DurationMs = execution?.DurationMs ?? 0,
            Status = execution == null
                ? "READY"
                : execution.Success ? "OK" : "ERROR",
            Message = execution?.Message ?? ""
        };
    }).ToList();
 }
 }

}
