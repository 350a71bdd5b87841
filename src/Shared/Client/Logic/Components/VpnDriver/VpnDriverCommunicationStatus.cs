namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    ///     Communication status of the VPND.
    /// </summary>
    public enum VpnDriverCommunicationStatus
    {
        /// <summary>
        ///     The VPND has no consumer connected to it.
        /// </summary>
        Disconnected,

        /// <summary>
        ///     The VPND is having a consumer connected to it.
        /// </summary>
        Connected
    }
}
