/*
 * Flattens a list of DNS settings into a single distinct list of servers and a single distinct
 * list of search domains.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Extensions;

public static class DnsSettingsExtensions
{
    public static (List<string>, List<string>) ToServersAndSearchDomains(this List<DnsSettingsContract>? dnsSettings)
    {
        var settings = dnsSettings ?? new List<DnsSettingsContract>();
        // A null list and null members are treated as empty. Distinct keeps the first occurrence,
        // so entries from [a, b] and [b, c] become [a, b, c].
        var servers = settings.SelectMany(setting => setting.Servers ?? new List<string>()).Distinct().ToList();
        var searchDomains = settings.SelectMany(setting => setting.SearchDomains ?? new List<string>()).Distinct().ToList();
        return (servers, searchDomains);
    }
}
