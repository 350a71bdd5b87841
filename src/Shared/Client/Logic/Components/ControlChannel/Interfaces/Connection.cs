/*
 * Connection state of a control channel: disconnected or connected.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public enum Connection {
  Disconnected,
  Connected
}
