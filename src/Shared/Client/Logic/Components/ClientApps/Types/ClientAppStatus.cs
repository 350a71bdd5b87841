/*
 * Status of a client app: available, needing remedy or blocked.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types;

public enum ClientAppStatus {
  Available,
  Remedy,
  Blocked
}
