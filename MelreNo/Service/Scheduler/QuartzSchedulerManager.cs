using MelreNo.Core.Enums;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Models;
using MelreNo.Service.Jobs;
using Quartz;
using Quartz.Impl.Matchers;
using Serilog;

namespace MelreNo.Service.Scheduler;

/// <summary>
/// Keeps the Quartz scheduler in line with the database: each active job is one DynamicJob keyed
/// by the job's Id. The schedule it was set up with is kept in its JobDataMap, so a sync can tell
/// a changed schedule. The job is durable: one that has no trigger (a run-once time in the past,
/// a refused cron expression, a run-once that has fired) stays with its schedule, so later syncs
/// neither schedule nor report it again until the schedule is changed.
/// </summary>
public class QuartzSchedulerManager
{
    public const string Group = "MelreNo";
    private const string ScheduleKey = "Schedule";

    private readonly ISchedulerFactory _schedulerFactory;
    private readonly ISchedulerRepository _repository;

    public QuartzSchedulerManager(ISchedulerFactory schedulerFactory, ISchedulerRepository repository)
    {
        _schedulerFactory = schedulerFactory;
        _repository = repository;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var scheduler = await _schedulerFactory.GetScheduler(cancellationToken);
        foreach (var job in (await _repository.GetJobsAsync()).Where(j => j.IsActive))
            await ScheduleAsync(scheduler, job, cancellationToken);

        Log.Information("Scheduler initialisiert: {Count} Job(s) geplant",
            (await scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals(Group), cancellationToken)).Count);
    }

    /// <summary>
    /// New and changed active jobs are (re)scheduled; deactivated and deleted ones are removed.
    /// </summary>
    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        var scheduler = await _schedulerFactory.GetScheduler(cancellationToken);
        var active = (await _repository.GetJobsAsync()).Where(j => j.IsActive)
            .ToDictionary(j => new JobKey(j.Id.ToString(), Group));

        foreach (var key in await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(Group), cancellationToken))
        {
            if (!active.TryGetValue(key, out var job))
            {
                await scheduler.DeleteJob(key, cancellationToken);
                Log.Information("Job {JobId} aus dem Scheduler entfernt", key.Name);
                continue;
            }

            var detail = await scheduler.GetJobDetail(key, cancellationToken);
            if (detail?.JobDataMap.GetString(ScheduleKey) == ScheduleOf(job))
            {
                active.Remove(key);
                continue;
            }

            await scheduler.DeleteJob(key, cancellationToken);
            Log.Information("Zeitplan von Job {JobName} geändert", job.Name);
        }

        foreach (var job in active.Values)
            await ScheduleAsync(scheduler, job, cancellationToken);
    }

    private static string ScheduleOf(JobDefinition job) =>
        job.ScheduleMode == ScheduleMode.RunOnce ? "once " + job.RunOnceAt.ToString("O") : job.CronExpression;

    private static async Task ScheduleAsync(IScheduler scheduler, JobDefinition job, CancellationToken cancellationToken)
    {
        var key = new JobKey(job.Id.ToString(), Group);
        var trigger = TriggerBuilder.Create().WithIdentity(key.Name, Group).ForJob(key);
        var detail = JobBuilder.Create<DynamicJob>()
            .WithIdentity(key)
            .StoreDurably()
            .UsingJobData(DynamicJob.JobIdKey, job.Id.ToString())
            .UsingJobData(ScheduleKey, ScheduleOf(job))
            .Build();

        if (job.ScheduleMode == ScheduleMode.RunOnce)
        {
            var at = new DateTimeOffset(DateTime.SpecifyKind(job.RunOnceAt, DateTimeKind.Local));
            if (at <= DateTimeOffset.Now)
            {
                Log.Information("Job {JobName}: Einmal-Termin {RunOnceAt} liegt in der Vergangenheit - nicht geplant",
                    job.Name, job.RunOnceAt);
                await scheduler.AddJob(detail, true, cancellationToken);
                return;
            }
            trigger.StartAt(at);
        }
        else
        {
            try
            {
                trigger.WithCronSchedule(job.CronExpression);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Job {JobName}: ungültiger Cron-Ausdruck '{Cron}' - nicht geplant",
                    job.Name, job.CronExpression);
                await scheduler.AddJob(detail, true, cancellationToken);
                return;
            }
        }

        await scheduler.ScheduleJob(detail, trigger.Build(), cancellationToken);
        Log.Information("Job {JobName} geplant: {Cron}", job.Name, ScheduleOf(job));
    }
}
