/*
 * Wraps the controller's REST interface. Each public method maps one request and response onto a
 * fixed relative path: it builds the request contract, adds a bearer header when a claims token is
 * given, and converts the response contract into client types. One IRestFetcher, built for a
 * controller URL and CA certificate, is kept between calls. Initialize or ReinitializeFetcher must
 * succeed before the request methods run, and CleanUp or Dispose releases the fetcher. Only the
 * GetCaCertificate overload that takes a URL builds its own short-lived fetcher without a CA
 * certificate, so the CA can be fetched before one is known.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerCoreApi : IControllerFetcher
    {
        /// <summary>
        /// Version given to the fetcher by Initialize and by the one-off CA fetcher;
        /// ReinitializeFetcher lets the caller pass another one.
        /// </summary>
        public const int ApiVersion = 1;

        /// <summary>
        /// Relative request paths handed to a fetcher that was built with the controller URL. The
        /// two identity-provider paths end in '/' and get a name or an id appended.
        /// </summary>
        private const string CaCertificatePath = "/certificates/ca";
        private const string NextCaCertificatePath = "/certificates/next-ca";
        private const string VpnCertificatePath = "/certificates/vpn";
        private const string IdentityProviderByNamePath = "/identity-providers/names/";
        private const string IdentityProviderByIdPath = "/identity-providers/";
        private const string AuthenticationPath = "/authentication";
        private const string RefreshPath = "/authentication/refresh";
        private const string OnBoardingOtpSeedPath = "/authentication/otp/seed";
        private const string OnBoardingOtpPath = "/authentication/otp";
        private const string AuthorizationPath = "/authorization";
        private const string OtpSeedPath = "/claims/otp/seed";
        private const string OtpClaimsTokenPath = "/claims/otp";
        private const string EnterPasswordClaimsTokenPath = "/claims/password";
        private const string DeviceScriptsPath = "/device-scripts";
        private const string LogsPath = "/logs";

        /// <summary>
        /// May be null, in which case each fetcher receives a null source-IP override.
        /// </summary>
        private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
        /// <summary>
        /// Passed unchanged to every fetcher created here, including the one-off CA fetcher.
        /// </summary>
        private readonly int _connectionTimeout;
        /// <summary>
        /// Null until ReinitializeFetcher succeeds and again after CleanUp; IsInitialized reports
        /// exactly this. The request methods dereference it directly, so they must not run before
        /// initialization.
        /// </summary>
        private IRestFetcher _fetcher;

        public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            _overrideSrcIpProvider = overrideSrcIpProvider;
            _connectionTimeout = connectionTimeout;
        }

        /// <summary>
        /// Updated only after the new fetcher has connected. If ReinitializeFetcher throws, this
        /// still holds the previous URL while the fetcher is already null.
        /// </summary>
        public ControllerUrl ControllerUrl { get; private set; }

        public bool IsInitialized => _fetcher != null;

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, ApiVersion, caCertificate);
        }

        /// <summary>
        /// Disposes the current fetcher first, then builds and connects a new one; only on success
        /// are ControllerUrl and _fetcher replaced. A failed connect leaves the instance
        /// uninitialized rather than holding a half-connected fetcher.
        /// </summary>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
        {
            CleanUp();
            var fetcher = CreateFetcher(controllerUrl, caCertificate, apiVersion);
            try
            {
                fetcher.Connect();
            }
            catch
            {
                // The failed fetcher is not yet stored in _fetcher, where CleanUp could reach it,
                // so it is disposed here before the exception is rethrown.
                fetcher.Dispose();
                throw;
            }
            ControllerUrl = controllerUrl;
            _fetcher = fetcher;
        }

        public void Connect()
        {
            // Uses the held fetcher, so Initialize must have succeeded first.
            _fetcher.Connect();
        }

        public void CleanUp()
        {
            // Can be called repeatedly: once _fetcher is null, the null-conditional dispose does
            // nothing.
            _fetcher?.Dispose();
            _fetcher = null;
        }

        public void ResetConnection()
        {
            // Does nothing when no fetcher is held.
            _fetcher?.ResetConnection();
        }

        public void Dispose()
        {
            CleanUp();
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            // Uses a temporary fetcher with no CA certificate and the default API version,
            // disposed by the using declaration when the method returns. The held fetcher is
            // neither used nor changed.
            using var fetcher = CreateFetcher(controllerUrl, null, ApiVersion);
            return fetcher.Fetch<CertificateContract, object>(CaCertificatePath, null, null).Certificate;
        }

        public string GetCaCertificate()
        {
            // Same request through the held fetcher, so it runs with the CA certificate that
            // fetcher was initialized with.
            return _fetcher.Fetch<CertificateContract, object>(CaCertificatePath, null, null).Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            // Authorized by the claims token; a null token sends the request without a header.
            return _fetcher.Fetch<CertificateContract, object>(NextCaCertificatePath, null, Authorization(claimsToken)).Certificate;
        }

        public ProviderNameObject GetProviderByName(string name)
        {
            try
            {
                // The name is escaped so spaces or '/' stay inside one path segment; for example,
                // 'my idp' becomes '/identity-providers/names/my%20idp'. A 404 from the controller
                // turns into a null result.
                return _fetcher.Fetch<ProviderNameObject, object>(IdentityProviderByNamePath + Uri.EscapeDataString(name), null, null);
            }
            catch (Shared.Http.Exceptions.HttpNotFoundException)
            {
                return null;
            }
        }

        public ProviderNameObject GetProviderById(Guid id)
        {
            // The Guid is appended in its default hyphenated form. Unlike the lookup by name, a
            // not-found error propagates to the caller.
            return _fetcher.Fetch<ProviderNameObject, object>(IdentityProviderByIdPath + id, null, null);
        }

        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken,
            string onBoardingCookie)
        {
            // Builds the provider-specific credentials first and then adds the on-boarding cookie.
            // The response goes through ToAuthenticationData, which parses the claims token
            // without the empty check that ParseClaimsToken makes.
            var request = CreateAuthenticationRequest(provider, deviceInfo);
            request.OnBoardingCookie = onBoardingCookie;
            return ToAuthenticationData(_fetcher.Fetch<AuthenticationResponseContract, AuthenticationRequestContract>(
                AuthenticationPath, request, Authorization(claimsToken)));
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            // Sends an empty object as the body, authorized by the current claims token. A null or
            // empty token in the response yields null.
            return ParseClaimsToken(_fetcher.Fetch<AuthenticationResponseContract, object>(RefreshPath, new object(),
                Authorization(claimsToken)));
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
        {
            // The device claims token is serialized through TokenParser only when one is given;
            // otherwise the request carries null.
            var request = new AuthorizationRequestContract
            {
                DeviceClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
            };
            var response = _fetcher.Fetch<AuthorizationResponseContract, AuthorizationRequestContract>(AuthorizationPath,
                request, Authorization(claimsToken));
            return TokenParser.ParseAuthorizationData(response);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            // Sent without an authorization header; the request carries the provider credentials
            // built by CreateAuthenticationRequest instead. The response's type string picks the
            // seed kind in ToOtpSeed.
            return ToOtpSeed(_fetcher.Fetch<OtpSeedContract, AuthenticationRequestContract>(OnBoardingOtpSeedPath,
                CreateAuthenticationRequest(provider, deviceInfo), null));
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            var request = new ClaimsRequestContract { ProviderId = providerId, Password = password };
            return ToOtpSeed(_fetcher.Fetch<OtpSeedContract, ClaimsRequestContract>(OtpSeedPath, request,
                Authorization(claimsToken)));
        }

        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo,
            string otp, string onBoardingRadiusState, int extraTimeout = 0)
        {
            // extraTimeout, 0 by default, is passed straight to Fetch together with the OTP and
            // state.
            var request = CreateAuthenticationRequest(provider, deviceInfo);
            request.Otp = otp;
            request.State = onBoardingRadiusState;
            return ToAuthenticationData(_fetcher.Fetch<AuthenticationResponseContract, AuthenticationRequestContract>(
                OnBoardingOtpPath, request, Authorization(claimsToken), extraTimeout));
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            // Provider id and claim suffix come from the remedy properties of the info, and
            // info.Timeout is passed to Fetch as its timeout argument.
            var request = new ClaimsRequestContract
            {
                ProviderId = info.RemedyProperties.ProviderId,
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                Otp = info.Otp,
                State = info.State
            };
            return ParseClaimsToken(_fetcher.Fetch<AuthenticationResponseContract, ClaimsRequestContract>(OtpClaimsTokenPath,
                request, Authorization(claimsToken), info.Timeout));
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            // Copies every credential kind the info may hold; unset ones stay null, so one
            // contract serves password, SAML, OIDC and signed-data remedies.
            var request = new ClaimsRequestContract
            {
                ProviderId = info.RemedyProperties.ProviderId,
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                Password = info.Password,
                SamlToken = info.SamlToken,
                OidcIdToken = info.IdToken,
                OidcAccessToken = info.AccessToken,
                SignedData = info.SignedData
            };
            return ParseClaimsToken(_fetcher.Fetch<AuthenticationResponseContract, ClaimsRequestContract>(
                EnterPasswordClaimsTokenPath, request, Authorization(claimsToken)));
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            // CertificateContract carries both directions: the public key in the request and the
            // signed certificate in the response.
            return _fetcher.Fetch<CertificateContract, CertificateContract>(VpnCertificatePath,
                new CertificateContract { PublicKey = publicKey }, Authorization(claimsToken)).Certificate;
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            // The requested names go in the DeviceScripts list of an AuthorizationRequestContract.
            // ToList reads the sequence once, and a null sequence throws ArgumentNullException.
            return _fetcher.Fetch<List<DeviceScriptFileContract>, AuthorizationRequestContract>(DeviceScriptsPath,
                new AuthorizationRequestContract { DeviceScripts = scriptsToDownload.ToList() }, Authorization(claimsToken));
        }

        public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname)
        {
            // Both query values are escaped so that '&' or '=' inside them cannot split the query;
            // for example, hostname 'pc 1' becomes 'pc%201'.
            _fetcher.Upload($"{LogsPath}?id={Uri.EscapeDataString(id)}&hostname={Uri.EscapeDataString(hostname)}", filePath,
                Authorization(claimsToken));
        }

        private IRestFetcher CreateFetcher(ControllerUrl controllerUrl, string caCertificate, int apiVersion)
        {
            // Every fetcher gets the same connection timeout and, when a provider exists, the
            // value of its OverrideSrcIp at creation time.
            return new RestFetcher(controllerUrl.Url, caCertificate, controllerUrl.Spa, apiVersion,
                _overrideSrcIpProvider?.OverrideSrcIp, _connectionTimeout);
        }

        private static AuthorizationHeader Authorization(ClaimsToken claimsToken)
        {
            // A null claims token gives a null header, which the callers pass for requests without
            // authorization.
            return claimsToken == null ? null : new AuthorizationHeader(claimsToken.Token);
        }

        private static AuthenticationRequestContract CreateAuthenticationRequest(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            // The device fields use ?., so a null deviceInfo leaves DeviceId, Hostname and
            // Platform null instead of throwing; provider itself must not be null.
            var request = new AuthenticationRequestContract
            {
                ProviderName = provider.Name,
                DeviceId = deviceInfo?.DeviceId,
                Hostname = deviceInfo?.MachineName,
                Platform = deviceInfo?.Platform
            };
            // Adds the credentials that fit the provider's runtime type. A provider matching no
            // case sends only its name and the device fields.
            switch (provider)
            {
                case CredentialProvider credentialProvider:
                    request.Username = credentialProvider.Credentials?.Username;
                    request.Password = credentialProvider.Credentials?.Password;
                    break;
                case IdentityProviders.CertificateProvider certificateProvider:
                    request.SignedData = certificateProvider.SignedData;
                    break;
                case SamlProvider samlProvider:
                    request.SamlToken = samlProvider.SamlToken;
                    break;
                case OidcProvider oidcProvider:
                    request.OidcIdToken = oidcProvider.IdToken;
                    request.OidcAccessToken = oidcProvider.AccessToken;
                    break;
            }

            return request;
        }

        private static ClaimsToken ParseClaimsToken(AuthenticationResponseContract response)
        {
            // Treats a null or empty token as no token and returns null without parsing.
            return string.IsNullOrEmpty(response.ClaimsToken) ? null : TokenParser.ParseClaimsToken(response.ClaimsToken);
        }

        private static AuthenticationData ToAuthenticationData(AuthenticationResponseContract response)
        {
            // Missing lists become empty lists, so callers can enumerate them without null checks;
            // the claims token itself is parsed unconditionally.
            return new AuthenticationData
            {
                ClaimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken),
                OnBoardingCookie = response.OnBoardingCookie,
                PasswordWarning = response.PasswordWarning,
                OnDemandClaims = response.OnDemandClaims ?? new List<OnDemandClaimContract>(),
                DeviceScriptChecksums = response.DeviceScripts ?? new List<DeviceScriptChecksumContract>(),
                InactivityTimeoutMinutes = response.InactivityTimeoutMinutes,
                NetworkInactivityTimeoutEnabled = response.NetworkInactivityTimeoutEnabled
            };
        }

        private static IOtpSeed ToOtpSeed(OtpSeedContract seed)
        {
            // Chooses the seed kind from the type string. Any other value, including null, yields
            // NoSeed carrying only the input type.
            return seed.Type switch
            {
                "secret" => new SecretOtp(seed.Secret, seed.Barcode, seed.OtpAuthUrl, seed.InputType),
                "push" => new PushOtp(seed.SendPassword, seed.Timeout),
                "radius" => new RadiusChallenge(seed.Message, seed.State, seed.Timeout, seed.InputType),
                "fido2" => new FIDO2Otp(seed.Challenge, seed.Registration),
                _ => new NoSeed(seed.InputType)
            };
        }
    }
}
