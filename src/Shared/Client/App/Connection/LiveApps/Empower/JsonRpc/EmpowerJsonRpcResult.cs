using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

/// <summary>
/// A non-zero error code marks an error. Zero means success, so no error may use code 0.
/// </summary>
public class EmpowerJsonRpcResult {
  private readonly object? _result;
  private readonly int _errorCode;
  private readonly string? _errorMessage;

  internal EmpowerJsonRpcResult(object? result, int errorCode = 0, string? errorMessage = null) {
    _result = result;
    _errorCode = errorCode;
    _errorMessage = errorMessage;
  }

  public static EmpowerJsonRpcResult CreateResult(object? result) => new(result);

  public static EmpowerJsonRpcResult CreateErrorWithCustomMessage(string errorMessage) =>
    new(null, EmpowerJsonRpcReturnCodes.GeneralErrorCode, errorMessage);

  /// <summary>
  /// Errors are thrown as LocalRpcException so that StreamJsonRpc sends them as JSON-RPC errors
  /// with this code and message.
  /// </summary>
  public object? GetResultObject() {
    if (_errorCode != 0) {
      throw new LocalRpcException(_errorMessage) { ErrorCode = _errorCode };
    }

    return _result;
  }
}
