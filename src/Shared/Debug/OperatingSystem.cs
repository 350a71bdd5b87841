namespace Shared.Debug
{
    /// <summary>
    ///     The operations systems supported.
    /// </summary>
    public enum OperatingSystem
    {
        /// <summary>
        /// Osx is 0, so a default OperatingSystem reads as Osx.
        /// </summary>
        Osx,

        Windows,

        Linux
    }
}
