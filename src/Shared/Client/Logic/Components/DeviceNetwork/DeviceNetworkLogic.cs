/*
 * Watches the device's network state on a timer and raises events when its usable IP addresses
 * change or a trusted DNS suffix appears or disappears. Initialize stores a first snapshot of
 * adapter addresses, and it must run before Process, whose comparison reads that snapshot. Process
 * is called repeatedly with the current time. When the timer allows, it rereads the addresses and
 * raises OnIpAddressChange on a difference. It then checks the suffix from the token provider's
 * authorization data and flips the shared _suspended flag, raising OnSuspend or OnResume.
 * NullDeviceNetworkLogic declares the events without ever raising them and keeps the interface's
 * empty default methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface IDeviceNetworkLogic
{
    event Suspend OnSuspend;
    event Resume OnResume;
    event IpAddressChange OnIpAddressChange;
    /// <summary>
    /// Default bodies make these methods no-ops for implementers that do not override them.
    /// </summary>
    void Initialize()
    {
    }
    void Process(Time currentTime)
    {
    }

    void ResetTimeout(int? addSeconds = null)
    {
    }
}

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;

    private readonly ISystemInformationProvider _systemInformationProvider;

    private const int NetworkCheckFrequency = 30; // seconds
    private readonly RetryTimer _checkDeviceNetworkRetryTimer;
    private bool _suspended;
    /// <summary>
    /// Pairs of lowercased adapter description and address text; tuple value equality lets
    /// SetEquals compare snapshots by content.
    /// </summary>
    private HashSet<(string, string)> _adapterIps;
    /// <summary>
    /// Static, so it is shared by all instances: a repeating error is logged at Warn once and then
    /// only at Debug until the message text changes.
    /// </summary>
    private static string _loggedErrorMessage;

    public event Suspend OnSuspend;
    public event Resume OnResume;
    public event IpAddressChange OnIpAddressChange;

    public DeviceNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider,
        ISystemInformationProvider systemInformationProvider)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;
        // Uses the 30-second interval; Process restarts it with the Normal behavior after each
        // completed check.
        _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
    }

    public void Initialize()
    {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info("Initial network: " + string.Join(", ", _adapterIps));
    }

    private HashSet<(string, string)> GetValidAdapterIps()
    {
        try
        {
            var adapterIps = new HashSet<(string, string)>();
            var adapterIpInformations = _systemInformationProvider.GetFilteredNetworkInterfaces();
            foreach (var networkInterface in adapterIpInformations)
            {
                Log.Debug($"Checking adapter {networkInterface.Name}.");
                var description = networkInterface.Description.ToLower();

                // Only adapters reporting Up contribute addresses; down or unknown adapters are
                // skipped entirely.
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                    continue;
                }
                foreach (var networkAddress in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {networkAddress.Address} for adapter {networkInterface.Name}.");
                    var addressBytes = networkAddress.Address.GetAddressBytes();
                    var address = networkAddress.Address.ToString();
                    // IPv4 skips 0.x, loopback 127.x, link-local 169.254.x, broadcast, and
                    // multicast 224–239, where the top four bits are 1110. For example, 230 is
                    // 0b11100110, which masks to 0b11100000 and is skipped.
                    if (networkAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // https://en.wikipedia.org/wiki/Reserved_IP_addresses
                        if (address.StartsWith("0.") ||
                            address.StartsWith("127.") ||
                            address.StartsWith("169.254.") ||
                            address == "255.255.255.255" ||
                            (addressBytes[0] & 0b11110000) == 0b11100000
                           )
                            continue;
                    }
                    else if (networkAddress.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // https://www.iana.org/assignments/iana-ipv6-special-registry/iana-ipv6-special-registry.xhtml
                        // https://en.wikipedia.org/wiki/Reserved_IP_addresses
                        if (addressBytes.All(x => x == 0) ||
                            address == "::1" ||
                            (addressBytes[0] == 0xfe && (addressBytes[1] & 0b11000000) == 0b10000000) ||
                            (addressBytes[0] == 0x20 && addressBytes[1] == 0x01 && addressBytes[2] == 0 && addressBytes[3] == 0)
                           )
                            continue;
                    }
                    else
                        continue;
                    adapterIps.Add((description, address));
                }
            }
            return adapterIps;
        }
        catch (Exception e)
        {
            Log.Warn($"GetValidAdapterIps exception: {e}");
            // Any failure yields an empty set, which Process treats as "no data" rather than as a
            // change.
            return new HashSet<(string, string)>();
        }
    }

    public void Process(Time currentTime)
    {
        // While the site is suspended by something other than this object, checks are skipped.
        // Once this object has suspended, checks continue so that it can later resume.
        if (_siteStatusProvider.Suspended && !_suspended)
            return;

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
            return;

        var currentAdapterIps = GetValidAdapterIps();
        // An empty result is ignored, so a failed or adapterless read neither replaces the stored
        // snapshot nor fires a change event.
        if (currentAdapterIps.Any() && !_adapterIps.SetEquals(currentAdapterIps))
        {
            Log.Info(
                $"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\nAfter: {string.Join(", ", currentAdapterIps)}");
            _adapterIps = currentAdapterIps;
            OnIpAddressChange?.Invoke();
        }

        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

        var trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");

        // Matches are only logged while not suspended, keeping repeated checks quiet during
        // suspension.
        var logWhatYouFind = !_suspended;

        // A false result, including one caused by an exception, resumes only if currently
        // suspended. A true result suspends only if not already suspended, so each event fires
        // once per transition.
        if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind) is false)
        {
            if (!_suspended) return;
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
            return;
        }

        if (_suspended) return;
        Log.Info("Running on a trusted network. Suspending.");
        OnSuspend?.Invoke();
        _suspended = true;
    }

    private bool IsDnsSuffixPresent(string trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            return _systemInformationProvider.GetFilteredDnsSuffixes().ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception e)
        {
            var message =
                $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {e.Message}";
            // Compares against the last warned text, so identical repeats drop to Debug.
            if (message != _loggedErrorMessage)
            {
                _loggedErrorMessage = message;
                Log.Warn(message);
            }
            else
            {
                Log.Debug(message);
            }
            return false;
        }
    }

    public void ResetTimeout(int? addSeconds = null)
    {
        _checkDeviceNetworkRetryTimer.Reset();

        // A null argument skips the buffer call; zero still calls it.
        if (addSeconds != null)
            _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(addSeconds.Value);
    }
}

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Suspend OnSuspend;
    public event Resume OnResume;
    public event IpAddressChange OnIpAddressChange;
}
