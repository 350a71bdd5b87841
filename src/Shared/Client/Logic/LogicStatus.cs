/*
 * Whether a logic component is busy or idle.
 */
namespace Shared.Client.Logic;

public enum LogicStatus {
  Working,
  Idle
}
