/*
 * Two timeout values, the first three times the second.
 */
using System;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

public static class EmpowerJsonRpcConstants {
  public const Int32 JsonRpcTimeout = 30000;
  public const Int32 WaitActionTimeout = 10000;
}
