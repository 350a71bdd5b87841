// Stand-in for the SDP controller: issues and checks the claims, entitlement and on-boarding tokens.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Stubs.Controller;

public class TokenIssuer
{
    private readonly ControllerData _data;
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, (UserData User, DateTime Expires)> _claimsTokens = new();
    private readonly ConcurrentDictionary<string, UserData> _onBoardingCookies = new();
    private readonly ConcurrentDictionary<string, UserData> _signInTokens = new();

    public TokenIssuer(ControllerData data)
    {
        _data = data;
    }

    /// <summary>Plain-HTTP base of the downloads (PAC scripts, client installer), known once the controller listens.</summary>
    public string DownloadsUrl { get; set; }

    /// <summary>File name of the client installer the controller writes in its data folder and serves.</summary>
    public const string Installer = "sdp-client-installer.sh";

    private DateTime Expiry => DateTime.UtcNow.AddMinutes(_data.TokenLifetimeMinutes);

    public static string DistinguishedName(UserData user) => $"CN={user.Provider},CN={user.Username},OU=stand-in";

    public string ClaimsToken(UserData user, string claimSuffix = null)
    {
        var expires = Expiry;
        var token = Jwt(new { alg = "HS256" }, JsonSerializer.SerializeToUtf8Bytes(new
        {
            jti = Guid.NewGuid().ToString(), dn = DistinguishedName(user), exp = expires.ToString("o"), claimSuffix,
            providerId = _data.IdentityProviders.First(provider => provider.Name == user.Provider).Id
        }));
        _claimsTokens[token] = (user, expires);
        return token;
    }

    public AuthenticationResponseContract Authenticated(UserData user, bool onBoarded)
    {
        string cookie = null;
        if (onBoarded)
        {
            cookie = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            _onBoardingCookies[cookie] = user;
        }

        return new AuthenticationResponseContract
        {
            ClaimsToken = ClaimsToken(user),
            OnBoardingCookie = cookie,
            PasswordWarning = user.PasswordWarning,
            OnDemandClaims = _data.OnDemandClaims,
            InactivityTimeoutMinutes = user.InactivityTimeoutMinutes,
            NetworkInactivityTimeoutEnabled = user.NetworkInactivityTimeoutEnabled,
            DeviceScripts = _data.DeviceScripts.Select(script => new DeviceScriptChecksumContract
            {
                Name = script.Name, Filename = script.Filename, ChecksumSha256 = Convert.ToHexStringLower(SHA256.HashData(script.Bytes()))
            }).ToList()
        };
    }

    public string SignInToken(UserData user)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        _signInTokens[token] = user;
        return token;
    }

    public UserData SignedIn(string token) => token != null && _signInTokens.TryGetValue(token, out var user) ? user : null;

    public bool HasOnBoardingCookie(UserData user, string cookie)
    {
        return cookie != null && _onBoardingCookies.TryGetValue(cookie, out var owner) && owner == user;
    }

    public UserData UserOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && _claimsTokens.TryGetValue(header["Bearer ".Length..], out var entry) &&
               entry.Expires > DateTime.UtcNow
            ? entry.User
            : null;
    }

    public AuthorizationResponseContract Authorization(UserData user)
    {
        var pacSite = _data.Sites.FirstOrDefault(site => user.Sites.Contains(site.ShortName) && site.ProxyAutoConfig != null);
        return new AuthorizationResponseContract
        {
            MessageOfTheDay = user.MessageOfTheDay,
            ProfileSettings = user.ProfileSettings,
            ProxyAutoConfig = pacSite == null ? null : new ProxyAutoConfigContract { Url = $"{DownloadsUrl}/{pacSite.ShortName}/proxy.pac" },
            TrustedNetworkCheck = user.TrustedNetworkDnsSuffix == null ? null : new TrustedNetworkCheckContract { DnsSuffix = user.TrustedNetworkDnsSuffix },
            ClientUpdateUrl = _data.Sites.Any(site => user.Sites.Contains(site.ShortName) && site.ClientUpdate) ? $"{DownloadsUrl}/{Installer}" : null,
            Sites = _data.Sites.Where(site => user.Sites.Contains(site.ShortName)).Select(site => new SiteInfoContract
            {
                SiteName = site.Name,
                ShortName = site.ShortName,
                Description = $"{site.Name} (stand-in)",
                SiteId = site.Id.ToString(),
                TokenVersion = 1,
                ApiVersion = 1,
                Routing = new RoutingContract { Routes = site.Routes, ExcludedRoutes = new List<string>() },
                Gateways = site.Gateways.Select(gateway => new GatewayContract { Name = gateway.Name, Host = gateway.Host, Weight = 1 }).ToList(),
                VpnProtocol = "TLS",
                EntitlementToken = EntitlementToken(site)
            }).ToList(),
            RingfenceRules = new List<RingfenceRuleContract>(),
            DnsSettings = new List<DnsSettingsContract>()
        };
    }

    private string EntitlementToken(SiteData site)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            jti = Guid.NewGuid().ToString(),
            exp = Expiry.ToString("o"),
            siteId = site.Id.ToString(),
            siteName = site.Name,
            allocatedIp = new { v4 = site.Ipv4 },
            entitlements = new[]
            {
                new
                {
                    name = $"{site.ShortName}-access", conditions = new[] { "always" }, policyNames = new[] { "stand-in policy" },
                    actions = new[] { new { action = "allow", subtype = "tcp_up", hosts = site.Routes, ports = new[] { "1-65535" } } }
                }
            }
        });
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) zlib.Write(payload);
        return Jwt(new { alg = "HS256", zip = "DEF" }, compressed.ToArray());
    }

    private string Jwt(object header, byte[] payload)
    {
        var unsigned = $"{Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(header))}.{Convert.ToBase64String(payload)}";
        return $"{unsigned}.{Convert.ToBase64String(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(unsigned)))}";
    }
}
