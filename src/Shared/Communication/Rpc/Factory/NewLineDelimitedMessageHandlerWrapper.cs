/*
 * Newline-delimited JSON-RPC handler set so that each message ends with a bare LF.
 */
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

public class NewLineDelimitedMessageHandlerWrapper : NewLineDelimitedMessageHandler
{
    public NewLineDelimitedMessageHandlerWrapper(Stream writer, Stream reader, IJsonRpcMessageTextFormatter formatter)
        : base(writer, reader, formatter)
    {
        NewLine = NewLineStyle.Lf;
    }
}
