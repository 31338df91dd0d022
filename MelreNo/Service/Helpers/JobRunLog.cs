using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace MelreNo.Service.Helpers;

/// <summary>
/// Keeps the lines of one job run together. Events logged inside a run (see <see cref="BeginRun"/>)
/// are held back and written to the wrapped sinks in one block, in order, when the run ends; events
/// outside a run pass straight through. The run is carried by an AsyncLocal, so it needs no
/// log-context enrichment.
/// </summary>
public static class JobRunLog
{
    private static readonly AsyncLocal<Run?> CurrentRun = new();

    public static LoggerConfiguration JobRunBatched(
        LoggerSinkConfiguration writeTo,
        Action<LoggerSinkConfiguration> configure) =>
        LoggerSinkConfiguration.Wrap(writeTo, sink => new BatchingSink(sink), configure);

    /// <summary>
    /// Marks the calling flow as one job run until the returned handle is disposed. A run inside a
    /// run joins the outer one.
    /// </summary>
    public static IDisposable BeginRun()
    {
        if (CurrentRun.Value != null)
            return new Run(null);

        var run = new Run(CurrentRun);
        CurrentRun.Value = run;
        return run;
    }

    private sealed class Run : IDisposable
    {
        private readonly AsyncLocal<Run?>? _owner;
        private readonly List<(BatchingSink Sink, LogEvent Event)> _events = new();

        public Run(AsyncLocal<Run?>? owner) => _owner = owner;

        public void Add(BatchingSink sink, LogEvent logEvent)
        {
            lock (_events) _events.Add((sink, logEvent));
        }

        public void Dispose()
        {
            if (_owner == null)
                return;
            _owner.Value = null;

            List<(BatchingSink Sink, LogEvent Event)> events;
            lock (_events)
            {
                events = _events.ToList();
                _events.Clear();
            }

            foreach (var group in events.GroupBy(e => e.Sink))
                group.Key.EmitBlock(group.Select(e => e.Event));
        }
    }

    private sealed class BatchingSink : ILogEventSink, IDisposable
    {
        private readonly ILogEventSink _inner;

        public BatchingSink(ILogEventSink inner) => _inner = inner;

        public void Emit(LogEvent logEvent)
        {
            if (CurrentRun.Value is { } run)
            {
                run.Add(this, logEvent);
                return;
            }

            lock (this) _inner.Emit(logEvent);
        }

        public void EmitBlock(IEnumerable<LogEvent> events)
        {
            lock (this)
            {
                foreach (var logEvent in events)
                    _inner.Emit(logEvent);
            }
        }

        public void Dispose() => (_inner as IDisposable)?.Dispose();
    }
}
