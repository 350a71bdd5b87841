/*
 * Exposes the methods the VPN driver calls over JSON-RPC, with each attribute giving the wire
 * method name. Every call is forwarded to the shared VpnDriverCommunication.
 */
using System.Collections.Generic;
using Shared.Vpn;
using Shared.Client.Logic.Components.Sites.Types;
using StreamJsonRpc;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverRpcService
{
    private readonly VpnDriverCommunication _vpnDriverCommunication;

    public VpnDriverRpcService(VpnDriverCommunication vpnDriverCommunication)
    {
        _vpnDriverCommunication = vpnDriverCommunication;
    }

    [JsonRpcMethod("error")]
    public void Error(int code, string message) => _vpnDriverCommunication.HandleError((VpnErrorCode)code, message);

    [JsonRpcMethod("status")]
    public void Status(string id, Dictionary<string, SiteStatus> sites, string ip4 = null, string ip6 = null)
    {
        _vpnDriverCommunication.HandleOnStatusDelegate(sites, ip4, ip6);
    }

    [JsonRpcMethod("log")]
    public void Log(string message) => _vpnDriverCommunication.HandleOnLogDelegate(message);

    /// <summary>
    /// The whole params object is deserialized into one VpnSendToContract instead of being matched
    /// to separate parameters.
    /// </summary>
    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public void SendToMessage(VpnSendToContract contract)
    {
        _vpnDriverCommunication.HandleOnSendToMessage(contract.id, contract.siteId, contract.message);
    }

    [JsonRpcMethod("send-to-error")]
    public void SendToError(string id, string siteId) => _vpnDriverCommunication.HandleOnSendToError(id, siteId);

    [JsonRpcMethod("pause")]
    public void Pause() => _vpnDriverCommunication.HandlePauseResume(true);

    [JsonRpcMethod("resume")]
    public void Resume() => _vpnDriverCommunication.HandlePauseResume(false);

    [JsonRpcMethod("network-idle-status")]
    public void NetworkIdleStatus(uint idle) => _vpnDriverCommunication.HandleNetworkIdleStatus(idle);

    [JsonRpcMethod("hello")]
    public void Hello() => _vpnDriverCommunication.HandleHello();
}
