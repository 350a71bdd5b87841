/*
 * Routes TraceSource output into Log. Each source traces everything when trace logging is on and
 * only warnings and worse otherwise; this is decided once, at creation. A private listener maps
 * event types to log levels and prefixes each line with the source name.
 */
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Communication.Rpc.Factory;

public static class LogTraceSourceCreator
{
    public static TraceSource CreateDefaultTraceSource(string name)
    {
        var traceSource = new TraceSource(name, Log.IsTraceEnabled ? SourceLevels.All : SourceLevels.Warning);
        // Removing the default listener means messages go only to Log.
        traceSource.Listeners.Clear();
        traceSource.Listeners.Add(new LogTraceListener(name));
        return traceSource;
    }

    private class LogTraceListener : TraceListener
    {
        private readonly string _name;

        public LogTraceListener(string name)
        {
            _name = name;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            var output = $"{_name}: {message}";
            switch (eventType)
            {
                case TraceEventType.Critical:
                case TraceEventType.Error:
                    Log.Error(output);
                    break;
                case TraceEventType.Warning:
                    Log.Warn(output);
                    break;
                default:
                    // Information, Verbose and activity events all land at trace level.
                    Log.Trace(output);
                    break;
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // When args is null, the format text passes through unformatted. Otherwise
            // string.Format throws FormatException if a placeholder has no matching argument.
            TraceEvent(eventCache, source, eventType, id, args == null ? format : string.Format(format, args));
        }

        public override void Write(string message) => Log.Trace($"{_name}: {message}");

        public override void WriteLine(string message) => Log.Trace($"{_name}: {message}");
    }
}
