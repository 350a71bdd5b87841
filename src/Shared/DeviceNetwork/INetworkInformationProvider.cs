/*
 * Supplies filtered network interfaces and DNS suffixes as enumerables.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Shared.DeviceNetwork
{
    public interface INetworkInformationProvider
    {
        IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

        IEnumerable<string> GetDnsSuffixes();
    }
}
