namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

/// <summary>
/// Each property builds a new result on every access.
/// </summary>
public static class EmpowerJsonRpcReturnCodes {
  internal const int GeneralErrorCode = -1;

  public static EmpowerJsonRpcResult GeneralSuccess => new(true);
  public static EmpowerJsonRpcResult GeneralError => new(null, GeneralErrorCode, "General error");
  public static EmpowerJsonRpcResult LoginStateInvalid => new(null, -2, "Login state invalid");
  public static EmpowerJsonRpcResult UaRequestNotFoundError => new(null, -3, "User action request not found");
  /// <summary>
  /// -32603 is the JSON-RPC standard internal error code.
  /// </summary>
  public static EmpowerJsonRpcResult InternalError => new(null, -32603, "Internal error");
}
