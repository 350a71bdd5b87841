/*
 * Appends formatted log lines to one file path. The folder for the path is created when the target
 * is constructed.
 */
using Shared.Debug.Interfaces;

namespace Shared.Debug.Targets
{
    public class FileLogTarget : ILogTarget
    {
        public FileLogTarget(string path)
        {
            Path = path;
            // The full path is resolved first, so a bare file name still has a parent folder (the
            // current directory). Creating it early keeps later appends from failing on a missing
            // folder.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        }

        public string Path { get; }

        public static string Format(DateTime time, LogLevel level, string output)
        {
            // Produces a line with the local time to milliseconds, the level name in brackets and
            // then the message.
            return $"{time:yyyy-MM-dd HH:mm:ss.fff} [{level}] {output}";
        }

        public void Log(DateTime time, LogLevel level, string output)
        {
            File.AppendAllText(Path, Format(time, level, output) + Environment.NewLine);
        }
    }
}
