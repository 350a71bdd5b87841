/*
 * Static logging hub that passes messages at or above the current level to every registered
 * target, with the console target present from the start. All access to the target list goes
 * through a lock on that list, so adding targets and writing can happen on different threads.
 * Changing the level raises OnLogLevelChanged.
 */
using Shared.Debug.Interfaces;
using Shared.Debug.Targets;

namespace Shared.Debug
{
    public static class Log
    {
        private static readonly List<ILogTarget> Targets = new() { new ConsoleLogTarget() };
        private static LogLevel _level = LogLevel.Info;

        public static event Action<LogLevel> OnLogLevelChanged;

        public static LogLevel Level
        {
            get => _level;
            set
            {
                // Setting the same level again raises no event.
                if (_level == value) return;
                _level = value;
                OnLogLevelChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Levels are compared by enum order, with lower values being more verbose; these flags say
        /// whether the current threshold lets that level through.
        /// </summary>
        public static bool IsDumpEnabled => Level <= LogLevel.Dump;

        public static bool IsTraceEnabled => Level <= LogLevel.Trace;

        public static bool IsDebugEnabled => Level <= LogLevel.Debug;

        public static List<string> LogFiles
        {
            get
            {
                // Returns a snapshot of the file paths, taken under the lock, so callers can
                // enumerate it while logging goes on.
                lock (Targets) return Targets.OfType<FileLogTarget>().Select(target => target.Path).ToList();
            }
        }

        public static void AddTarget(ILogTarget target)
        {
            lock (Targets) Targets.Add(target);
        }

        public static void Dump(string output) => Write(LogLevel.Dump, output);

        public static void Trace(string output) => Write(LogLevel.Trace, output);

        public static void Debug(string output) => Write(LogLevel.Debug, output);

        public static void Info(string output) => Write(LogLevel.Info, output);

        public static void Warn(string output) => Write(LogLevel.Warn, output);

        public static void Error(string output) => Write(LogLevel.Error, output);

        public static void Fatal(string output) => Write(LogLevel.Fatal, output);

        private static void Write(LogLevel level, string output)
        {
            // Messages below the threshold are dropped; at the default Info level, Debug, Trace
            // and Dump calls write nothing.
            if (level < Level) return;

            // The timestamp is taken once, so every target records the same time for one message.
            var time = DateTime.Now;
            lock (Targets)
            {
                foreach (var target in Targets)
                {
                    target.Log(time, level, output);
                }
            }
        }
    }
}
