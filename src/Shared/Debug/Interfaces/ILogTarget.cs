using System;

namespace Shared.Debug.Interfaces
{
    /// <summary>
    /// Receives the time, level and text of each entry as separate arguments.
    /// </summary>
    public interface ILogTarget
    {
        /// <summary>
        ///     Logs an output to the target.
        /// </summary>
        /// <param name="time">Time of the log entry</param>
        /// <param name="level">Priority of log entry.</param>
        /// <param name="output">Content of log</param>
        void Log(DateTime time, LogLevel level, String output);
    }
}
