/*
 * Contract that returns whether app sources changed and hands out the current set.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IClientAppSourcesProvider {
  bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources);
}
