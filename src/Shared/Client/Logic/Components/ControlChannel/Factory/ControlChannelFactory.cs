/*
 * Builds a control channel for one site. A receiver is created from the remedy consumer, token
 * provider, app source and log package handler, and wrapped in an RPC service. That service is
 * attached to a JSON-RPC connection over a text-message communication. The returned client uses
 * the configured API version. The factory also creates a status provider that forces the gateway
 * to reconnect when the site disconnects. CleanUp disposes that provider, so it requires
 * CreateControlChannelClient to have run first.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

public class ControlChannelFactory : IControlChannelFactory 
{
	private readonly int                   _apiVersion;
	private readonly ITextMessageCommunicationFactory _communicationFactory;
	private readonly IRemedyConsumer       _remedyConsumer;
	private readonly ISiteStatusProvider   _statusProvider;
	private readonly ITokenProvider        _tokenProvider;
	private readonly ClientAppSource       _clientAppSource;
	private readonly LogPackageHandler     _logPackageHandler;
	private readonly string                _siteId;
	private readonly string                _gatewayName;
	private readonly string                _debugName;
	/// <summary>
	/// Set by CreateControlChannelClient; each call replaces the previous receiver and status
	/// provider.
	/// </summary>
	private          ControlChannelReceiver?     _controlChannelReceiver;
	private          ControlChannelStatusProvider? _controlChannelStatusProvider;

	public ControlChannelFactory(int                                       apiVersion,
	                             string                                    siteId,
	                             string                                    gatewayName,
	                             string                                    debugName,
	                             ITextMessageCommunicationFactory          communicationFactory,
	                             IRemedyConsumer                           remedyConsumer,
	                             ISiteStatusProvider                       statusProvider,
	                             ITokenProvider                            tokenProvider,
	                             ClientAppSource                           clientAppSource,
	                             LogPackageHandler                         logPackageHandler)
	{
		_apiVersion        = apiVersion;
		_communicationFactory  = communicationFactory;
		_remedyConsumer    = remedyConsumer;
		_statusProvider    = statusProvider;
		_tokenProvider     = tokenProvider;
		_siteId            = siteId;
		_gatewayName       = gatewayName;
		_debugName         = debugName;
		_clientAppSource   = clientAppSource;
		_logPackageHandler = logPackageHandler;
	}

	public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
	{
		Log.Debug(_debugName.CreateCallerLog("Create control channel to '" + _gatewayName + "'"));

		_controlChannelReceiver = new ControlChannelReceiver(_siteId, _gatewayName, _remedyConsumer,
		                                                     _tokenProvider, _clientAppSource, _logPackageHandler);

		var clientRpcService = new ControlChannelClientRpcService(_controlChannelReceiver);

		// Creating the communication can throw; the VPN driver factory, for example, throws
		// IOException when the driver is not connected. In that case this call creates no status
		// provider.
		var communication         = _communicationFactory.CreateTextMessageCommunication(_siteId);
		var controlChannelJsonRpc = JsonRpcFactory.CreateJsonRpc(communication, "ControlChannelRpc", clientRpcService);
		var controlChannelClient  = new ControlChannelClient(controlChannelJsonRpc, _apiVersion, _debugName);

		// Listening starts before the client is returned, so incoming calls reach the receiver
		// from the start.
		controlChannelJsonRpc.StartListening();

		// The status provider is created only after the connection is listening, using the gateway
		// logic passed in.
		_controlChannelStatusProvider = new ControlChannelStatusProvider(_siteId, _debugName, gatewayLogic, _statusProvider);

		return controlChannelClient;
	}

	public void CleanUp()
	{
		// Throws NullReferenceException if no client has been created yet.
		_controlChannelStatusProvider!.Dispose();
	}
}
