/*
 * Client kinds, each with an explicit number that reordering does not change.
 */
namespace Shared.Client.DeviceClaims;

public enum ClientType {
  Full = 0,
  Lite = 1,
  Headless = 2,
  Sso = 3,
  Connector = 4,
  Web = 5
}
