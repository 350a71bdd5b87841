/*
 * Resolves a host name with a timeout given in seconds, also asking for IPv6 addresses when the OS
 * supports them.
 */
using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    public static void Resolve(string host, int timeout, out IPHostEntry entry)
    {
        var task = Dns.GetHostEntryAsync(host, Socket.OSSupportsIPv6 ? AddressFamily.Unspecified : AddressFamily.InterNetwork);
        if (!task.Wait(timeout * 1000))
        {
            throw new IOException($"Timeout when looking up '{host}'.");
        }

        entry = task.Result;
    }
}
