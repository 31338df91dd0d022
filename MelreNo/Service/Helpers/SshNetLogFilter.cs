using Renci.SshNet.Common;
using Serilog.Events;

namespace MelreNo.Service.Helpers;

/// <summary>
/// Erkennt routinemaessige Verbindungsabbruch-Meldungen von SSH.NET
/// (<see cref="SshConnectionException"/> unterhalb der Stufe Warning), die als Log-Laerm
/// unterdrueckt werden koennen.
/// </summary>
public static class SshNetLogFilter
{
    /// <summary>
    /// True only below Warning. Warnings and errors carrying SshConnectionException are still
    /// logged.
    /// </summary>
    public static bool IsDisconnectNoise(LogEvent logEvent) =>
        logEvent.Exception is SshConnectionException
        && logEvent.Level < LogEventLevel.Warning;
}
