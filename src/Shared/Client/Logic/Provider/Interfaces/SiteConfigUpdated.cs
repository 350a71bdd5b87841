/*
 * Callback type carrying the updated site configuration.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void SiteConfigUpdated(SiteConfig siteConfig);
}
