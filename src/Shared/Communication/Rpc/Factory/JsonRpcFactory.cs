/*
 * Builds a JSON-RPC endpoint over a named text channel. One stream serves both directions,
 * messages are LF-delimited System.Text.Json, and the given target's methods answer remote calls.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

public static class JsonRpcFactory
{
    public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, string name, object target)
    {
        var stream = communication.AsStream(name);
        var messageHandler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
        var rpc = new JsonRpc(messageHandler)
        {
            ExceptionOptions = ExceptionSettings.UntrustedData,
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(name)
        };
        // Non-public methods of the target are callable too. Local targets must be added before
        // the JsonRpc starts listening, and StartListening is not called here.
        rpc.AddLocalRpcTarget(target, new JsonRpcTargetOptions { AllowNonPublicInvocation = true });
        return rpc;
    }
}
