/*
 * Drives OIDC sign-in for one OidcProvider. RenewToken first tries the stored refresh token;
 * otherwise it registers with the shared ExternalAuthenticationHandler, sends the controller's
 * authorize link to the UI and returns false. When the browser reaches the loopback callback,
 * OnAuthCodeReceived exchanges the code at the controller's token endpoint, puts the tokens on the
 * provider, stores any new refresh token and then calls the onTokenReceived action. CleanUp drops
 * that action and releases the listener. The redirect URI is kept between StartSignIn and the
 * exchange because the token request repeats it.
 */
using System;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class OidcHandler : ProviderHandler
    {
        private const string AuthorizePath = "/oidc/authorize";
        private const string TokenPath = "/oidc/token";
        private const int ConnectionTimeout = 10;

        private readonly OidcProvider _provider;
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly Func<ControllerUrl> _controllerUrl;
        private readonly ISecureStorage _secureStorage;
        private readonly AuthCodeReceived _authCodeReceived;
        private Action _onTokenReceived;
        private string _redirectUri;

        public OidcHandler(OidcProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler,
            Func<ControllerUrl> controllerUrl, ISecureStorage secureStorage, bool isRemedy) : base(provider, isRemedy)
        {
            _provider = provider;
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _controllerUrl = controllerUrl;
            _secureStorage = secureStorage;
            // Created once so the same delegate instance goes to Listen and Release, which
            // compares against the registered one.
            _authCodeReceived = OnAuthCodeReceived;
        }

        public override bool RenewToken(Action onTokenReceived, Guid? liveAppInstance = null, bool switchUser = false,
            bool autoLogin = false)
        {
            // Refresh is skipped when switching user or in remedy mode so the user must sign in
            // interactively; a successful refresh returns true without calling onTokenReceived.
            if (!switchUser && !IsRemedy && !string.IsNullOrEmpty(_provider.RefreshToken) && RefreshTokens(autoLogin))
            {
                return true;
            }

            Log.Info($"Starting OIDC sign-in with '{_provider.Name}' (automatic: {autoLogin}).");
            _onTokenReceived = onTokenReceived;
            StartSignIn(switchUser, liveAppInstance);
            // False tells the caller the result arrives later through onTokenReceived.
            return false;
        }

        public void Retry(bool switchUser, Guid? liveAppInstance)
        {
            // Retry only works after RenewToken stored an action and before CleanUp clears it; it
            // starts a new attempt with a new state.
            if (_onTokenReceived == null)
            {
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }

            Log.Info($"Retrying OIDC sign-in with '{_provider.Name}'.");
            StartSignIn(switchUser, liveAppInstance);
        }

        public override void CleanUp()
        {
            _onTokenReceived = null;
            _externalAuthenticationHandler.Release(_authCodeReceived);
        }

        private void StartSignIn(bool switchUser, Guid? liveAppInstance)
        {
            var controllerUrl = GetControllerUrl();
            // A new 32-character hex state per attempt makes callbacks from earlier attempts fail
            // the state check.
            var state = Guid.NewGuid().ToString("N");
            var port = _externalAuthenticationHandler.Listen(_authCodeReceived, state);
            _redirectUri = $"http://127.0.0.1:{port}{ExternalAuthenticationHandler.OidcCallbackPath}";
            // Only the controller's scheme, host and port are kept, so any path in the controller
            // URL is dropped before AuthorizePath is added.
            var link = controllerUrl.Url.GetLeftPart(UriPartial.Authority) + AuthorizePath
                       + $"?redirect_uri={Uri.EscapeDataString(_redirectUri)}&state={state}"
                       + $"&provider={Uri.EscapeDataString(_provider.Name)}";
            if (switchUser || IsRemedy)
            {
                // prompt=login asks the identity provider to authenticate again instead of reusing
                // an existing session.
                link += "&prompt=login";
            }

            _externalAuthenticationHandler.SendLink(link, liveAppInstance);
        }

        /// <summary>
        /// A refusal over HTTP deletes the refresh token in memory and storage so later attempts go
        /// straight to interactive sign-in; an IO failure is raised as a connection error only for
        /// automatic login and otherwise falls back to interactive sign-in; invalid data returns
        /// false but keeps the token.
        /// </summary>
        private bool RefreshTokens(bool autoLogin)
        {
            try
            {
                ApplyTokens(FetchTokens(new OidcTokenRequestContract
                {
                    GrantType = OidcTokenRequestContract.RefreshTokenGrant,
                    RefreshToken = _provider.RefreshToken,
                    Provider = _provider.Name
                }));
                return _provider.HasTokens;
            }
            catch (HttpException e)
            {
                Log.Warn($"OIDC refresh token for '{_provider.Name}' was refused: {e.Message}");
                _provider.RefreshToken = null;
                _secureStorage.RemoveOidcRefreshToken(_provider.Name);
                return false;
            }
            catch (IOException e)
            {
                Log.Warn($"OIDC token refresh for '{_provider.Name}' failed: {e.Message}");
                if (autoLogin)
                {
                    throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
                }
                return false;
            }
            catch (FormatException e)
            {
                Log.Warn($"OIDC token refresh for '{_provider.Name}' returned invalid data: {e.Message}");
                return false;
            }
        }

        private void OnAuthCodeReceived(string code)
        {
            // An empty code means the browser reported an error, a missing code, or the flow never
            // returned one.
            if (string.IsNullOrEmpty(code))
            {
                Log.Warn($"OIDC sign-in with '{_provider.Name}' returned no authorization code.");
            }
            else
            {
                try
                {
                    ApplyTokens(FetchTokens(new OidcTokenRequestContract
                    {
                        GrantType = OidcTokenRequestContract.AuthorizationCodeGrant,
                        Code = code,
                        RedirectUri = _redirectUri,
                        Provider = _provider.Name
                    }));
                }
                catch (Exception e) when (e is HttpException or IOException or FormatException or ErrorMessageException)
                {
                    // Failures are logged and swallowed, leaving the provider's previous tokens in
                    // place.
                    Log.Warn($"OIDC authorization code exchange for '{_provider.Name}' failed: {e.Message}");
                }
            }

            // Invoked on success and failure alike, on the thread-pool task started by
            // ExternalAuthenticationHandler, so the receiver has to inspect the provider's tokens
            // to tell the outcome.
            _onTokenReceived?.Invoke();
        }

        private OidcTokenResponseContract FetchTokens(OidcTokenRequestContract request)
        {
            var controllerUrl = GetControllerUrl();
            // The CA certificate for the controller host comes from secure storage, and a new
            // fetcher is created and disposed for each request.
            var caCertificate = _secureStorage.FetchCaCertificate(controllerUrl.Url.Host, false);
            using var fetcher = new RestFetcher(controllerUrl.Url, caCertificate, controllerUrl.Spa,
                ControllerCoreApi.ApiVersion, null, ConnectionTimeout);
            return fetcher.Fetch<OidcTokenResponseContract, OidcTokenRequestContract>(TokenPath, request, null);
        }

        private void ApplyTokens(OidcTokenResponseContract tokens)
        {
            // Both the ID token and the access token are required; if either is missing nothing on
            // the provider changes.
            if (string.IsNullOrEmpty(tokens.IdToken) || string.IsNullOrEmpty(tokens.AccessToken))
            {
                throw new FormatException("The token response lacks the ID token or the access token.");
            }

            _provider.IdToken = tokens.IdToken;
            _provider.AccessToken = tokens.AccessToken;
            // Without a new refresh token the previous one stays in memory and in storage.
            if (string.IsNullOrEmpty(tokens.RefreshToken))
            {
                return;
            }

            _provider.RefreshToken = tokens.RefreshToken;
            // Stored as JSON together with the username, under the provider's name.
            _secureStorage.StoreOidcRefreshToken(_provider.Name,
                new OidcRefreshToken { RefreshToken = tokens.RefreshToken, Username = _provider.Username }.ToJsonString());
        }

        private ControllerUrl GetControllerUrl()
        {
            // Read through the delegate on every call, so a change of the selected profile is
            // seen; with no selection the user gets the sign-in failure message.
            var controllerUrl = _controllerUrl();
            if (controllerUrl == null)
            {
                Log.Warn("No controller is selected for the OIDC sign-in.");
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }

            return controllerUrl;
        }
    }
}
