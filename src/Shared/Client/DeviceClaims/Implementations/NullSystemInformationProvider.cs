/*
 * Reports the host's OS, identity, locale and network details straight from the .NET runtime and
 * environment. Claims the runtime cannot supply stay at fixed defaults: no custom claims, and the
 * firewall reported as off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        private const string MachineIdPath = "/etc/machine-id";

        /// <summary>
        /// Rebuilt on every read. Type is always "desktop", and platform is the lowercased
        /// architecture, such as "x64" or "arm64". The hostname comes from DeviceInfo as captured
        /// at construction.
        /// </summary>
        public Os OsInformation
        {
            get
            {
                var machineName = DeviceInfo.MachineName;
                var family = PlatformInformation.PrintOs();
                var name = RuntimeInformation.OSDescription;
                var version = Environment.OSVersion.Version.ToString();
                var type = "desktop";
                var platform = RuntimeInformation.OSArchitecture.ToString().ToLower();
                return new Os(name, family, version, type, platform, machineName);
            }
        }

        /// <summary>
        /// Built once per instance. DeviceId is the trimmed contents of /etc/machine-id when that
        /// file exists, otherwise a random GUID, so without the file the id differs for every new
        /// instance.
        /// </summary>
        public DeviceInfo DeviceInfo { get; } = new()
        {
            DeviceId = File.Exists(MachineIdPath) ? File.ReadAllText(MachineIdPath).Trim() : Guid.NewGuid().ToString(),
            MachineName = Environment.MachineName,
            Platform = PlatformInformation.PrintOs().ToLower()
        };

        public bool IsAdmin()
        {
            return Environment.IsPrivilegedProcess;
        }

        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        public string GetLocale()
        {
            // Example: "en-US" becomes "en_us"; the invariant culture gives an empty string.
            return CultureInfo.CurrentCulture.Name.Replace('-', '_').ToLower();
        }

        public ComparableDictionary GetCustomClaims()
        {
            return new ComparableDictionary(new Dictionary<string, object>());
        }

        public ComparableList GetMacAddresses() => DeviceClaimCollector.GetMacAddresses();

        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

        /// <summary>
        /// Empty suffixes are kept here; GetFilteredDnsSuffixes in Extension removes them.
        /// </summary>
        public IEnumerable<string> GetDnsSuffixes() =>
            GetFilteredNetworkInterfaces()
                .Select(nic => nic.GetIPProperties().DnsSuffix)
                .Distinct();

        public bool IsFirewallEnabled()
        {
            return false;
        }
    }
}
