namespace Shared.Debug
{
    /// <summary>
    ///     A list of possible log levels.
    ///     Log levels are prioritized such that Dump is the lowest priority and Error is the highest priority.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        ///     Used for information that is suitable for dumping.
        ///     For example packet traces.
        /// </summary>
        Dump,

        /// <summary>
        ///     Used for information that is suitable while testing.
        ///     For example function tracing
        /// </summary>
        Trace,

        /// <summary>
        ///     Used for information that is useful during development.
        ///     For example "A connection attempt is being made."
        /// </summary>
        Debug,

        /// <summary>
        ///     Used for information that describes user actions.
        ///     For example "A connection attempt started."
        /// </summary>
        Info,

        /// <summary>
        ///     Used for information that recoverable upon errors.
        ///     For example "A request timed out, retrying."
        /// </summary>
        Warn,

        /// <summary>
        ///     Used for information that describes an unrecoverable error.
        ///     For example "A request timed out, no more attempts."
        /// </summary>
        Error,

        /// <summary>
        /// Declared last, so Fatal has the highest implicit value, 6, one above Error at 5. A level
        /// check that compares values ranks it above Error, and adding members before it shifts its
        /// value.
        /// </summary>
        Fatal
    }
}
