// Stand-in for the SDP controller: the users, identity providers and sites of controller.json.
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Stubs.Controller;

public record ControllerData(List<IdentityProviderData> IdentityProviders, List<UserData> Users, List<SiteData> Sites,
    int TokenLifetimeMinutes, List<DeviceScriptData> DeviceScripts, List<OnDemandClaimContract> OnDemandClaims)
{
    public List<DeviceScriptData> DeviceScripts { get; init; } = DeviceScripts ?? new List<DeviceScriptData>();
    public List<OnDemandClaimContract> OnDemandClaims { get; init; } = OnDemandClaims ?? new List<OnDemandClaimContract>();
}

public record IdentityProviderData(Guid Id, string Name, string Type)
{
    public ProviderNameObject ToContract() => new() { Id = Id, Name = Name, Type = Type };
}

public record UserData(string Username, string Password, string Provider, List<string> Sites, string Otp, string OtpSecret,
    int InactivityTimeoutMinutes, bool NetworkInactivityTimeoutEnabled, string TrustedNetworkDnsSuffix,
    string MessageOfTheDay, PasswordWarningContract PasswordWarning, ProfileSettingsContract ProfileSettings);

public record GatewayData(string Name, string Host);

public record SiteData(Guid Id, string Name, string ShortName, List<GatewayData> Gateways, List<string> Routes, string Ipv4,
    string ProxyAutoConfig, bool ClientUpdate);

public record DeviceScriptData(string Name, string Filename, string Content)
{
    public byte[] Bytes() => System.Text.Encoding.UTF8.GetBytes(Content);
}
