/*
 * Sends JSON-RPC error responses with the data field set to null, so exception details beyond the
 * message and code do not reach the remote peer.
 */
using System;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object target)
    : StreamJsonRpc.JsonRpc(messageHandler, target) {
    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception) {
        var errorDetail = base.CreateErrorDetails(request, exception);
        errorDetail.Data = null;

        return errorDetail;
    }
}
