/*
 * Starts the desktop application in a fixed order: check write access to the data directory, apply
 * the logging settings, build and start a generic host with Serilog file logging and all services,
 * back up and migrate the SQLite database, re-encrypt stored job secrets, check the license, then
 * show the main window from the container. Logging settings must be applied before the host is
 * built. The static HostContainer must be set before UpgradeStoredSecretsAsync reads it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using MelreNo.Core.Configuration;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Services;
using MelreNo.Core.Utils;
using MelreNo.Data.Context;
using MelreNo.Data.Repositories;
using MelreNo.Jobs;
using MelreNo.Service.Configuration;
using MelreNo.Service.Helpers;
using MelreNo.Service.Scheduler;
using MelreNo.Service.Services;
using MelreNo.UI.Views;
using Syncfusion.Licensing;
using MelreNo.UI.ViewModels;

namespace MelreNo.UI;

public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup assigns it after Build, so nothing may read it earlier.
    /// </summary>
    public static IHost? HostContainer { get; private set; }

    public App()
    {
        // Syncfusion license key is required before any Syncfusion control is used.
        // Prefer configuration over a constant so the key is not committed to the repository.
        var licenseKey = Environment.GetEnvironmentVariable("SYNCFUSION_LICENSE_KEY")
                         ?? "YOUR_SYNCFUSION_LICENSE_KEY";

        // A variable that is set but holds only whitespace is not replaced by the fallback, so
        // registration is skipped.
        if (!string.IsNullOrWhiteSpace(licenseKey))
        {
            SyncfusionLicenseProvider.RegisterLicense(licenseKey);
        }
    }

    /// <summary>
    /// Called by the host builder. The DbContext and repository are scoped, so startup code creates
    /// a scope to use them. Windows and view models are transient, so each resolve gives a new
    /// instance.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        // This PathConfiguration is separate from the one OnStartup builds; it is the instance
        // registered as a singleton below.
        var paths = PathConfiguration.Create();

        // The two Scoped arguments set the lifetime of the context and of its options.
        services.AddDbContext<SchedulerDbContext>(options =>
        {
            options.UseSqlite($"Data Source={paths.DatabasePath}");
            // Executed SQL commands are logged at Debug level.
            options.ConfigureWarnings(w =>
                w.Log((RelationalEventId.CommandExecuted, Microsoft.Extensions.Logging.LogLevel.Debug)));

            // The debug flag is passed as a delegate rather than its present value, so it can be
            // evaluated later.
            SqlLogFormatter.LogSqlWhenDebug(options, () =>
                LoggingConfiguration.IsDebugEnabled);
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        services.AddScoped<ISchedulerRepository, SchedulerRepository>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<MainWindow>();
        services.AddTransient<JobEditorViewModel>();
        services.AddTransient<JobEditorWindow>();
        services.AddTransient<FtpJobExecutor>();
        services.AddTransient<SftpJobExecutor>();
        services.AddTransient<ExecutableJobExecutor>();
        services.AddSingleton<JobExecutorFactory>();
        services.AddTransient<IJobNotificationService, EmailNotificationService>();
        services.AddTransient<JobRunner>();
        services.AddSingleton<QuartzSchedulerManager>();
        services.AddSingleton(paths);
        services.AddSingleton<LicenseManager>();
    }

    /// <summary>
    /// Checks that the data directory and the database can be written by the current user.
    /// </summary>
    private static bool HasDataAccess(PathConfiguration paths, out string error)
    {
        // Stays empty on success and holds the exception message only when access is denied.
        error = string.Empty;
        try
        {
            var directory = Path.GetDirectoryName(paths.DatabasePath)!;
            // Creates any missing folders and does nothing if the directory exists. A denial here
            // also ends in the catch below.
            Directory.CreateDirectory(directory);

            if (File.Exists(paths.DatabasePath))
            {
                // Opening for read and write proves write permission without changing the file.
                // The share flags keep the probe from failing just because another process has the
                // database open.
                using var stream = File.Open(paths.DatabasePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            }
            else
            {
                // With no database yet, a uniquely named probe file tests whether the directory
                // accepts new files. CreateNew refuses an existing name, and DeleteOnClose removes
                // the file when the stream is disposed.
                var probe = Path.Combine(directory, $".zugriffstest-{Guid.NewGuid():N}");
                using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only UnauthorizedAccessException becomes false. Any other exception, for example an
            // IOException, leaves the method and reaches OnStartup.
            error = ex.Message;
            return false;
        }
    }


    /// <summary>
    /// Runs as async void: each await hands control back to the dispatcher, and failure paths end
    /// with Shutdown instead of throwing.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        var paths = PathConfiguration.Create();

        // This runs before logging is configured, so a denial is reported only in the dialog.
        if (!HasDataAccess(paths, out var accessError))
        {
            MessageBox.Show(
                "Kein Zugriff auf die Daten von MelreNo:\n" + accessError + "\n\n" +
                "Zugriff haben nur Administratoren, SYSTEM und Mitglieder der lokalen Gruppe \"MelreNo-Admins\". " +
                "Bitte prüfen Sie die Zugriffsrechte des Datenverzeichnisses oder führen Sie das Setup erneut aus (Reparieren).",
                "MelreNo - Zugriff verweigert",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown(1);
            return;
        }

        // This must precede building the host, because the Serilog setup below reads
        // LoggingConfiguration.LevelSwitch.
        LoggingConfiguration.Apply(LoggingConfiguration.Load());
        Directory.CreateDirectory(paths.LogDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(paths.DatabasePath)!);

        // Logs go to daily rolling files capped at 1073741824 bytes (1 GiB) each, and the last 30
        // are kept. shared lets several processes write one file, and Async moves writing off the
        // caller. Microsoft, System and Quartz log only from Warning up, and events matched by
        // SshNetLogFilter.IsDisconnectNoise are dropped.
        HostContainer = Host.CreateDefaultBuilder()
            .UseSerilog((ctx, lc) => JobRunLog.JobRunBatched(lc
                .MinimumLevel.ControlledBy(LoggingConfiguration.LevelSwitch)
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("Quartz", Serilog.Events.LogEventLevel.Warning)
                .Filter.ByExcluding(SshNetLogFilter.IsDisconnectNoise)
                .WriteTo, b => b.Async(a => a.File(
                    Path.Combine(paths.LogDirectory, "service-.log"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1073741824,
                    shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    retainedFileCountLimit: 30))))
            .ConfigureServices((ctx, services) => ConfigureServices(services))
            .Build();

        // Routes SSH.NET logging into Serilog. The factory gets no logger, so it writes through
        // the static Log.Logger.
        Renci.SshNet.SshNetLoggingConfiguration.InitializeLogging(
            new Serilog.Extensions.Logging.SerilogLoggerFactory());

        await HostContainer.StartAsync();

        Serilog.Log.Debug("BaseDirectory: {BaseDirectory}", paths.BaseDirectory);

        try
        {
            using var scope = HostContainer.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();

            // Back up the database before applying migrations.
            if (File.Exists(paths.DatabasePath))
            {
                try
                {
                    // The name is the database path plus a UTC timestamp in yyyyMMddHHmmss form.
                    // Two starts within the same second produce the same name, and File.Copy then
                    // throws because it does not overwrite.
                    var backup = paths.DatabasePath + ".bak." + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                    File.Copy(paths.DatabasePath, backup);
                    Log.Information("Datenbank-Backup erstellt: {BackupPath}", backup);
                }
                catch (Exception backupEx)
                {
                    // A failed backup is only logged, and migration still runs.
                    Log.Warning(backupEx, "Unable to create database backup before migration (UI)");
                }
            }

            await db.Database.MigrateAsync();
        }
        catch (Exception ex)
        {
            // A failed migration is logged, and startup continues with the database as it is.
            Log.Warning(ex, "Failed to apply migrations on UI startup");
        }

        // Failures are caught and logged inside this method, so it never stops startup.
        await UpgradeStoredSecretsAsync();

        try
        {
            // A thrown exception is the only failure signal handled here.
            HostContainer.Services.GetRequiredService<LicenseManager>().EnsureValidLicense();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Lizenzprüfung fehlgeschlagen - Start abgebrochen");
            MessageBox.Show(
                "Die Lizenz ist ungültig oder fehlt. Die Anwendung wird beendet.",
                "MelreNo - Lizenz",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // The host is stopped before shutdown. Current.Shutdown without an argument exits with
            // code 0, unlike the access failure above.
            await HostContainer.StopAsync();
            Current.Shutdown();
            return;
        }

        // The transient window receives a fresh MainViewModel through its constructor.
        var mainWindow = HostContainer.Services.GetRequiredService<MainWindow>();
        mainWindow.Show();

        base.OnStartup(e);
    }

    /// <summary>
    /// Converts stored secrets of all jobs to machine-bound encryption where needed.
    /// </summary>
    private static async Task UpgradeStoredSecretsAsync()
    {
        // One try covers the whole loop. An exception on one job skips the remaining jobs, while
        // jobs already written stay converted.
        try
        {
            using var scope = HostContainer!.Services.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<ISchedulerRepository>();

            foreach (var job in await repository.GetJobsAsync())
            {
                var changed = false;

                // Each of the three secrets is replaced only when UpgradeToMachineScope returns
                // true; the out value is then the stored form.
                if (CryptoHelper.UpgradeToMachineScope(job.Password, out var password))
                {
                    job.Password = password;
                    changed = true;
                }

                if (CryptoHelper.UpgradeToMachineScope(job.EmailPassword, out var emailPassword))
                {
                    job.EmailPassword = emailPassword;
                    changed = true;
                }

                if (CryptoHelper.UpgradeToMachineScope(job.EmailGraphClientSecret, out var secret))
                {
                    job.EmailGraphClientSecret = secret;
                    changed = true;
                }

                // Writes at most one update per job, however many of its secrets changed.
                // Unchanged jobs are not written.
                if (changed)
                {
                    await repository.UpdateJobAsync(job);
                    Log.Information("Passwörter von Job {JobName} auf rechnergebundene Verschlüsselung umgestellt", job.Name);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Umstellung der gespeicherten Passwörter auf rechnergebundene Verschlüsselung fehlgeschlagen");
        }
    }
}
