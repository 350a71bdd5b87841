/*
 * Writes each log line to standard error, in the same format the file target uses.
 */
using Shared.Debug.Interfaces;

namespace Shared.Debug.Targets
{
    public class ConsoleLogTarget : ILogTarget
    {
        public void Log(DateTime time, LogLevel level, string output)
        {
            Console.Error.WriteLine(FileLogTarget.Format(time, level, output));
        }
    }
}
