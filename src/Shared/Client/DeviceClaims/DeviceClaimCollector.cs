/*
 * Builds the claim dictionaries a client reports about its device, and manages the provisioned app
 * config that feeds some of them. GetSystemClaims gathers fixed system facts into one
 * ComparableDictionary, adding environment-variable claims for headless clients.
 * RenewAndMigrateClaims wraps those claims in a fresh DeviceClaimsToken and carries over the
 * listed keys from the previous token. GetOnDemandClaimValue maps a command name to one
 * IOnDemandClaimProvider call. ProcessManagedAppConfig stores a provisioned config and applies its
 * controller URL, and ManagedAppConfigDeviceClaims later reads that stored config back as claims,
 * leaving out its "ag_" settings keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using ComparableDictionary = Shared.Base.Types.ComparableDictionary;

namespace Shared.Client.DeviceClaims
{
    public static class DeviceClaimCollector
    {
        /// <summary>
        /// Claim keys written by GetSystemClaims. Custom and environment-variable claims must not
        /// reuse these keys, because every claim goes in through Dictionary.Add. Add throws
        /// ArgumentException on a duplicate key, and GetSystemClaims does not catch it.
        /// </summary>
        private const string NameAdminClaim = "isUserAdmin";
        private const string NameClientVersion = "clientVersion";
        private const string NameOs = "os";
        private const string NameLocale = "language";
        private const string NameFirewallEnabled = "isFirewallEnabled";
        private const string NameMacAddresses = "macAddresses";
        private const string NameDnsSuffixes = "dnsSuffixes";
        private const string NameClientIps = "clientIPs";
        private const string NameMultiUser = "isMultiUser";
        private const string NameClientType = "clientType";

        /// <summary>
        /// Keys that RenewAndMigrateClaims copies from the previous token into the renewed one.
        /// Every other old claim is dropped and regenerated on each renewal.
        /// </summary>
        private static readonly List<string> MigrateKeys = new List<string>()
        {
            "reason",
        };

        /// <summary>
        /// Only ClientType.Headless counts as a service client. For it, GetSystemClaims adds
        /// environment-variable claims and CanRunDeviceScripts in DeviceClaimsHandler refuses
        /// device scripts.
        /// </summary>
        public static bool IsServiceType(this ClientType clientType)
        {
            return clientType == ClientType.Headless;
        }

        public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider, ClientType clientType)
        {
            // The provider's custom claims form the base map. A null result starts from an empty
            // map.
            Dictionary<string, object?> returnClaims = systemInformationProvider.GetCustomClaims() ?? new Dictionary<string, object?>();
            // Environment-variable claims (see GetEnvironmentVariableClaims) are added for
            // headless clients only.
            if (clientType.IsServiceType())
            {
                IDictionary<string, string?> environmentVariableClaims = GetEnvironmentVariableClaims();
                foreach (KeyValuePair<string, string?> claim in environmentVariableClaims)
                {
                    returnClaims.Add(claim.Key, claim.Value);
                }
            }

            bool isUserAdmin = systemInformationProvider.IsAdmin();
            returnClaims.Add(NameAdminClaim, isUserAdmin);
            string clientVersion = systemInformationProvider.GetClientVersion();
            returnClaims.Add(NameClientVersion, clientVersion);
            Os osInformation = systemInformationProvider.OsInformation;
            returnClaims.Add(NameOs, osInformation);
            string language = systemInformationProvider.GetLocale();
            returnClaims.Add(NameLocale, language);
            bool firewallEnabled = systemInformationProvider.IsFirewallEnabled();
            returnClaims.Add(NameFirewallEnabled, firewallEnabled);
            ComparableList macAddresses = systemInformationProvider.GetMacAddresses();
            returnClaims.Add(NameMacAddresses, macAddresses);
            // DNS suffix collection is the only step with its own try. On any exception the
            // dnsSuffixes key is absent, and the other claims are still returned.
            try
            {
                ComparableList dnsSuffixes = new ComparableList(systemInformationProvider.GetFilteredDnsSuffixes());
                returnClaims.Add(NameDnsSuffixes, dnsSuffixes);
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to collect DNS suffixes: {ex.Message}");
            }
            
            returnClaims.Add(NameMultiUser, systemInformationProvider.IsMultiUser());
            // Web clients report an empty clientIPs list instead of enumerating network
            // interfaces.
            ComparableList clientIps = clientType == ClientType.Web
                ? new ComparableList()
                : GetClientIps();
            returnClaims.Add(NameClientIps, clientIps);
            // The claim value is the lower-cased enum name, e.g. ClientType.Headless becomes
            // "headless".
            returnClaims.Add(NameClientType, clientType.ToString().ToLower());
            string? currentUser = systemInformationProvider.GetCurrentUser();
            // currentUser appears only when the provider returns a non-empty name.
            if (!string.IsNullOrEmpty(currentUser))
            {
                returnClaims.Add(CurrentUser, currentUser);
            }

            return new ComparableDictionary(returnClaims);
        }

        /// <returns>
        /// Returns on-demand claim value. null if the claim does not exist.
        /// </returns>
        public static object? GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider, OnDemandClaimContract onDemandClaim)
        {
            // Any exception is logged with the claim name and turns into a null result, the same
            // as an unrecognised command. This includes exceptions from looking up a required
            // "path" or "name" parameter and from the provider call itself.
            try
            {
                switch (onDemandClaim.Command)
                {
                    case "fileExists":
                        return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                    case "fileSize":
                        return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                    case "fileCreated":
                        return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                    case "fileUpdated":
                        return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                    case "fileVersion":
                        return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                    case "fileSha512":
                        return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                    case "processRunning":
                        return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                    case "processList":
                        // Duplicate process names are removed, so two running instances of one
                        // program yield a single entry.
                        return new ComparableList(onDemandClaimProvider.ProcessList().Distinct().ToList());
                    case "serviceRunning":
                        return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                    case "serviceList":
                        return onDemandClaimProvider.ServiceList();
                    case "regExists":
                        return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                    case "regQuery":
                        return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {ex.Message}");
            }

            return null;
        }

        public static DeviceClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, DeviceClaimsToken oldToken, ClientType clientType)
        {
            // The token is rebuilt from scratch rather than updated, so claims that vanished from
            // the system do not linger. Only the MigrateKeys entries survive from the old token.
            DeviceClaimsToken newToken = new DeviceClaimsToken();
            ComparableDictionary systemClaims = systemInformationProvider.GetSystemClaims(clientType);
            newToken.AddClaims(systemClaims);

            foreach (string claimName in MigrateKeys)
            {
                if (oldToken.Plain.TryGetValue(claimName, out object claimValue))
                {
                    newToken.AddClaim(claimName, claimValue);
                }
            }

            return newToken;
        }

        /// <summary>
        /// Collects unicast addresses of interfaces that are up, skipping interfaces whose name
        /// contains "teredo" in any letter case. IPv6 link-local, loopback and IPv4 link-local
        /// (169.254.x.x) addresses are excluded, and duplicates across interfaces are removed. A
        /// NetworkInformationException is logged, and any addresses gathered before it are still
        /// returned.
        /// </summary>
        private static ComparableList GetClientIps()
        {
            List<string> clientIPs = new List<string>();
            try
            {
                IEnumerable<NetworkInterface> networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(i => i.OperationalStatus == OperationalStatus.Up && !i.Name.ToLower().Contains("teredo"));
                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    clientIPs.AddRange(networkInterface.GetIPProperties().UnicastAddresses
                        .Where(ipInfo => !ipInfo.Address.IsIPv6LinkLocal
                                         && !IPAddress.IsLoopback(ipInfo.Address)
                                         && !ipInfo.Address.ToString().StartsWith("169.254."))
                        .Select(ipInfo => ipInfo.Address.ToString()));
                }
            }
            catch (NetworkInformationException e)
            {
                Log.Warn($"Unable to get client IPs for device claims: {e.GetMessage()}");
            }

            return new ComparableList(clientIPs.Distinct().ToList());
        }

        /// <summary>
        /// Returns the distinct, non-empty physical address strings of non-loopback interfaces. On
        /// NetworkInformationException it logs and returns an empty list. GetSystemClaims uses the
        /// provider's GetMacAddresses, not this method.
        /// </summary>
        public static ComparableList GetMacAddresses()
        {
            try
            {
                return new ComparableList(
                    NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) &&
                                      nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(nic => nic.GetPhysicalAddress().ToString())
                        .Distinct());
            }
            catch (NetworkInformationException e)
            {
                Log.Warn($"Unable to collect Mac address for device claims: {e.GetMessage()}");
            }

            return new ComparableList();
        }

        /// <summary>
        /// Reads the stored managed app config, a serialized string-to-string map, and returns its
        /// entries as claims. Keys beginning with "ag_", such as ManagedAppConfigMainKey and
        /// ManagedAppConfigControllerUrl, are skipped. A null or empty config gives an empty map.
        /// Only FormatException is caught here, so other deserialisation errors reach the caller.
        /// </summary>
        public static Dictionary<string, object> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager)
        {
            Dictionary<string, object> deviceClaims = new Dictionary<string, object>();
            string? config = settingsManager.ManagedAppConfig;

            if (!string.IsNullOrEmpty(config))
            {
                try
                {
                    Dictionary<string, string> deviceClaimsFromConfig = Serializer.ToObject<Dictionary<string, string>>(config);
                    foreach (string claimName in deviceClaimsFromConfig.Keys)
                    {
                        // The comparison is case-sensitive, so a key like "AG_url" would still
                        // become a claim.
                        if (!claimName.StartsWith("ag_", StringComparison.InvariantCulture))
                        {
                            deviceClaims.Add(claimName, deviceClaimsFromConfig[claimName]);
                        }
                    }
                }
                catch (FormatException ex)
                {
                    Log.Error($"Error while loading managed app config: {ex}");
                }
            }

            return deviceClaims;
        }

        /// <summary>
        /// Environment variables whose names start with this prefix (case-sensitive) become claims.
        /// </summary>
        public static string ClaimPrefix = "EVSATIX_CLAIM_";

        public static IDictionary<string, string?> GetEnvironmentVariableClaims()
        {
            var textInfo = System.Globalization.CultureInfo.CurrentCulture.TextInfo;

            IDictionary<string, string?> returnClaims = new Dictionary<string, string?>();
            foreach (string environmentName in Environment.GetEnvironmentVariables().Keys)
            {
                if (environmentName.StartsWith(ClaimPrefix))
                {
                    // Example: EVSATIX_CLAIM_DEVICE_OWNER loses its prefix to give "DEVICE_OWNER".
                    // That becomes "device owner", which the current culture's title casing turns
                    // into "Device Owner". Removing spaces gives "DeviceOwner", and lowering the
                    // first letter yields "deviceOwner".
                    string claimName = environmentName[ClaimPrefix.Length..].ToLower().Replace("_", " ");
                    claimName = textInfo.ToTitleCase(claimName).Replace(" ", "");
                    claimName = claimName[0].ToString().ToLower() + claimName[1..];
                    // Two variables that normalise to one name, such as ..._DEVICE_OWNER and
                    // ..._DEVICE__OWNER, make Add throw ArgumentException.
                    returnClaims.Add(claimName, Environment.GetEnvironmentVariable(environmentName));
                }
            }
            return returnClaims;
        }

        /// <summary>
        /// Settings keys inside the managed app config. The ManagedAppConfigControllerUrl value is
        /// applied as the controller URL by ProcessManagedAppConfig. Both keys are kept out of
        /// claims by their "ag_" prefix.
        /// </summary>
        public static string ManagedAppConfigMainKey = "ag_config";
        public static string ManagedAppConfigControllerUrl = "ag_url";

        /// <summary>
        /// Applies a provisioned config. A null or empty one is only logged, and an unchanged one
        /// is skipped unless enforced is true. Otherwise the config is parsed, its controller URL
        /// applied and the raw string stored. Any exception, including parse errors and malformed
        /// URLs, is logged and leaves the stored config unchanged.
        /// </summary>
        public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string? provisionedConfig, bool enforced)
        {
            try
            {
                if (string.IsNullOrEmpty(provisionedConfig))
                {
                    Log.Info("No managed app config found.");
                    return;
                }
                Log.Info($"Loading managed app config: {provisionedConfig}");

                // Raw strings are compared, so a reformatted but equivalent config counts as
                // changed.
                if (!enforced && provisionedConfig == settingsManager.ManagedAppConfig)
                {
                    return;
                }

                Dictionary<string, string> managedAppConfig = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
                managedAppConfig.TryGetValue(ManagedAppConfigControllerUrl, out string? controllerUrl);
                if (!string.IsNullOrEmpty(controllerUrl))
                {
                    Log.Info($"Loading managed controller url: {controllerUrl}");
                    // new Uri throws UriFormatException for a relative or unparsable string. The
                    // outer catch logs it, and the config below is then not stored.
                    Uri uri = new Uri(controllerUrl);
                    // A URL that fails IsWellFormedOriginalString, e.g. one with unescaped spaces,
                    // only logs an error. The config below is still stored.
                    if (uri.IsWellFormedOriginalString())
                    {
                        // The setter runs only when the URL actually differs from the current one.
                        if (settingsManager.ControllerUrl != uri)
                        {
                            settingsManager.ControllerUrl = uri;
                        }
                    }
                    else
                    {
                        Log.Error($"Invalid controller url in app config: {controllerUrl}");
                    }
                }

                // The config is stored last, so one that failed parsing is never recorded. The
                // next call therefore processes it again even when not enforced.
                if (settingsManager.ManagedAppConfig != provisionedConfig)
                {
                    settingsManager.ManagedAppConfig = provisionedConfig;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Invalid managed app config: {ex}");
            }
        }

        /// <summary>
        /// Claim key for the signed-in user name, added by GetSystemClaims.
        /// </summary>
        public static string CurrentUser = "currentUser";
    }
}
