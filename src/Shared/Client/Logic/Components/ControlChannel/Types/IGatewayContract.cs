namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    ///     Specifies a contract for how gateway messages should be structured.
    /// </summary>
    public interface IGatewayContract
    {
        /// <summary>
        ///     The message protocol version of the contract.
        /// </summary>
        int Version { get; set; }
    }
}
