/*
 * Contract for launching a URI, given together with a source string.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IAppLauncher {
  void Launch(string uri, string source);
}
