/*
 * Decides whether a program path may be run by checking that it lies inside an allowed directory.
 * The allowed set is the "Programme" folder under the configured base directory plus directories
 * read from a machine-wide registry value on Windows. These are filtered to fully qualified paths,
 * normalized and deduplicated case-insensitively. IsAllowed rejects empty, relative or malformed
 * paths and sets a German reason text on every failure, and an empty one on success.
 */
using MelreNo.Core.Configuration;
using Microsoft.Win32;

namespace MelreNo.Core.Security;

public static class ExecutablePolicy
{
    public const string ProgramsFolderName = "Programme";
    public const string RegistryKeyPath = @"SOFTWARE\MelreNo";
    public const string RegistryValueName = "ErlaubteProgrammverzeichnisse";

    public static IReadOnlyList<string> GetAllowedDirectories(PathConfiguration paths)
    {
        var directories = new List<string>
        {
            Path.Combine(paths.BaseDirectory, ProgramsFolderName)
        };

        directories.AddRange(ReadRegistryDirectories());

        // Blank or relative entries are dropped. Trailing separators are trimmed so that IsAllowed
        // can append exactly one separator for its prefix test.
        return directories
            .Where(directory => !string.IsNullOrWhiteSpace(directory) && Path.IsPathFullyQualified(directory))
            .Select(directory => Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool IsAllowed(string? programPath, PathConfiguration paths, out string reason)
    {
        if (string.IsNullOrWhiteSpace(programPath))
        {
            reason = "Kein Programm angegeben.";
            return false;
        }

        if (!Path.IsPathFullyQualified(programPath))
        {
            reason =
                $"Das Programm muss mit vollständigem Pfad angegeben werden " +
                $"(z. B. C:\\...\\{ProgramsFolderName}\\skript.cmd), nicht als '{programPath}'.";
            return false;
        }

        string candidate;
        try
        {
            candidate = Path.GetFullPath(programPath);
        }
        catch (Exception exception) when (
            exception is ArgumentException ||
            exception is NotSupportedException ||
            exception is PathTooLongException)
        {
            reason = $"Ungültiger Programmpfad '{programPath}'.";
            return false;
        }

        // The list is rebuilt on each call, so registry entries are read again every time.
        var allowedDirectories = GetAllowedDirectories(paths);
        foreach (var directory in allowedDirectories)
        {
            // The appended separator blocks sibling matches: with C:\App\Programme allowed,
            // C:\App\Programme2\x.cmd fails and C:\App\Programme\x.cmd passes. The directory path
            // itself never matches.
            if (candidate.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                reason = string.Empty;
                return true;
            }
        }

        reason =
            $"'{candidate}' liegt in keinem freigegebenen Programmverzeichnis. " +
            $"Freigegeben: {string.Join("; ", allowedDirectories)}. " +
            $"Weitere Verzeichnisse kann ein Administrator unter HKLM\\{RegistryKeyPath}\\{RegistryValueName} eintragen.";
        return false;
    }

    private static IEnumerable<string> ReadRegistryDirectories()
    {
        // Off Windows, only the base folder is allowed.
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<string>();
        }

        using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
        // A multi-string value is used as is. A single string is split on semicolons, so
        // "D:\Tools; E:\Bin" gives two entries. A missing key or any other type gives none.
        return key?.GetValue(RegistryValueName) switch
        {
            string[] values => values,
            string value => value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            _ => Array.Empty<string>()
        };
    }
}
