/*
 * Starts the scheduler service. It prepares folders and Serilog logging, then builds a
 * Windows-service host with the database, the job executors and Quartz. Before handing control to
 * the host it runs a license check, a database backup, the EF Core migration, a schema update and
 * Quartz initialization, in that order, each in its own scope so scoped services are disposed
 * after their step. An exception inside the try other than a cancellation is logged as fatal, and
 * if it comes before RunAsync the host never runs; the log is flushed whenever the try is left.
 */
using MelreNo.Core.Configuration;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Services;
using MelreNo.Data.Context;
using MelreNo.Data.Repositories;
using MelreNo.Data.Services;
using MelreNo.Jobs;
using MelreNo.Service.Configuration;
using MelreNo.Service.Helpers;
using MelreNo.Service.Jobs;
using MelreNo.Service.Scheduler;
using MelreNo.Service.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using Renci.SshNet;
using Serilog;
using Serilog.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

internal class Program
{
    private static async Task Main(string[] args)
    {
        var paths = PathConfiguration.Create();
        LoggingConfiguration.Apply(LoggingConfiguration.Load());

        // The folders must exist first: the file sink writes into LogDirectory and SQLite needs
        // the database folder.
        Directory.CreateDirectory(paths.BaseDirectory);
        Directory.CreateDirectory(paths.LogDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(paths.DatabasePath));

        // The file sink is handed to JobRunLog.JobRunBatched as a delegate over WriteTo.
        // LevelSwitch sets the minimum level at run time, while sources starting with Microsoft,
        // System or Quartz stay at Warning and above. SSH.NET disconnect messages matched by
        // SshNetLogFilter are dropped. The file rolls daily with the date added after "service-",
        // keeps 30 files, caps each at 1024·1024·1024 = 1,073,741,824 bytes, and is shared with
        // other processes.
        Log.Logger = JobRunLog.JobRunBatched(new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LoggingConfiguration.LevelSwitch)
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Quartz", Serilog.Events.LogEventLevel.Warning)
            .Filter.ByExcluding(SshNetLogFilter.IsDisconnectNoise)
            .WriteTo,
                sinks => sinks.Async(c => c.File(
                    Path.Combine(paths.LogDirectory, "service-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 30,
                    fileSizeLimitBytes: 1024L * 1024 * 1024,
                    shared: true)))
            .CreateLogger();

        Log.Debug("BaseDirectory: {BaseDirectory}", paths.BaseDirectory);
        Log.Debug("DATABASE PATH: {Path}", paths.DatabasePath);
        Log.Debug($"DB EXISTS: {File.Exists(paths.DatabasePath)}");
        // SSH.NET's own logging is routed into Serilog.
        SshNetLoggingConfiguration.InitializeLogging(new SerilogLoggerFactory());

        try
        {
            Log.Information("MelreNo Service startet");

            // UseSerilog sends the host's Microsoft.Extensions.Logging output to the Serilog
            // logger built above.
            IHost host = Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .UseSerilog()
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton(paths);
                    services.AddDbContext<SchedulerDbContext>(options =>
                    {
                        options.UseSqlite($"Data Source={paths.DatabasePath}");

                        // EF Core reports executed commands at Debug level instead of its default.
                        options.ConfigureWarnings(w =>
                            w.Log((RelationalEventId.CommandExecuted, LogLevel.Debug)));

                        // SQL-Kommandos nur loggen, solange das Debug-Log aktiviert ist.
                        options.LogSqlWhenDebug(() => LoggingConfiguration.IsDebugEnabled);

                    });

                    // These services are scoped, which is why each startup step below opens its
                    // own scope to resolve them.
                    services.AddScoped<ISchedulerRepository, SchedulerRepository>();
                    services.AddScoped<DatabaseSchemaUpdater>();

                    // The executors are transient, so the singleton factory hands out a new one on
                    // every lookup.
                    services.AddTransient<FtpJobExecutor>();
                    services.AddTransient<SftpJobExecutor>();
                    services.AddTransient<ExecutableJobExecutor>();
                    services.AddSingleton<JobExecutorFactory>();

                    services.AddTransient<IJobNotificationService, EmailNotificationService>();
                    services.AddTransient<JobRunner>();
                    services.AddSingleton<LicenseManager>();
                    services.AddTransient<DynamicJob>();

                    services.AddScoped<QuartzSchedulerManager>();
                    services.AddHostedService<ShutdownLoggingService>();
                    services.AddHostedService<SchedulerSyncService>();

                    services.AddQuartz(q =>
                    {
                        // At most 20 Quartz jobs run at the same time.
                        q.UseDefaultThreadPool(tp => tp.MaxConcurrency = 20);
                    });
                    services.AddQuartzHostedService(q =>
                    {
                        // On shutdown, running jobs are awaited before the host stops.
                        q.WaitForJobsToComplete = true;
                    });
                })
                .Build();

            using (var validationScope = host.Services.CreateScope())
            {
                var licenseManager = validationScope.ServiceProvider
                    .GetRequiredService<LicenseManager>();

                try
                {
                    licenseManager.EnsureValidLicense();
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "License validation failed - aborting startup");
                    // The rethrow reaches the outer handler, which logs it as fatal again, so the
                    // database, Quartz and host are never started.
                    throw;
                }
            }

            using (var migrationScope = host.Services.CreateScope())
            {
                var db = migrationScope.ServiceProvider.GetRequiredService<SchedulerDbContext>();

                // A copy is only taken if the database file exists; on first start MigrateAsync
                // creates it.
                if (File.Exists(paths.DatabasePath))
                {
                    try
                    {
                        // The timestamp runs from year to second, so names sort by age. File.Copy
                        // does not overwrite, so a second start within the same second gets no
                        // backup and only a warning.
                        string backupPath = paths.DatabasePath + ".bak." + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                        File.Copy(paths.DatabasePath, backupPath);
                        Log.Information("Datenbank-Backup erstellt: {BackupPath}", backupPath);

                        // Alte Datenbank-Backups bereinigen (behalte die letzten 10)
                        try
                        {
                            string backupFolder = Path.GetDirectoryName(paths.DatabasePath) ?? Path.GetDirectoryName(backupPath)!;

                            // Newest come first, and everything after the first 10 is deleted:
                            // with 12 backups, the two oldest go.
                            var dbBackups = Directory.GetFiles(backupFolder, Path.GetFileName(paths.DatabasePath) + ".bak.*")
                                .OrderByDescending(f => Path.GetFileName(f))
                                .ToList();

                            if (dbBackups.Count > 10)
                            {
                                foreach (var oldFile in dbBackups.Skip(10))
                                {
                                    try
                                    {
                                        File.Delete(oldFile);
                                        Log.Information("Altes DB-Backup gelöscht: {File}", oldFile);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Warning(ex, "Fehler beim Löschen alter DB-Backups: {File}", oldFile);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Fehler bei der Aufräum-Routine für Backups");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Unable to create database backup before migration");
                    }
                }

                // Runs whether or not the backup and cleanup succeeded, since their failures are
                // only logged.
                await db.Database.MigrateAsync();
            }

            using (var schemaScope = host.Services.CreateScope())
            {
                var schemaUpdater = schemaScope.ServiceProvider.GetRequiredService<DatabaseSchemaUpdater>();
                await schemaUpdater.UpdateAsync();
            }

            using (var quartzScope = host.Services.CreateScope())
            {
                var manager = quartzScope.ServiceProvider.GetRequiredService<QuartzSchedulerManager>();
                await manager.InitializeAsync();
            }

            Log.Information("MelreNo Service gestartet");

            // RunAsync returns only when the host stops; a stop that surfaces as
            // OperationCanceledException is logged as information, not as a failure.
            await host.RunAsync();
        }
        catch (OperationCanceledException ex)
        {
            Log.Information(ex, "Service stop requested (OperationCanceledException)");
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Service Start Fehler");
        }
        finally
        {
            // Flushes the async file sink so that the last events reach the file.
            Log.CloseAndFlush();
        }
    }
}
