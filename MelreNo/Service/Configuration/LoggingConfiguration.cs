/*
 * Keeps the debug-logging setting: Apply sets IsDebugEnabled and switches the shared LevelSwitch
 * between Debug and Information, while Save and Load persist the choice as "1" or "0" in a flag
 * file in the base directory. Load yields false when the file is absent, unreadable or holds
 * anything else.
 */
using System.IO;
using MelreNo.Core.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace MelreNo.Service.Configuration;

public static class LoggingConfiguration
{
    private const string FlagFileName = "debug.flag";

    public static bool IsDebugEnabled { get; set; }

    public static LoggingLevelSwitch LevelSwitch { get; } =
        new(LogEventLevel.Information);

    public static void Apply(bool enabled)
    {
        IsDebugEnabled = enabled;
        LevelSwitch.MinimumLevel = enabled
            ? LogEventLevel.Debug
            : LogEventLevel.Information;
    }

    public static void Save(bool enabled)
    {
        // Any write error is swallowed, so the previous flag stays on disk unnoticed.
        try
        {
            File.WriteAllText(GetFlagFilePath(), enabled ? "1" : "0");
        }
        catch
        {
        }
    }

    public static bool Load()
    {
        try
        {
            var path = GetFlagFilePath();
            if (File.Exists(path))
                return File.ReadAllText(path).Trim() == "1";
        }
        catch
        {
        }

        return false;
    }

    private static string GetFlagFilePath()
    {
        var paths = PathConfiguration.Create();
        Directory.CreateDirectory(paths.BaseDirectory);

        return Path.Combine(paths.BaseDirectory, FlagFileName);
    }
}
