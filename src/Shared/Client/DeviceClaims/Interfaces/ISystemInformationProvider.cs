/*
 * Defines the device facts a platform provider supplies. Default members give neutral answers: not
 * elevated, not multi-user, no current user, no extra files, and web details ignored. Providers
 * override only what their platform can report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Plain mutable fields, so a provider may fill DeviceId after construction, as the web
    /// provider does.
    /// </summary>
    public class DeviceInfo
    {
        public string DeviceId;
        public string MachineName;
        public string Platform;
    }
    
    public interface ISystemInformationProvider
    {
        DeviceInfo DeviceInfo { get; }
        Os OsInformation { get; }

        ComparableList GetMacAddresses();
        IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();
        IEnumerable<string> GetDnsSuffixes();
        bool IsAdmin();
        string GetClientVersion();
        string GetLocale();
        bool IsFirewallEnabled();
        ComparableDictionary GetCustomClaims();
        bool IsElevated() => false;
        void SetWebInformation(string locale, string osName, string deviceId, object browser)
        {
        }

        IEnumerable<(string path, string archivedPath)> GetCustomSystemInformation(
            IEnumerable<Uri> dnsAddressesToResolve)
        {
            return new List<(string, string)>();
        }

        bool IsMultiUser()
        {
            return false;
        }

        string GetCurrentUser()
        {
            return string.Empty;
        }

        /// <summary>
        /// The default getter always returns 0, and the setter discards the value it is given.
        /// </summary>
        int SystemIdleTime
        {
            get => 0;
            set { }
        }

        IEnumerable<FileInfo> GetConfigFiles() => new List<FileInfo>();

        /// <summary>
        /// By default this just invokes func on the calling thread and returns its result.
        /// </summary>
        T RunAsClient<T>(Func<T> func) => func();
    }
}
