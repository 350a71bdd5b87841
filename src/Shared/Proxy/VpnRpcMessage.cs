using System.Text.Json.Serialization;

namespace Shared.Proxy;

/// <summary>
/// JSON-RPC message DTO used for serialization.
/// </summary>
public class VpnRpcMessage
{
    [JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; set; }
    
    [JsonPropertyName("method")]
    public string Method { get; set; }
    
    /// <summary>
    /// Typed as object, so System.Text.Json writes the runtime type's members.
    /// </summary>
    [JsonPropertyName("params")]
    public object Params { get; set; }
}
