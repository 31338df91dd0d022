/*
 * Isolates each test run in its own temporary directory and sets up shared test infrastructure. A
 * module initializer creates that directory, publishes it in MELRENO_BASEDIR and routes the global
 * Serilog logger into an in-memory sink, all before any test runs. TempDirectory hands out fresh
 * subfolders of it, and MigratedContextAsync builds a migrated SQLite database in one of them for
 * each caller, who then owns the returned context.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using MelreNo.Data.Context;
using MelreNo.Service.Helpers;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace MelreNo.Tests;

public static class TestSupport
{
    /// <summary>Every test run uses a base directory of its own, never the machine's.</summary>
    public static readonly string BaseDirectory =
        Path.Combine(Path.GetTempPath(), "melreno-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs once when the test assembly loads. The static field initializers, LogLines included,
    /// finish before Init first reads them, even though LogLines is declared further down.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(BaseDirectory);
        Environment.SetEnvironmentVariable("MELRENO_BASEDIR", BaseDirectory);
        Log.Logger = JobRunLog.JobRunBatched(new LoggerConfiguration().MinimumLevel.Debug().WriteTo,
            sinks => sinks.Sink(LogLines)).CreateLogger();
    }

    /// <summary>Every line the service's code logs during the tests, as the sinks receive them.</summary>
    public static readonly LineSink LogLines = new();

    public class LineSink : ILogEventSink
    {
        public readonly ConcurrentQueue<string> Lines = new();
        /// <summary>
        /// Messages are kept in a concurrent queue because log events can arrive from several
        /// threads at once.
        /// </summary>
        public void Emit(LogEvent logEvent) => Lines.Enqueue(logEvent.RenderMessage());
    }

    public static string TempDirectory()
    {
        var directory = Path.Combine(BaseDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static DbContextOptions<SchedulerDbContext> DbOptions(string file) =>
        new DbContextOptionsBuilder<SchedulerDbContext>().UseSqlite($"Data Source={file}").Options;

    /// <summary>A new, migrated database file.</summary>
    public static async Task<SchedulerDbContext> MigratedContextAsync()
    {
        var context = new SchedulerDbContext(DbOptions(Path.Combine(TempDirectory(), "scheduler.db")));
        await context.Database.MigrateAsync();
        return context;
    }
}
