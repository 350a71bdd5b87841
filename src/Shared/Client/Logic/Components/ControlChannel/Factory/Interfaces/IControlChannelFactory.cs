/*
 * Contract for creating control channel clients bound to a gateway, and for cleaning up
 * afterwards.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;

public interface IControlChannelFactory {
  IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);
  void CleanUp();
}
