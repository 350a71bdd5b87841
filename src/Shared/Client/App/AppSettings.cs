/*
 * Holds the client's runtime preferences together with the setup it was created from; most flags
 * are plain settable properties.
 */
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;
namespace Shared.Client.App;

public class AppSettings(Setup setup) {
    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    public bool KeepCredentials { get; set; }

    public bool PinCaching { get; set; }

    public ClientType ClientType { get; init; }
    /// <summary>
    /// Computed once per instance at construction; true only when the native shim reports OK for
    /// enabling multi-user mode.
    /// </summary>
    public bool IsMultiUser { get; } = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;

    public bool NoIntroMessage { get; set; }

    public string? BrowserHost { get; set; }
    public Setup Setup { get; } = setup;

    public override string ToString() {
        return $"{nameof(AutoStart)}: {AutoStart}, {nameof(ClientType)}: {ClientType}";
    }
}
