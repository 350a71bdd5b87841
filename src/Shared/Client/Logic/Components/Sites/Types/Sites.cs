/*
 * Wraps the status map keyed by site id. The parameterless constructor yields an empty map, which
 * SiteStatusProvider uses to mark every site disconnected.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public class Sites
    {
        public Dictionary<string, SiteStatus> Statuses { get; }

        public Sites() : this(new Dictionary<string, SiteStatus>())
        {
        }

        public Sites(Dictionary<string, SiteStatus> statuses)
        {
            Statuses = statuses;
        }
    }
}
