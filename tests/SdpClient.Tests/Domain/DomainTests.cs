using System.IO.Compression;
using System.Text;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using Setup = Shared.Client.Logic.Components.Setup.Setup;

namespace SdpClient.Tests.Domain;

public class DomainTests
{
    /// <summary>
    /// 64 hex characters, the length a valid CA fingerprint has; the bad-link theory uses a shorter
    /// value to get a rejection.
    /// </summary>
    private const string Fingerprint = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    private static string Link(string host, object config) =>
        $"sdp://{host}/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(config.ToJson())).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Standard alphabet with padding removed, not the URL-safe one used by Link.
    /// </summary>
    private static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=');

    private static string Jwt(string header, string payload, bool deflate)
    {
        var bytes = Encoding.UTF8.GetBytes(payload);
        if (deflate)
        {
            using var output = new MemoryStream();
            // The inner using disposes the ZLibStream before ToArray, so the compressed data is
            // complete when read.
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal)) zlib.Write(bytes);
            bytes = output.ToArray();
        }

        return $"{B64(Encoding.UTF8.GetBytes(header))}.{B64(bytes)}.c2ln";
    }

    [Fact]
    public void ProfileLinkIsStoredAndReloadedThroughSetup()
    {
        var link = Link("ctrl.example.com:8443", new { profileName = "Work", spaName = "spa1", spaKey = "key1", caFingerprint = Fingerprint, identityProviderName = "local" });
        var url = UrlFormatter.ValidateControllerUrl(link, null, out var config);
        // The sdp link with host and port becomes an https URL with the same host and port.
        Assert.Equal("https://ctrl.example.com:8443/", url.ToString());

        var storage = new InMemorySecureStorage();
        var settings = new InMemorySettingsManager();
        var profile = new Profile(config.ProfileName!, new ControllerUrl(url, config.Spa), config.CaFingerprint, new IdentityProvider { Name = config.IdentityProviderName }, 0, null, null, null);
        // One Setup stores the profile and a second Setup over the same settings and storage
        // reloads it, proving it was persisted rather than cached.
        new Setup(settings, storage).StoreProfile(profile, "CA-PEM");

        var reloaded = new Setup(settings, storage);
        reloaded.Preload();
        reloaded.SetProfile(profile.ExtractedId);
        var stored = reloaded.SelectedProfile!;
        Assert.Equal(profile, stored);
        Assert.Equal("Work", stored.Name);
        Assert.Equal(url, stored.ControllerUrl.Url);
        Assert.Equal(new SpaConfig { Name = "spa1", Key = "key1" }, stored.ControllerUrl.Spa);
        Assert.Equal("local", stored.IdentityProvider.Name);
        Assert.Equal(profile.ExtractedId, settings.Profile);
        // The CA is stored under the host name without its port.
        Assert.Equal("CA-PEM", storage.FetchCaCertificate("ctrl.example.com", false));
    }

    [Fact]
    public void ProfileConfigurationSelectionsHandleUserProfilesAndProfilesWithoutSpa()
    {
        var link = Link("ctrl.example.com", new { profileName = "Work", spaName = "spa1", spaKey = "key1", caFingerprint = Fingerprint, identityProviderName = "local" });
        var configured = new[] { new ProfileContract { Url = link } }.ToProfileConfigurations();
        var withoutSpa = new Profile("Work", new ControllerUrl(configured[0].ControllerUrl.Url), Fingerprint, new IdentityProvider { Name = "local" }, 1, Fingerprint, null, null);
        // The admin-configured profile carries SPA settings while the existing one has none, and
        // that existing profile is the one selected for update.
        Assert.Equal([withoutSpa], configured.SelectProfilesToBeUpdated([withoutSpa], Fingerprint));

        var addedByUser = new Profile("Mine", new ControllerUrl(new Uri("https://other.example.com/")), Fingerprint, new IdentityProvider { Name = "local" }, 0, null, null, null);
        // Null configuration arguments throw ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new[] { addedByUser }.SelectRemovedProfiles(null, null));
    }

    [Fact]
    public void TokensAreParsedIntoSessionData()
    {
        // The distinguished name holds two CN parts; the username comes out as the second one,
        // alice.
        var claims = Jwt("{\"alg\":\"RS256\"}", "{\"jti\":\"c-1\",\"dn\":\"CN=local,CN=alice,OU=users\",\"exp\":\"2030-01-01T00:00:00Z\"}", false);
        // The zip header of DEF goes with the payload deflated by Jwt(..., true).
        var entitlement = Jwt("{\"alg\":\"RS256\",\"zip\":\"DEF\"}",
            "{\"jti\":\"e-1\",\"allocatedIp\":{\"v4\":\"10.0.0.2\"},\"exp\":\"2030-01-01T00:00:00Z\",\"entitlements\":[{\"name\":\"web\",\"conditions\":[],\"actions\":[{\"action\":\"allow\",\"hosts\":[\"10.1.0.0/16\"]}],\"appShortcuts\":[{\"name\":\"wiki\",\"url\":\"https://wiki\"}]}]}", true);
        var response = ("{\"claimsToken\":\"" + claims + "\",\"ringfenceRules\":[],\"sites\":[{\"name\":\"HQ\",\"shortName\":\"hq\",\"id\":\"s-1\",\"vpnProtocol\":\"DTLS\",\"spaKey\":\"k\"," +
                        "\"routing\":{\"routes\":[\"10.1.0.0/16\"],\"excludedRoutes\":[]},\"gateways\":[{\"name\":\"gw1\",\"host\":\"gw1.example.com:444\",\"weight\":100}],\"entitlementToken\":\"" + entitlement + "\"}]}")
            .ToObject<AuthorizationResponseContract>()!;

        var tokenProvider = new TokenProvider { AuthorizationData = TokenParser.ParseAuthorizationData(response) };
        tokenProvider.AuthenticationData = new AuthenticationData { ClaimsToken = tokenProvider.AuthorizationData.ClaimsToken! };

        Assert.Equal("alice", tokenProvider.ClaimsToken.Info.Username);
        Assert.Equal("c-1", tokenProvider.ClaimsToken.Info.TokenId);
        // Entitlement tokens are looked up by site name, here "HQ".
        var token = tokenProvider.GetEntitlementToken("HQ");
        Assert.Equal("10.0.0.2", token.TokenInfo.AllocatedIpv4);
        // The string "DTLS" in the site maps to ConnectionHandshake.Dtls on each gateway.
        Assert.Equal(ConnectionHandshake.Dtls, token.SiteInfo.Gateways[0].VpnProtocol);
        Assert.Equal("https://wiki", tokenProvider.AuthorizationData.SiteEntitlements[0].Entitlements[0].AppShortcuts[0].Url);

        var site = SiteParser.CreateSite(token, new SpaConfigWithMode { Mode = "udp-tcp", Name = "s-1", Key = "k" });
        var deployment = SiteConfigToDeploy.ConvertToVpnDeployment(new SiteConfig([site], "P12", "CA"));
        var gateway = deployment.Sites[0].Gateways[0];
        // "gw1.example.com:444" is split into host and port 444, and the protocol is written in
        // lower case.
        Assert.Equal(("gw1", "gw1.example.com", 444, "dtls"), (gateway.Id, gateway.Hostname, gateway.Port, gateway.Protocol));
        Assert.Equal(["10.1.0.0/16"], deployment.Sites[0].Routes);
        // The JSON round trip must yield an equal deployment, so VpnDeployment compares by value.
        Assert.Equal(deployment, deployment.ToJson().ToObject<VpnDeployment>());
        Assert.Equal("allow", Serializer.ToArray<EntitlementAction>(token.SiteEntitlements.Entitlements[0].Actions.ToJson())![0].Action);
    }

    [Theory]
    [InlineData("sdp://ctrl.example.com/", "tooshort")]
    [InlineData("sdp:///", Fingerprint)]
    [InlineData("https://ctrl.example.com/", Fingerprint)]
    public void BadProfileLinksAreRejected(string prefix, string fingerprint)
    {
        var link = Link("x", new { caFingerprint = fingerprint, identityProviderName = "local" });
        // Keeps the encoded config but swaps the part before it: a short fingerprint, an empty
        // host and an https scheme must each be rejected.
        link = prefix + link[(link.LastIndexOf('/') + 1)..];
        Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(link, null, out _));
    }

    [Fact]
    public void UnpaddedHeaderAndSpacedDistinguishedNameGiveTheUsername()
    {
        // Spaces after the commas of the distinguished name still give alice.
        var token = TokenParser.ParseClaimsToken(Jwt("{\"alg\":\"none\"}", "{\"jti\":\"c-2\",\"dn\":\"CN=local, CN=alice, OU=users\",\"exp\":\"2030-01-01T00:00:00Z\"}", false));
        Assert.Equal("alice", token.Info.Username);
    }

    [Theory]
    [InlineData(DateTimeKind.Utc, "\"2030-01-02T03:04:05.678Z\"")]
    [InlineData(DateTimeKind.Unspecified, "\"2030-01-02T03:04:05.678\"")]
    [InlineData(DateTimeKind.Local, null)]
    public void DatesRoundTripWithMilliseconds(DateTimeKind kind, string? json)
    {
        var options = new System.Text.Json.JsonSerializerOptions { Converters = { new NoFractionDateTimeConverter() } };
        var date = new DateTime(2030, 1, 2, 3, 4, 5, 678, kind);
        // Adding 1234 ticks (0.1234 ms) shows that digits below the millisecond are dropped: the
        // output still ends in .678.
        var written = System.Text.Json.JsonSerializer.Serialize(date.AddTicks(1234), options);
        // Local dates have no fixed expected text, since their offset depends on the machine's
        // zone; only the round trip is checked.
        Assert.Equal(json ?? written, written);
        // The value read back equals the date without the extra ticks.
        Assert.Equal(date, System.Text.Json.JsonSerializer.Deserialize<DateTime>(written, options));
    }

    [Fact]
    public void MalformedTokensAreRejected()
    {
        // A token with only two segments and one with invalid base64 both throw FormatException.
        Assert.Throws<FormatException>(() => TokenParser.ParseClaimsToken("only.two"));
        Assert.Throws<FormatException>(() => TokenParser.ParseClaimsToken("!!.@@.##"));
    }

    [Fact]
    public void ClientAppSourceChangeHandlerConsumesTheNewApps()
    {
        var source = new ClientAppSource("site-a");
        List<ClientApp> consumed = null;
        source.OnSourceChanged += _ =>
        {
            // Apps are consumed only while SourceChanged reports a change.
            if (source.SourceChanged) consumed = source.ConsumeClientApps();
        };
        var apps = new List<ClientApp>();

        // The assertion right after relies on this setter raising OnSourceChanged synchronously.
        source.ClientApps = apps;

        Assert.Same(apps, consumed);
    }
}
