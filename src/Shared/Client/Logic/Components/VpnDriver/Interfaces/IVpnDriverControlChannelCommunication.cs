using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    ///     Specifies how to communicate with the VPND.
    /// </summary>
    public interface IVpnDriverControlChannelCommunication
    {
        /// <summary>
        /// The current connection state. OnConnectionChanged reports changes as a bool with the
        /// same meaning.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        ///     Raised when the connection has changed.
        /// </summary>
        event ConnectionChangedDelegate OnConnectionChanged;

        /// <summary>
        ///     Raised when a ControlChannel message received.
        /// </summary>
        event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

        /// <summary>
        /// Passes only the site id, while the message event also carries an untyped payload.
        /// </summary>
        event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        ///     Send a message to the VPND.
        /// </summary>
        /// <param name="contract">The message to send.</param>
        void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
    }
}
