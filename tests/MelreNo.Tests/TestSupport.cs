using System.Runtime.CompilerServices;
using MelreNo.Data.Context;
using Microsoft.EntityFrameworkCore;

namespace MelreNo.Tests;

public static class TestSupport
{
    /// <summary>Every test run uses a base directory of its own, never the machine's.</summary>
    public static readonly string BaseDirectory =
        Path.Combine(Path.GetTempPath(), "melreno-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(BaseDirectory);
        Environment.SetEnvironmentVariable("MELRENO_BASEDIR", BaseDirectory);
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
