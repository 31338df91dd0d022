using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Serilog;

namespace MelreNo.Service.Helpers;

/// <summary>
/// Formatiert die EF-Core-Log-Botschaften als kompaktes SQL-Log.
/// </summary>
public static class SqlLogFormatter
{
    private static readonly Regex Duration = new(
        @"Executed DbCommand \((\d+ms)\)",
        RegexOptions.Compiled);
    /// <summary>
    /// Captures from the first statement keyword to the end of the message. Singleline lets the
    /// match span multi-line SQL.
    /// </summary>
    private static readonly Regex Statement = new(
        @"\b(SELECT|INSERT|UPDATE|DELETE)\b.*$",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// The lazy match stops at the first FROM after each SELECT. For example, "SELECT a, b FROM t"
    /// becomes "SELECT … FROM t".
    /// </summary>
    private static readonly Regex SelectColumns = new(
        @"SELECT .+? FROM",
        RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Schreibt jede SQL-Anweisung mit Dauer in einer kompakten Zeile - aber nur, wenn
    /// <paramref name="isDebugEnabled"/> zum Zeitpunkt der Ausfuehrung <c>true</c> liefert.
    /// Die Abfrage wird pro Statement ausgewertet, nicht einmal beim Kontext-Aufbau.
    /// </summary>
    public static DbContextOptionsBuilder LogSqlWhenDebug(
        this DbContextOptionsBuilder options,
        Func<bool> isDebugEnabled) =>
        options.LogTo(
            message =>
            {
                // Checked for each message, so toggling debug takes effect without rebuilding the
                // context.
                if (!isDebugEnabled())
                    return;

                var formatted = Format(message);
                if (formatted != null)
                    Log.Debug("{Sql:l}", formatted);
            },
            [RelationalEventId.CommandExecuted, RelationalEventId.CommandError],
            LogLevel.Debug,
            DbContextLoggerOptions.None);

    public static string? Format(string message)
    {
        var match = Statement.Match(message);
        // Messages without a statement keyword are not logged.
        if (!match.Success)
            return null;

        var sql = SelectColumns.Replace(
            Whitespace.Replace(match.Value, " ").Trim(), "SELECT … FROM");

        // Only executed commands carry the duration text, so a missing duration is reported as an
        // error.
        var duration = Duration.Match(message);
        return duration.Success
            ? $"SQL ({duration.Groups[1].Value}): {sql}"
            : $"SQL FEHLER: {sql}";
    }
}
