/*
 * Error code and message; ToString gives, e.g., "[RpcError: Code=5, Message=busy]".
 */
namespace Shared.Communication.Rpc;

public class RpcError
{
    public int Code { get; set; }

    public string Message { get; set; }

    public override string ToString()
    {
        return $"[RpcError: Code={Code}, Message={Message}]";
    }
}
