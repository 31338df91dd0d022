using System.Diagnostics;
using MelreNo.Core.Configuration;
using MelreNo.Core.Enums;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Models;
using MelreNo.Core.Security;
using MelreNo.Data.Context;
using MelreNo.Data.Repositories;
using MelreNo.Jobs;
using MelreNo.Service.Helpers;
using MelreNo.Service.Jobs;
using MelreNo.Service.Scheduler;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Quartz;

namespace MelreNo.Tests;

public class ServiceTests
{
    /// <summary>
    /// Records each notified execution instead of sending mail, and every connection test succeeds;
    /// the lock covers runs that notify from several threads.
    /// </summary>
    public class RecordingNotifier : IJobNotificationService
    {
        public readonly List<JobExecution> Sent = new();

        public Task<NotificationTestResult> TestConnectionAsync(JobDefinition job, CancellationToken cancellationToken) =>
            Task.FromResult(new NotificationTestResult(true, ""));

        public Task NotifyAsync(JobDefinition job, JobExecution execution, CancellationToken cancellationToken)
        {
            lock (Sent) Sent.Add(execution);
            return Task.CompletedTask;
        }
    }

    /// <summary>The service's registrations (Program.cs) on a migrated temporary database.</summary>
    private static async Task<ServiceProvider> ServicesAsync(IJobNotificationService notifier)
    {
        // Each provider gets a database file of its own, so tests never see each other's jobs.
        var file = Path.Combine(TestSupport.TempDirectory(), "scheduler.db");
        var services = new ServiceCollection();
        services.AddDbContext<SchedulerDbContext>(options => options.UseSqlite($"Data Source={file}"));
        services.AddScoped<ISchedulerRepository, SchedulerRepository>();
        services.AddTransient<FtpJobExecutor>();
        services.AddTransient<SftpJobExecutor>();
        services.AddTransient<ExecutableJobExecutor>();
        services.AddSingleton<JobExecutorFactory>();
        // The parameter's static type registers this instance as IJobNotificationService.
        services.AddSingleton(notifier);
        services.AddTransient<JobRunner>();
        services.AddTransient<DynamicJob>();
        services.AddScoped<QuartzSchedulerManager>();
        // Quartz keeps the first logger factory in a static; one the provider does not dispose
        // keeps it usable for the next test's scheduler.
        services.AddLogging().AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.AddQuartz();
        var provider = services.BuildServiceProvider();
        // The context is scoped, so migrating needs a scope of its own.
        using var scope = provider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<SchedulerDbContext>().Database.MigrateAsync();
        return provider;
    }

    private static string Program(string name, string script)
    {
        // Scripts go into the programs folder under the test run's base directory; the executor
        // refuses programs anywhere else.
        var folder = Path.Combine(PathConfiguration.Create().BaseDirectory, ExecutablePolicy.ProgramsFolderName);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        // 0b111_101_101 is octal 755: read, write and execute for the owner, read and execute for
        // group and others.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    [Fact]
    public async Task Service_start_without_licence_logs_the_refusal_and_creates_no_database()
    {
        var baseDirectory = TestSupport.TempDirectory();
        // Runs the real service as a child process with a base directory that holds no licence, so
        // it has to stop at startup.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MelreNo.dll"));
        start.Environment["MELRENO_BASEDIR"] = baseDirectory;
        using var service = Process.Start(start)!;
        // The 60 s cap turns a service that keeps running into a failure instead of a hang.
        await service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));

        var log = await File.ReadAllTextAsync(Directory.GetFiles(Path.Combine(baseDirectory, "Logs"), "service-*.log").Single());
        Assert.Contains("License validation failed - aborting startup", log);
        // The missing database file shows that the licence check runs before the database is set
        // up.
        Assert.False(File.Exists(Path.Combine(baseDirectory, "Data", "scheduler.db")));
    }

    [Fact]
    public async Task Scheduler_runs_active_jobs_and_sync_removes_deactivated_and_deleted_ones()
    {
        await using var provider = await ServicesAsync(new RecordingNotifier());
        using var scope = provider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISchedulerRepository>();
        // "every" fires each second and "other" only at 03:00, so only "every" can run within the
        // deadline; its run, even a failed one, moves it off READY.
        var every = new JobDefinition { Id = Guid.NewGuid(), Name = "every", Type = JobType.TSQL, IsActive = true, CronExpression = "* * * * * ?" };
        var other = new JobDefinition { Id = Guid.NewGuid(), Name = "other", Type = JobType.TSQL, IsActive = true, CronExpression = "0 0 3 * * ?" };
        foreach (var job in new[] { every, other })
            await repository.AddJobAsync(job);

        var scheduler = await provider.GetRequiredService<ISchedulerFactory>().GetScheduler();
        await scheduler.Start();
        try
        {
            var manager = scope.ServiceProvider.GetRequiredService<QuartzSchedulerManager>();
            await manager.InitializeAsync();

            var deadline = DateTime.UtcNow.AddSeconds(10);
            while ((await repository.GetMonitorItemsAsync()).Single(i => i.JobId == every.Id).Status == "READY")
            {
                Assert.True(DateTime.UtcNow < deadline, "the job never ran");
                await Task.Delay(200);
            }

            every.IsActive = false;
            await repository.UpdateJobAsync(every);
            await repository.DeleteJobAsync(other.Id);
            // Sync has to unschedule both the deactivated job and the deleted one, which leaves
            // the group empty.
            await manager.SyncAsync();

            Assert.Empty(await scheduler.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<JobKey>.GroupEquals(QuartzSchedulerManager.Group)));
        }
        finally
        {
            // Shutdown(true) waits for running jobs, so none touches the provider after it is
            // disposed.
            await scheduler.Shutdown(true);
        }
    }

    [Fact]
    public async Task Scheduler_reports_a_past_run_once_and_a_refused_cron_once_until_the_schedule_changes()
    {
        await using var provider = await ServicesAsync(new RecordingNotifier());
        using var scope = provider.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISchedulerRepository>();
        var marker = Guid.NewGuid().ToString("N");
        // A single run an hour ago can never fire, and the cron text cannot be parsed; the marker
        // finds this test's lines in the shared sink.
        var past = new JobDefinition { Id = Guid.NewGuid(), Name = "past " + marker, IsActive = true, ScheduleMode = ScheduleMode.RunOnce, RunOnceAt = DateTime.Now.AddHours(-1) };
        var broken = new JobDefinition { Id = Guid.NewGuid(), Name = "broken " + marker, IsActive = true, CronExpression = "kein cron" };
        await repository.AddJobAsync(past);
        await repository.AddJobAsync(broken);

        var scheduler = await provider.GetRequiredService<ISchedulerFactory>().GetScheduler();
        var manager = scope.ServiceProvider.GetRequiredService<QuartzSchedulerManager>();
        await manager.InitializeAsync();
        // Initialize plus two syncs: each problem must still be logged only once.
        await manager.SyncAsync();
        await manager.SyncAsync();

        Assert.Single(TestSupport.LogLines.Lines, line => line.Contains(past.Name) && line.Contains("Vergangenheit"));
        Assert.Single(TestSupport.LogLines.Lines, line => line.Contains(broken.Name) && line.Contains("ungültiger Cron"));

        // Moving the run into the future makes the job schedulable again, with exactly one
        // trigger.
        past.RunOnceAt = DateTime.Now.AddHours(1);
        await repository.UpdateJobAsync(past);
        await manager.SyncAsync();
        Assert.Single(await scheduler.GetTriggersOfJob(new JobKey(past.Id.ToString(), QuartzSchedulerManager.Group)));
        await scheduler.Shutdown();
    }

    [Fact]
    public async Task JobRunner_records_runs_logs_program_output_fails_on_exit_code_or_cancel_and_mails_only_failures_with_EmailOnErrorOnly()
    {
        var notifier = new RecordingNotifier();
        await using var provider = await ServicesAsync(notifier);
        var runner = provider.GetRequiredService<JobRunner>();
        var marker = Guid.NewGuid().ToString("N");
        // The marker is passed as an argument, so finding "Ausgabe" with it in the log shows the
        // program's output was logged.
        var ok = new JobDefinition
        {
            Id = Guid.NewGuid(), Type = JobType.Executable, FileIn = Program("echo.sh", "echo \"Ausgabe $1\""),
            Arguments = marker, DirectoryIn = TestSupport.TempDirectory(), EmailEnabled = true, EmailOnErrorOnly = true
        };
        // No executor handles TSQL, so this run fails; with mail enabled and EmailOnErrorOnly it
        // yields the one notification.
        var failed = new JobDefinition { Id = Guid.NewGuid(), Type = JobType.TSQL, EmailEnabled = true, EmailOnErrorOnly = true };
        // Mail is not enabled here, so this failure sends nothing.
        var exitCode = new JobDefinition { Id = Guid.NewGuid(), Name = "exit", Type = JobType.Executable, FileIn = Program("exit.sh", "exit 3"), DirectoryIn = ok.DirectoryIn };
        var slow = new JobDefinition
        {
            Id = Guid.NewGuid(), Type = JobType.Executable, FileIn = Program("slow.sh", "sleep 1; touch ran"), DirectoryIn = TestSupport.TempDirectory()
        };
        var repository = provider.GetRequiredService<ISchedulerRepository>();
        await repository.AddJobAsync(ok);
        await repository.AddJobAsync(failed);
        await repository.AddJobAsync(exitCode);
        await repository.AddJobAsync(slow);

        await runner.RunAsync(ok, CancellationToken.None);
        await runner.RunAsync(failed, CancellationToken.None);
        await runner.RunAsync(exitCode, CancellationToken.None);
        // The token cancels after 300 ms, before the script's one-second sleep ends; the 1.5 s
        // wait gives a surviving process time to create "ran".
        await runner.RunAsync(slow, new CancellationTokenSource(300).Token);
        await Task.Delay(1500);

        var items = (await repository.GetMonitorItemsAsync()).ToDictionary(i => i.JobId);
        Assert.Equal("OK", items[ok.Id].Status);
        Assert.Contains(TestSupport.LogLines.Lines, line => line.Contains("Ausgabe " + marker));
        Assert.Equal("ERROR", items[failed.Id].Status);
        Assert.Equal("JobType TSQL nicht unterstützt oder Executor fehlt: TSQL", items[failed.Id].Message);
        Assert.Equal("ERROR", items[exitCode.Id].Status);
        Assert.Contains("Exit-Code 3", items[exitCode.Id].Message);
        Assert.Equal("ERROR", items[slow.Id].Status);
        Assert.False(File.Exists(Path.Combine(slow.DirectoryIn, "ran")));
        // The successful job has EmailOnErrorOnly and the other failures have mail disabled, so
        // exactly one notification, a failure, is sent.
        Assert.False(Assert.Single(notifier.Sent).Success);
    }

    [Fact]
    public async Task Program_outside_the_programs_folder_is_refused_and_not_started()
    {
        var folder = TestSupport.TempDirectory();
        var script = Path.Combine(folder, "outside.sh");
        // The script creates "ran", so its absence shows the process was never started.
        File.WriteAllText(script, $"#!/bin/sh\ntouch {folder}/ran\n");
        File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);
        var job = new JobDefinition { Name = "aussen", Type = JobType.Executable, FileIn = script, DirectoryIn = folder };

        await Assert.ThrowsAsync<JobConfigurationException>(() => new ExecutableJobExecutor().ExecuteAsync(job, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(folder, "ran")));
    }
}
