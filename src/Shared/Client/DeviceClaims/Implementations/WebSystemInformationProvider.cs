/*
 * Describes a browser-hosted client. Its locale, OS name, device id and browser details arrive
 * later through SetWebInformation rather than from the host. Until that call those values are
 * null, so OsInformation, GetLocale and GetCustomClaims report nulls. Network queries always
 * return empty results, and the admin and firewall checks report false.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class WebSystemInformationProvider : ISystemInformationProvider
    {
        private readonly string _logDirectory;
        private string _locale;
        private string _osName;
        private BrowserInformation _browser;
        public DeviceInfo DeviceInfo { get; } = new() { MachineName = System.Environment.MachineName, Platform = "web"};

        public WebSystemInformationProvider(string logDirectory)
        {
            _logDirectory = logDirectory;
        }
        
        /// <summary>
        /// Version and platform are always "unknown". The family is derived from the
        /// browser-reported OS name, and the type comes from the browser's DeviceType.
        /// </summary>
        public Os OsInformation
        {
            get
            {
                var family = ParseFamily(_osName);
                var machineName = DeviceInfo.MachineName;
                return new Os(_osName, family, "unknown", _browser?.DeviceType, "unknown",
                    machineName);
            }
        }

        public ComparableList GetMacAddresses() => new();

        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => [];

        public IEnumerable<string> GetDnsSuffixes() => [];

        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        public ComparableDictionary GetCustomClaims()
        {
            return new ComparableDictionary(new Dictionary<string, object> {{"browser", _browser}});
        }

        /// <summary>
        /// Examples: "Ubuntu" or "Fedora" give "linux", "macOS Sonoma" gives "macOS", and "Windows"
        /// gives "windows". Any other name is returned lowercased, and null gives an empty string.
        /// </summary>
        private static string ParseFamily(string osName)
        {
            var name = osName?.ToLower();
            if (name == null)
            {
                return "";
            }

            if (name.Contains("ubuntu") || name.Contains("fedora") || name.Contains("centos"))
            {
                return "linux";
            }

            if (name.Contains("macos"))
            {
                return "macOS";
            }

            if (name.Contains("windows"))
            {
                return "windows";
            }

            return name;
        }

        /// <summary>
        /// The locale is lowercased, but unlike in NullSystemInformationProvider its hyphens are
        /// kept, so "en-US" is stored as "en-us".
        /// </summary>
        public string GetLocale()
        {
            return _locale;
        }

        public bool IsAdmin()
        {
            return false;
        }
        public bool IsFirewallEnabled() => false;
        /// <summary>
        /// locale must not be null, because ToLower is called on it. browser must be null or a
        /// BrowserInformation, otherwise the cast throws InvalidCastException. The device id is
        /// written into the shared DeviceInfo object.
        /// </summary>
        public void SetWebInformation(string locale, string osName, string deviceId, object browser)
        {
            _locale = locale.ToLower();
            _osName = osName;
            DeviceInfo.DeviceId = deviceId;
            _browser = (BrowserInformation) browser;
            if (_browser != null)
            {
                Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                         $"Web Engine: {_browser.Engine}, " +
                         $"TimeZone: {_browser.TimeZone}, " +
                         $"DeviceType: {_browser.DeviceType}, " +
                         $"CPUArch: {_browser.CpuArch}, " +
                         $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                         $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                         $"Nr. of Plugins: {_browser.Plugins?.Length}");
            }
        }
        
        /// <summary>
        /// One (path, name) pair per log subfolder under the directory given to the constructor.
        /// </summary>
        public IEnumerable<(string path, string name)> GetLogPaths()
        {
            return
            [ 
                (Path.Combine(_logDirectory, "application"), "application"),
                (Path.Combine(_logDirectory, "driver"), "driver")
            ];
        }
    }
}
