/*
 * Bridges FluentFTP's logger interface to the static Serilog logger: each entry's severity maps to
 * a Serilog level, and any exception is passed along with the message.
 */
using FluentFTP;
using Serilog;
using Serilog.Events;

namespace MelreNo.Service.Helpers;

/// <summary>
/// Writes FluentFTP's log into Serilog; FluentFTP's verbose lines become Debug.
/// </summary>
public class FluentFtpSerilogLogger : IFtpLogger
{
    public void Log(FtpLogEntry entry)
    {
        var level = entry.Severity switch
        {
            FtpTraceLevel.Error => LogEventLevel.Error,
            FtpTraceLevel.Warn => LogEventLevel.Warning,
            FtpTraceLevel.Info => LogEventLevel.Information,
            _ => LogEventLevel.Debug
        };

        // The :l format writes the message without quotes.
        Serilog.Log.Write(level, entry.Exception, "FluentFTP: {FtpMessage:l}", entry.Message);
    }
}
