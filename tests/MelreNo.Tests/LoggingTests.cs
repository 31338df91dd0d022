using MelreNo.Service.Configuration;
using MelreNo.Service.Helpers;
using Renci.SshNet.Common;
using Serilog;
using Serilog.Events;

namespace MelreNo.Tests;

public class LoggingTests
{
    [Fact]
    public async Task Two_job_runs_logging_at_once_come_out_as_two_unbroken_blocks()
    {
        // All tests write into the one shared sink, so the marker picks out this test's lines.
        var marker = Guid.NewGuid().ToString("N");

        async Task RunAsync(string run)
        {
            // The scope holds the run's lines back and writes them as one block when it ends;
            // without it the delays would interleave A and B.
            using var _ = JobRunLog.BeginRun();
            for (var line = 0; line < 20; line++)
            {
                Log.Information("{Marker} {Run} {Line}", marker, run, line);
                await Task.Delay(1);
            }
        }

        await Task.WhenAll(RunAsync("A"), RunAsync("B"));

        var lines = TestSupport.LogLines.Lines.Where(l => l.Contains(marker)).ToList();
        Assert.Equal(40, lines.Count);
        // Which run finishes first is not fixed, so the expected order follows the first line
        // seen.
        var first = lines[0].Contains("\"A\"") ? "A" : "B";
        var second = first == "A" ? "B" : "A";
        // RenderMessage quotes string values but not numbers, hence the quoted marker and run and
        // the bare line number.
        var expected = Enumerable.Range(0, 20).Select(i => $"\"{marker}\" \"{first}\" {i}")
            .Concat(Enumerable.Range(0, 20).Select(i => $"\"{marker}\" \"{second}\" {i}"));
        Assert.Equal(expected, lines);
    }

    [Fact]
    public void SqlLogFormatter_writes_compact_lines_with_duration_or_error()
    {
        // The column list becomes an ellipsis, and the parameter list and line breaks are dropped.
        Assert.Equal("SQL (3ms): SELECT … FROM \"Jobs\" AS \"j\" WHERE \"j\".\"Id\" = @p",
            SqlLogFormatter.Format("Executed DbCommand (3ms) [Parameters=[@p='?'], CommandType='Text']\n" +
                                   "SELECT \"j\".\"Id\", \"j\".\"Name\"\nFROM \"Jobs\" AS \"j\"\nWHERE \"j\".\"Id\" = @p"));
        Assert.Equal("SQL FEHLER: DELETE FROM \"Jobs\"",
            SqlLogFormatter.Format("Failed executing DbCommand [Parameters=[]]\nDELETE FROM \"Jobs\""));
        // Messages that are not command results give null.
        Assert.Null(SqlLogFormatter.Format("Opened connection to database 'main'"));
    }

    [Fact]
    public void SshNetLogFilter_drops_only_disconnect_noise_below_warning()
    {
        LogEvent Event(LogEventLevel level, Exception exception) =>
            new(DateTimeOffset.Now, level, exception, MessageTemplate.Empty, []);

        // Only an SshConnectionException below Warning counts as noise; a higher level or another
        // exception type passes through.
        Assert.True(SshNetLogFilter.IsDisconnectNoise(Event(LogEventLevel.Debug, new SshConnectionException("weg"))));
        Assert.False(SshNetLogFilter.IsDisconnectNoise(Event(LogEventLevel.Warning, new SshConnectionException("weg"))));
        Assert.False(SshNetLogFilter.IsDisconnectNoise(Event(LogEventLevel.Debug, new IOException("weg"))));
    }

    [Fact]
    public void LoggingConfiguration_keeps_the_debug_switch_in_its_flag_file()
    {
        // Both values are saved and read back, so a Load that always returns one of them fails.
        LoggingConfiguration.Save(true);
        Assert.True(LoggingConfiguration.Load());
        LoggingConfiguration.Save(false);
        Assert.False(LoggingConfiguration.Load());
    }
}
