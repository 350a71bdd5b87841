/*
 * Contract for one app source with an id, change and online flags, and its app list.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IClientAppSourceProvider {
  string Id { get; }
  bool SourceChanged { get; }
  bool IsOnline { get; }

  List<ClientApp> ConsumeClientApps();
}
