/*
 * States an update reports: failed, downloading or finished.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState {
  Error,
  Downloading,
  Complete
}
