/*
 * Turns controller responses and JWT-shaped token strings into client model objects, and encodes
 * device claims for sending. Each token is split on '.' into exactly three parts. The first part
 * is base64-decoded to read the compression flag, and the middle part is base64-decoded and
 * inflated where needed before JSON deserialization. ParseAuthorizationData drives the main path.
 * It decodes each site's entitlement token into an EntitlementToken, parses the optional claims
 * token and maps the client-settings strings onto enums.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens.Contracts;
using Shared.Utility;
using Shared.Utility.Json;
using AttentionLevelSetting = Shared.Client.App.AttentionLevelSetting;
using Toggle = Shared.Client.App.Toggle;

namespace Shared.Client.Tokens
{
    public static class TokenParser
    {
        private static ClaimsTokenInfo ParseConvertedClaimsToken(ClaimsTokenContract claimsToken)
        {
            var dn = claimsToken.DistinguishedName;

            var names = DistinguishedNameParsing.GetCns(dn);
            //get second CN (first CN is authentication type)
            var userName = (names.Count >= 2) ? names[1] : "";

            

            // DateTime.Parse follows the current culture and throws on a missing or unparsable
            // expiry.
            return new ClaimsTokenInfo(claimsToken.TokenId, dn, userName, DateTime.Parse(claimsToken.Expires));
        }

        /// <summary>
        /// Copies the concurrent claims into a plain dictionary, serializes {"plain": {...}} to
        /// UTF-8 JSON and returns standard base64. For example, an empty claim set gives
        /// {"plain":{}} and then "eyJwbGFpbiI6e319".
        /// </summary>
        public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
        {
            var deviceClaimsTokenContract = new DeviceClaimsTokenContract
            {
                Plain = deviceClaimsToken.Plain.ToDictionary(),
            };
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(deviceClaimsTokenContract);
            
            // base64 encode the json dictionary and return string.
            return Convert.ToBase64String(jsonBytes);
        }
    
        private static JwtHeaderContract ParseJwtHeader(string jwt)
        {
            const int TokenParts = 3;
            
            var tokenParts = jwt.Split('.');
            
            if (tokenParts.Length != TokenParts)
            {
                throw new FormatException("Token format was not in three parts '" + jwt + "'");
            }

            var header = tokenParts[0];
            // Pads the header to a multiple of four characters. For example, a length of 10 gets
            // (4 - 2) % 4 = 2 '=' characters and becomes 12, while a length of 12 gets none.
            var header64 = Convert.FromBase64String(header.PadRight(header.Length + (4 - header.Length % 4) % 4, '='));
            // The string-enum options let the header's compression value be matched by its name,
            // such as DEF.
            return JsonSerializer.Deserialize<JwtHeaderContract>(header64, _stringEnumOptions);
        }

        private static byte[] ParseJwtToBytes(string jwt)
        {
            
            const int TokenParts = 3;
            
            var tokenParts = jwt.Split('.');
            
            if (tokenParts.Length != TokenParts)
            {
                throw new FormatException("Token format was not in three parts '" + jwt + "'");
            }

            var data = tokenParts[1].Trim();
            // Valid unpadded base64 has a length of 2 or 3 modulo 4. An odd length (3 mod 4) gets
            // one '=', an even length that is not a multiple of 4 gets two, and both end on a
            // multiple of 4: 23 becomes 24, and 22 becomes 24.
            if (data.Length % 2 > 0)
                data += new String('=', 1);
            else if (data.Length % 4 > 0)
                data += new String('=', 2);

            return Convert.FromBase64String(data);
        }

        /// <summary>
        /// Only the exact string "DTLS" selects DTLS; null, lowercase or any other value falls back
        /// to TLS.
        /// </summary>
        private static ConnectionHandshake CreateConnectionHandshake(string value)
        {
            switch (value)
            {
                case "DTLS":
                    return ConnectionHandshake.Dtls;
                default:
                    return ConnectionHandshake.Tls;
            }
        }

        private static T DecompressToken<T>(byte[] input)
        {
            using (MemoryStream inputStream = new MemoryStream(input))
            {
                //Strip first two bytes. This is part of the zlib wrapper
                inputStream.ReadByte();
                inputStream.ReadByte();

                // DeflateStream reads raw deflate data, which is why the two zlib header bytes
                // must be consumed first; deserialization then uses default options, so enums are
                // read as numbers.
                using (var decompressor = new System.IO.Compression.DeflateStream(inputStream, System.IO.Compression.CompressionMode.Decompress))
                {
                    return JsonSerializer.Deserialize<T>(decompressor);
                }
            }
        }

        public static ClaimsToken ParseClaimsToken(string encryptedClaimsToken)
        {
            var header = ParseJwtHeader(encryptedClaimsToken);
            var jwtByte = ParseJwtToBytes(encryptedClaimsToken);
            // The header decides whether the payload is inflated or read directly as JSON.
            var contract = (header.Zip == Zip.DEF) ? DecompressToken<ClaimsTokenContract>(jwtByte) : JsonSerializer.Deserialize<ClaimsTokenContract>(jwtByte);
            // Keeps the original token string next to the parsed values.
            return new ClaimsToken(encryptedClaimsToken, ParseConvertedClaimsToken(contract));
        }

        public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract authorizationResponse)
        {
            var entitlementTokens = new List<EntitlementToken>();

            // A null site list is treated as empty, so a response with no sites yields empty token
            // and entitlement lists.
            foreach (var site in authorizationResponse.Sites ?? new List<SiteInfoContract>())
            {
                var entitlementToken = ParseEntitlementToken(site);
                if (entitlementToken != null) entitlementTokens.Add(entitlementToken);
            }

            // Unlike Sites, a null RingfenceRules is not replaced, and the List constructor throws
            // on it.
            var ringfenceRules = new List<RingfenceRuleContract>(authorizationResponse.RingfenceRules);

            // The claims token is optional; without one, AuthorizationData receives null.
            var claimsToken = authorizationResponse.ClaimsToken != null ? ParseClaimsToken(authorizationResponse.ClaimsToken) : null;
            var clientSettings = ParseClientSettings(authorizationResponse.ClientSettings);

            // The site entitlements list is projected from the same token list, so index i of both
            // lists refers to the same site. A missing proxy config gives a null URL and a Persist
            // of false, and missing DNS settings become an empty list.
            return new AuthorizationData(
                entitlementTokens,
                entitlementTokens.Select(token => token.SiteEntitlements).ToList(),
                ringfenceRules,
                authorizationResponse.TamperProofing,
                authorizationResponse.ClientUpdateUrl,
                authorizationResponse.ForceClientUpdate,
                authorizationResponse.ProxyAutoConfig?.Url,
                authorizationResponse.ProxyAutoConfig?.Persist ?? false,
                authorizationResponse.TrustedNetworkCheck?.DnsSuffix, authorizationResponse.MessageOfTheDay,
                claimsToken, clientSettings, authorizationResponse.HelpUrl, authorizationResponse.ProfileSettings, authorizationResponse.DnsSettings ?? new List<DnsSettingsContract>());
        }
        public static CrowdStrikeContract ParseCrowdStrikeToken(string data)
        {
            // Reads only the payload part as UTF-8 JSON; the header is not inspected and nothing
            // is inflated.
            var claims = Encoding.UTF8.GetString(ParseJwtToBytes(data));
            return Serializer.ToObject<CrowdStrikeContract>(claims);
        }
        
        /// <summary>
        /// Shared across calls and only read; the static initializer runs before ParseJwtHeader
        /// first uses it.
        /// </summary>
        private static readonly JsonSerializerOptions _stringEnumOptions = new()
        {
            Converters = { new JsonStringEnumConverter() },
        };

        private static EntitlementToken ParseEntitlementToken(SiteInfoContract siteInfoContract)
        {
            // Entitlement tokens are always inflated without checking their header, and
            // AllocatedIp must be present for the next line.
            var tokenContract = DecompressToken<EntitlementTokenContract>(ParseJwtToBytes(siteInfoContract.EntitlementToken));
            var tokenInfo = new EntitlementTokenInfo(tokenContract.TokenId, tokenContract.AllocatedIp.V4, tokenContract.AllocatedIp.V6, DateTime.Parse(tokenContract.Expires));

            var siteEntitlements = ParseSiteEntitlements(siteInfoContract.SiteName, siteInfoContract.ShortName, tokenContract);

            // Every gateway receives the site-level protocol, and Routing and Gateways must both
            // be non-null.
            var siteInfo = new SiteInfo
            (
                siteInfoContract.SiteName,
                siteInfoContract.ShortName,
                siteInfoContract.Description,
                siteInfoContract.SiteId,
                siteInfoContract.TokenVersion,
                siteInfoContract.ApiVersion,
                siteInfoContract.Routing.Routes,
                siteInfoContract.Routing.ExcludedRoutes,
                siteInfoContract.Gateways.Select(gateway => new GatewayInfo
                {
                    Name = gateway.Name,

                    VpnProtocol = CreateConnectionHandshake(siteInfoContract.VpnProtocol),
                    Host = gateway.Host,
                    Weight = gateway.Weight
                }).ToList(),
                siteInfoContract.SpaKeyName,
                siteInfoContract.SpaKey,
                siteInfoContract.Routing.EntitlementBasedRouting
            );
            
            return new EntitlementToken(siteInfoContract.EntitlementToken, tokenInfo, siteInfo, siteEntitlements);
        }

        /// <summary>
        /// A non-empty AppShortcuts list is returned as is, the same list object. Otherwise a
        /// single AppShortcut is wrapped in a one-item list, and with neither the result is an
        /// empty list.
        /// </summary>
        private static List<AppShortcutContract> ParseAppShortCuts(EntitlementContract contract)
        {
            var appShortcuts = new List<AppShortcutContract>();
            if (contract.AppShortcuts is { Count: > 0 })
            {
                return contract.AppShortcuts;
            }

            if (contract.AppShortcut != null)
            {
                appShortcuts.Add(contract.AppShortcut);
            }

            return appShortcuts;
        }

        private static SiteEntitlements ParseSiteEntitlements(string siteName, string shortName, EntitlementTokenContract tokenContract)
        {
            // Entitlements and each entitlement's Actions must be non-null, while Conditions
            // passes through as received and may be null; PolicyNames is defaulted to an empty
            // list.
            return new SiteEntitlements
            {
                Name = siteName,
                ShortName = shortName,
                Entitlements = tokenContract.Entitlements.Select(contract => new Entitlement
                {
                    Name = contract.Name,
                    Conditions = contract.Conditions,
                    Actions = contract.Actions.Select(actionContract => new EntitlementAction
                    {
                        Action = actionContract.Action,
                        Ports = actionContract.Ports,
                        Types = actionContract.Types,
                        Hosts = actionContract.Hosts,
                        Subtype = actionContract.Subtype
                    }).ToList(),
                    AppShortcuts = ParseAppShortCuts(contract),
                    PolicyNames = contract.PolicyNames ?? new List<string>(),
                    PrimarySite = contract.PrimarySite
                }).ToList()
            };
        }
        
        private static ControllerDefinedClientSettings ParseClientSettings(ClientSettingsContract contract)
        {
            // A missing settings block yields null rather than a settings object with defaults.
            if (contract == null)
                return null;
            
            // Each TryParse is case-sensitive and also accepts numeric text. On a null or unknown
            // string it leaves the enum at its zero value, so a bad value silently becomes that
            // default.
            _ = Enum.TryParse(contract.AttentionLevel, out AttentionLevelSetting attentionLevel);
            _ = Enum.TryParse(contract.AutoStart, out Toggle autoStart);
            _ = Enum.TryParse(contract.SamlAutoSignIn, out Toggle samlAutoSignIn);
            _ = Enum.TryParse(contract.EntitlementsList, out ShowOrHide entitlementsList);
            _ = Enum.TryParse(contract.AddRemoveProfiles, out ShowOrHide addRemoveProfiles);
            _ = Enum.TryParse(contract.KeepMeSignedIn, out Toggle keepMeSignedIn);
            _ = Enum.TryParse(contract.Quit, out ShowOrHide quit);
            _ = Enum.TryParse(contract.SignOut, out ShowOrHide signOut);
            _ = Enum.TryParse(contract.Suspend, out ShowOrHide suspend);
            _ = Enum.TryParse(contract.NewUserOnboarding, out ShowOrHide newUserOnboarding);

            // Some names differ between contract and settings: EntitlementsList maps to
            // ListEntitlements, AddRemoveProfiles to ShowAddAndRemoveProfiles, and Suspend to
            // SuspendAndResume.
            return new ControllerDefinedClientSettings
            {
                AttentionLevel = attentionLevel,
                AutoStart = autoStart,
                SamlAutoSignIn = samlAutoSignIn,
                KeepMeSignedIn = keepMeSignedIn,
                ListEntitlements = entitlementsList,
                ShowAddAndRemoveProfiles = addRemoveProfiles,
                Quit = quit,
                SignOut = signOut,
                SuspendAndResume = suspend,
                NewUserOnboarding = newUserOnboarding,
            };
        }
    }
}
