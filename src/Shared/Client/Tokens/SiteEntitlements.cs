/*
 * Holds a site's entitlements as TokenParser.ParseSiteEntitlements builds them. SiteEntitlements
 * names the site and lists its Entitlement entries. Each Entitlement carries actions, conditions,
 * app shortcuts, policy names and an optional primary site, and EntitlementAction lists the hosts,
 * ports and types an action covers. Both sites and entitlements sort by Name using ordinal
 * comparison, and both can render short log strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Summarises all entitlements of a site. For example:
    /// Entitlement 1
    /// Entitlement 2
    /// Entitlement 3
    /// will give you a `SiteEntitlements` of:
    /// Name = "Site Foo"
    /// ShortName = "FOO"
    /// Entitlements = [ Entitlement 1, Entitlement 2, Entitlement 3 ]]
    /// meaning we have "roll up" a list of entitlements
    /// </summary>
    public class SiteEntitlements : IComparable<SiteEntitlements>
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public List<Entitlement> Entitlements { get; set; }

        public int CompareTo(SiteEntitlements siteEntitlement)
        {
            // Any instance sorts after null.
            if (siteEntitlement == null) return 1;
            // Ordinal comparison goes by character code, so "Zeta" sorts before "alpha" because
            // uppercase letters precede lowercase.
            return String.Compare(Name, siteEntitlement.Name, StringComparison.Ordinal);
        }

        public string ToEntitlementLogString()
        {
            // Needs a non-null Entitlements list. For example: "Entitlements for 'Site Foo': A, B
            // (fallback for Bar)".
            return $"Entitlements for '{Name}': " +
                   string.Join(", ", Entitlements.Select(e => e.ToLogString()));

        }
    }

    public class Entitlement : IComparable<Entitlement>
    {
        public string Name { get; set; }
        public List<EntitlementAction> Actions { get; set; }
        public List<string> Conditions { get; set; }
        public List<AppShortcutContract> AppShortcuts { get; set; }
        /// <summary>
        /// TokenParser substitutes an empty list when the token carries no policy names, so this is
        /// non-null for parsed entitlements.
        /// </summary>
        public List<string> PolicyNames { get; set; }
        public string PrimarySite { get; set; }

        public int CompareTo(Entitlement entitlement)
        {
            if (entitlement == null) return 1;
            return String.Compare(Name, entitlement.Name, StringComparison.Ordinal);
        }

        public string ToLogString()
        {
            // Only a null PrimarySite omits the suffix; any other value is shown as the site this
            // entitlement falls back for.
            var fallbackInfo = PrimarySite is null ? "" : $" (fallback for {PrimarySite})";
            return $"{Name}{fallbackInfo}";
        }
    }

    public class EntitlementAction
    {
        public string Action { get; set; }
        public string Subtype { get; set; }
        public List<string> Hosts { get; set; }
        public List<string> Ports { get; set; }
        public List<string> Types { get; set; }
    }
}
