using MelreNo.Core.Enums;
using MelreNo.Core.Models;
using MelreNo.Data.Context;
using MelreNo.Data.Repositories;
using MelreNo.Data.Services;
using Microsoft.EntityFrameworkCore;

namespace MelreNo.Tests;

public class DataTests
{
    [Fact]
    public async Task SchemaUpdate_adds_a_missing_column_with_its_default_and_moves_mode_0_to_custom()
    {
        await using var context = await TestSupport.MigratedContextAsync();
        // Month 7 is lost with the dropped column, so reading 0 back shows the value comes from
        // the column default.
        var job = new JobDefinition { Id = Guid.NewGuid(), Name = "alt", ScheduleMode = (ScheduleMode)0, Month = 7 };
        await new SchedulerRepository(context).AddJobAsync(job);
        // Dropping the column makes the schema look older than the model, which the updater must
        // repair.
        await context.Database.ExecuteSqlRawAsync("ALTER TABLE Jobs DROP COLUMN Month");

        await new DatabaseSchemaUpdater(context).UpdateAsync();

        // A second context on the same file reads from disk, so entities tracked by the first
        // context cannot answer the query.
        await using var fresh = new SchedulerDbContext(TestSupport.DbOptions(context.Database.GetDbConnection().DataSource));
        var stored = await new SchedulerRepository(fresh).GetJobAsync(job.Id);
        Assert.Equal(0, stored.Month);
        Assert.Equal(ScheduleMode.Custom, stored.ScheduleMode);
    }

    [Fact]
    public async Task Repository_adds_updates_gets_and_deletes_jobs()
    {
        await using var context = await TestSupport.MigratedContextAsync();
        var repository = new SchedulerRepository(context);
        var job = new JobDefinition { Id = Guid.NewGuid(), Name = "a", DailyTime = new TimeSpan(7, 30, 15) };

        await repository.AddJobAsync(job);
        job.Name = "b";
        await repository.UpdateJobAsync(job);
        // Deleting an id that does not exist must neither throw nor remove anything; the
        // Assert.Single below relies on that.
        await repository.DeleteJobAsync(Guid.NewGuid());

        await using var fresh = new SchedulerDbContext(TestSupport.DbOptions(context.Database.GetDbConnection().DataSource));
        var stored = Assert.Single(await new SchedulerRepository(fresh).GetJobsAsync());
        Assert.Equal("b", stored.Name);
        Assert.Equal(new TimeSpan(7, 30, 15), stored.DailyTime);

        await repository.DeleteJobAsync(job.Id);
        Assert.Null(await repository.GetJobAsync(job.Id));
    }

    [Fact]
    public async Task MonitorItems_show_status_of_the_newest_run_and_the_next_run()
    {
        await using var context = await TestSupport.MigratedContextAsync();
        var repository = new SchedulerRepository(context);
        // Only the six-field form with "?" gets a NextRun; the five-field expression and the plain
        // text both yield null, as asserted below.
        var ready = new JobDefinition { Id = Guid.NewGuid(), Name = "ready", CronExpression = "0 0 2 * * ?" };
        var ok = new JobDefinition { Id = Guid.NewGuid(), Name = "ok", CronExpression = "0 0 2 * *" };
        var failed = new JobDefinition { Id = Guid.NewGuid(), Name = "failed", CronExpression = "kein cron" };
        foreach (var job in new[] { ready, ok, failed })
            await repository.AddJobAsync(job);
        var start = DateTime.UtcNow.AddMinutes(-10);
        // The older run failed and the newer one succeeded, so the status has to come from the
        // newest run alone.
        await repository.AddExecutionAsync(new JobExecution { JobId = ok.Id, StartTime = start, Success = false, Message = "alt" });
        await repository.AddExecutionAsync(new JobExecution { JobId = ok.Id, StartTime = start.AddMinutes(1), Success = true, DurationMs = 42 });
        await repository.AddExecutionAsync(new JobExecution { JobId = failed.Id, StartTime = start, Success = false, Message = "kaputt" });

        var items = (await repository.GetMonitorItemsAsync()).ToDictionary(i => i.Name);

        Assert.Equal("READY", items["ready"].Status);
        Assert.Null(items["ready"].LastRun);
        var next = Assert.NotNull(items["ready"].NextRun);
        Assert.Equal(new TimeSpan(2, 0, 0), next.TimeOfDay);
        // NextRun is local time at 02:00, today or tomorrow, so it lies within one day from now.
        Assert.InRange(next, DateTime.Now, DateTime.Now.AddDays(1));

        Assert.Equal("OK", items["ok"].Status);
        Assert.Equal(42, items["ok"].DurationMs);
        // StartTime is written in UTC and LastRun comes back in local time; a tolerance of 1 ms is
        // allowed.
        Assert.Equal(start.AddMinutes(1).ToLocalTime(), items["ok"].LastRun!.Value, TimeSpan.FromMilliseconds(1));
        Assert.Null(items["ok"].NextRun);

        Assert.Equal("ERROR", items["failed"].Status);
        Assert.Equal("kaputt", items["failed"].Message);
        Assert.Null(items["failed"].NextRun);
    }
}
