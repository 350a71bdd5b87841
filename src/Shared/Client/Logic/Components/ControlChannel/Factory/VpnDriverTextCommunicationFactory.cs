/*
 * Creates text-message channels over the VPN driver's control channel, one channel per call for
 * the given id.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

public class VpnDriverTextCommunicationFactory : ITextMessageCommunicationFactory
{ 
	private readonly IVpnDriverControlChannelCommunication _vpnDriverControlChannelTransmitter;

	public VpnDriverTextCommunicationFactory(IVpnDriverControlChannelCommunication vpnDriverControlChannel)
	{
		_vpnDriverControlChannelTransmitter = vpnDriverControlChannel;
	}

	public ITextMessageCommunication CreateTextMessageCommunication(string id)
	{
		// Throws IOException when the driver is not connected, instead of returning a channel.
		if (!_vpnDriverControlChannelTransmitter.Connected)
		{
			throw new IOException("VPN driver is not reachable.");
		}

		// Every call returns a new channel that shares the same driver transmitter.
		return new VpnDriverControlChannel(_vpnDriverControlChannelTransmitter, id);
	}
}
