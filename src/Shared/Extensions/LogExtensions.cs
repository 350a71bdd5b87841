/*
 * Small formatting helpers for log text.
 */
using System.Runtime.CompilerServices;
using Shared.Debug;

namespace Shared.Extensions;

public static class LogExtensions
{
    /// <summary>
    /// The compiler fills caller, so "Name".CreateCallerLog("x") called inside Start gives
    /// "Name.Start: x".
    /// </summary>
    public static string CreateCallerLog(this string name, string message, [CallerMemberName] string caller = "")
    {
        return $"{name}.{caller}: {message}";
    }

    public static string PrintClassName(this object item)
    {
        return item?.GetType().Name ?? "null";
    }

    public static string GetMessage(this Exception exception)
    {
        // Inner messages nest in brackets, e.g. "A (B (C))". Only InnerException is followed, so
        // an AggregateException shows just its first inner exception.
        return exception.InnerException == null
            ? exception.Message
            : $"{exception.Message} ({exception.InnerException.GetMessage()})";
    }

    public static LogLevel? ToLogLevel(this string level)
    {
        // Parsing ignores case; null or unknown names give null, while numeric text parses even to
        // an undefined value.
        return Enum.TryParse<LogLevel>(level, true, out var logLevel) ? logLevel : null;
    }
}
