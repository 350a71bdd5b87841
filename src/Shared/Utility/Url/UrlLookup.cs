/*
 * Rewrites a URL so its host is a resolved IP address, returning the addresses found, or null on
 * any failure.
 */
using System.Net;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Utility.Url;

public static class UrlLookup
{
    public static System.Uri? Lookup(System.Uri url, out IPAddress[]? ips)
    {
        ips = null;
        try
        {
            var hostname = url.Host;
            Log.Info($"Resolving hostname '{hostname}'");
            if (IPAddress.TryParse(hostname, out var ip))
            {
                // An IP literal host is kept as is and not sent to DNS.
                ips = new[] { ip };
            }
            else
            {
                DNSLookup.Resolve(hostname, 10, out var entry);
                // The first address becomes the new host. An empty list throws, is caught below
                // and leaves ips null.
                hostname = entry.AddressList[0].ToString();
                ips = entry.AddressList;
                Log.Info($"Resolved IPs: {ips.ToArrayString()}");
            }


            var uriBuilder = new UriBuilder(url);
            uriBuilder.Host = hostname;
            return uriBuilder.Uri;
        }
        catch (AggregateException e)
        {
            // DNS failures arrive wrapped by Task.Wait, so the inner message is logged.
            Log.Warn($"Lookup of '{url?.Host}' failed: {e.InnerException?.Message}");
        }
        catch (Exception e)
        {
            Log.Warn($"Lookup of '{url?.Host}' failed: {e.Message}");
        }

        return null;
    }

    public static System.Uri? Lookup(System.Uri url)
    {
        return Lookup(url, out _);
    }
}
