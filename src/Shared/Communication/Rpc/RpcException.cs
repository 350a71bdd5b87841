/*
 * Exception whose Message is the RpcError's message, with the whole error kept alongside.
 */
namespace Shared.Communication.Rpc;

public class RpcException : Exception
{
    public RpcException(RpcError rpcError) : base(rpcError.Message)
    {
        RpcError = rpcError;
    }

    public RpcError RpcError { get; }
}
