/*
 * Site state as a record, so two sites are equal when every field matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Vpn
{
    public record Site
    {
        public string Name { get; init; }
        public string ShortName { get; init; }
        public string Description { get; init; }
        public string Gateway { get; init; }
        public bool Connected { get; init; }
        public bool Unreachable { get; init; }
        public int EntitlementCount { get; init; }

        /// <summary>
        /// Order matters, so the same sites in another order are not equal; a null list throws
        /// ArgumentNullException.
        /// </summary>
        public static bool AreSitesEqual(List<Site> sites, List<Site> otherSites)
        {
            return sites.SequenceEqual(otherSites);
        }

        /// <summary>
        /// Only the names of unreachable sites count, compared case-sensitively as sets. Old
        /// unreachable {A} against new {A, A} gives false, while a newly unreachable B gives true.
        /// </summary>
        public static bool HasReachabilityChanged(List<Site> oldSites, List<Site> newSites)
        {
            return !oldSites.Where(site => site.Unreachable).Select(site => site.Name).ToHashSet()
                .SetEquals(newSites.Where(site => site.Unreachable).Select(site => site.Name));
        }
    }
}
