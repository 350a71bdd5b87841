using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        public Os OsInformation
        {
            get
            {
                var machineName = DeviceInfo.MachineName;
                var twoParts = PlatformInformation.PrintOs();
                var family = twoParts;
                var name = twoParts;
                var version = "x";
                var type = "desktop";
                var platform = "x64";
                return new Os(name, family, version, type, platform, machineName);
            }
        }

        public DeviceInfo DeviceInfo => new() {DeviceId = Guid.NewGuid().ToString(), Platform = "all"};

        public bool IsAdmin()
        {
            return false;
        }

        public string GetClientVersion()
        {
            return "1.0";
        }

        public string GetLocale()
        {
            return "en_us";
        }

        public ComparableDictionary GetCustomClaims()
        {
            return new ComparableDictionary(new Dictionary<string, object> {{"custom", "custom1"}});
        }

        public ComparableList GetMacAddresses() => new();

        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => Array.Empty<NetworkInterface>();

        public IEnumerable<string> GetDnsSuffixes() => Array.Empty<string>();

        public bool IsFirewallEnabled()
        {
            return false;
        }
    }
}
