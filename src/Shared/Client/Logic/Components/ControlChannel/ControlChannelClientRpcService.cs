/*
 * Exposes the client-side JSON-RPC methods that the remote side can invoke, each identified by its
 * JsonRpcMethod name. Most handlers receive the request as one JsonNode and deserialize it with
 * ConvertToContract. They then wrap the fields in a remedy or token type and pass it to the
 * IControlChannelRemedyEvents receiver given at construction. A contract that deserializes to null
 * is rejected with a JSON-RPC invalid-request error, and log collection failures are turned into
 * RemoteInvocationException so the caller receives an error response.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;

public class ControlChannelClientRpcService
{
    private readonly IControlChannelRemedyEvents _receiver;

    public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
    {
        _receiver = receiver;
    }

    /// <summary>
    /// Each action in the group is forwarded on its own, tagged with the group's GroupId, and the
    /// three authentication-style actions also get the group's DisplayName. Action types other than
    /// the four listed are skipped without logging.
    /// </summary>
    [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public void RemedyActionsOneOf(JsonNode node)
    {
        var oneOf = ConvertToContract<OneOfContract>(node);
        Log.Debug($"Received one-of with groupId: '{oneOf.GroupId}', actionCount: {oneOf.Actions.Count}");

        foreach (var action in oneOf.Actions)
        {
            switch (action.Type)
            {
                case "display-message":
                    _receiver.HandleDisplayMessage(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, oneOf.GroupId));
                    break;
                case "otp-authentication":
                    // new Guid parses the string provider ID and throws if it is not in a GUID
                    // format. The password case passes ProviderId unconverted, and the reason case
                    // uses Guid.Empty.
                    _receiver.HandleOtp(new RemedyOtp(action.Message, new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), oneOf.DisplayName), action.ActionIdentifier, oneOf.GroupId));
                    break;
                case "password-authentication":
                    _receiver.HandleEnterPassword(new RemedyEnterPassword(action.Message, new RemedyProperties(action.ClaimSuffix, action.ProviderId, oneOf.DisplayName), action.ActionIdentifier, oneOf.GroupId));
                    break;
                case "reason":
                    _receiver.HandleReason(new RemedyReason(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Empty, oneOf.DisplayName), action.ActionIdentifier, oneOf.GroupId));
                    break;
            }
        }
    }

    [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
    public void DisplayMessage(JsonNode node)
    {
        var msg = ConvertToContract<DisplayMessageContract>(node);
        Log.Debug($"Display Message '{msg.Message}'");
        // A standalone message belongs to no group, so the group ID is null; the single-remedy
        // handlers below do the same.
        _receiver.HandleDisplayMessage(new RemedyDisplayMessage(msg.Message, msg.ActionIdentifier, null));
    }

    [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
    public void OtpAuthentication(JsonNode node)
    {
        var msg = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Otp '{msg.ProviderId}'");
        // The remedy name comes from ParseRemedyName here rather than from a group display name.
        _receiver.HandleOtp(new RemedyOtp(msg.Message, new RemedyProperties(msg.ClaimSuffix, new Guid(msg.ProviderId), ParseRemedyName(msg)), msg.ActionIdentifier, null));
    }

    [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
    public void PasswordAuthentication(JsonNode node)
    {
        var msg = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On EnterPassword '{msg.Message}'");
        _receiver.HandleEnterPassword(new RemedyEnterPassword(msg.Message, new RemedyProperties(msg.ClaimSuffix, msg.ProviderId, ParseRemedyName(msg)), msg.ActionIdentifier, null));
    }

    [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
    public void Reason(JsonNode node)
    {
        var msg = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Reason '{msg.Message}'");
        _receiver.HandleReason(new RemedyReason(msg.Message, new RemedyProperties(msg.ClaimSuffix, Guid.Empty, ParseRemedyName(msg)), msg.ActionIdentifier, null));
    }

    [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        var msg = ConvertToContract<TokenRenewalNotificationContract>(node);
        Log.Debug($"On Token renewal notification '{msg.Id}'");
        _receiver.HandleTokenRenewal(new TokenRenewal(msg.Id, msg.TimeLeft));
    }

    [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        var msg = ConvertToContract<TokenRevocationContract>(node);
        Log.Debug($"On Token revocation notification '{msg.Id}'");
        _receiver.HandleTokenRevocation(new TokenRevocation(msg.Id, msg.Reason, msg.TimeLeft));
    }

    [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        var msg = ConvertToContract<SessionRemovedContract>(node);
        Log.Debug($"On Session removed notification '{msg.Reason}'");
        _receiver.HandleSessionRemoved(new SessionRemoved(msg.Reason));
    }

    /// <summary>
    /// Without single-object deserialization, StreamJsonRpc binds the request parameters to the
    /// apps argument itself instead of handing over a JsonNode.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract> apps)
    {
        // The guard skips serializing the whole app map when debug logging is off.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps, null)}'");
        }

        _receiver.HandleAppUpdate(
            new AppsContract
            {
                Apps = apps
            });
    }

    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"On Send Logs notification '{Serializer.ToJson(node, null)}'");
        }

        var msg = ConvertToContract<SendLogsContract>(node);
        // Catch order matters: NotImplementedException must be tested before the general handler
        // so that an unsupported client reports code -33000 instead of the generic -32000 failure.
        try
        {
            _receiver.HandleSendLogs(msg.Id, msg.Hostname);
        }
        catch (NotImplementedException)
        {
            throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, null);
        }
        catch (Exception e)
        {
            Log.Error($"Failed to collect logs. {e}");
            throw new RemoteInvocationException($"Failed to collect logs. {e.Message}", -32000, null);
        }
    }

    /// <summary>
    /// Prefers Name and falls back to DisplayName when Name is null or empty.
    /// </summary>
    private static string ParseRemedyName(RemedyContract contract)
    {
        return !string.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
    }

    /// <summary>
    /// System.Text.Json returns null for a JSON null literal, which is reported to the caller as
    /// -32600, the JSON-RPC Invalid Request code. Content that does not fit T throws from
    /// Deserialize instead.
    /// </summary>
    private static T ConvertToContract<T>(JsonNode node)
    {
        var contract = node.Deserialize<T>();
        if (contract != null)
        {
            return contract;
        }

        Log.Warn("Failed to convert control channel contract.");
        throw new RemoteInvocationException("Invalid request", -32600, null);
    }
}
