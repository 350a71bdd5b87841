/*
 * Runs SAML sign-in through the browser. RenewToken always returns false after registering the
 * callback with the shared listener and sending the login link to the UI. When the browser posts
 * back, OnSamlTokenReceived stores the token and username on the provider and then calls the
 * onTokenReceived action. CleanUp drops that action and releases the listener with the same
 * delegate.
 */
using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class SamlHandler : ProviderHandler
    {
        private const string LoginPath = "/saml/login";

        private readonly SamlProvider _provider;
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly Func<ControllerUrl> _controllerUrl;
        private readonly SamlTokenReceived _samlTokenReceived;
        private Action _onTokenReceived;

        public SamlHandler(SamlProvider provider, ExternalAuthenticationHandler externalAuthenticationHandler,
            Func<ControllerUrl> controllerUrl, bool isRemedy) : base(provider, isRemedy)
        {
            _provider = provider;
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _controllerUrl = controllerUrl;
            // Created once so Listen and Release see the same delegate instance.
            _samlTokenReceived = OnSamlTokenReceived;
        }

        public override bool RenewToken(Action onTokenReceived, Guid? liveAppInstance = null, bool switchUser = false,
            bool autoLogin = false)
        {
            Log.Info($"Starting SAML sign-in with '{_provider.Name}' (automatic: {autoLogin}).");
            _onTokenReceived = onTokenReceived;
            StartSignIn(_provider, liveAppInstance);
            return false;
        }

        public void Retry(SamlProvider provider, Guid? liveAppInstance)
        {
            // Retry needs an action stored by an earlier RenewToken and throws after CleanUp.
            if (_onTokenReceived == null)
            {
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }

            Log.Info($"Retrying SAML sign-in with '{provider.Name}'.");
            StartSignIn(provider, liveAppInstance);
        }

        public override void CleanUp()
        {
            _onTokenReceived = null;
            _externalAuthenticationHandler.Release(_samlTokenReceived);
        }

        private void StartSignIn(SamlProvider provider, Guid? liveAppInstance)
        {
            var port = _externalAuthenticationHandler.Listen(_samlTokenReceived);
            _externalAuthenticationHandler.SendLink(CreateLink(provider, port), liveAppInstance);
        }

        private string CreateLink(SamlProvider provider, int port)
        {
            // A RedirectUrl from the provider is used as given; otherwise the link is built from
            // the controller's scheme, host and port plus LoginPath.
            var url = provider.RedirectUrl;
            if (string.IsNullOrEmpty(url))
            {
                var controllerUrl = _controllerUrl()
                    ?? throw new ErrorMessageException(DisplayMessages.SamlFailed);
                url = controllerUrl.Url.GetLeftPart(UriPartial.Authority) + LoginPath;
            }

            // With port 50000, provider "Corp IdP" and no RedirectUrl this gives
            // ".../saml/login?relayPort=50000&provider=Corp%20IdP"; '&' is used instead when the
            // URL already has a query.
            url += (url.Contains('?') ? "&" : "?") + $"relayPort={port}&provider={Uri.EscapeDataString(provider.Name)}";
            // forceAuthn=true is added in remedy mode so the user must authenticate again.
            return IsRemedy ? url + "&forceAuthn=true" : url;
        }

        private void OnSamlTokenReceived(SamlTokenContract token)
        {
            // A missing token keeps the previous SamlToken, and the username is only replaced when
            // one was sent; the action is invoked either way.
            if (string.IsNullOrEmpty(token.Token))
            {
                Log.Warn($"SAML sign-in with '{_provider.Name}' returned no token.");
            }
            else
            {
                Log.Info($"SAML token received for '{_provider.Name}'.");
                _provider.SamlToken = token.Token;
                if (!string.IsNullOrEmpty(token.Username))
                {
                    _provider.Username = token.Username;
                }
            }

            _onTokenReceived?.Invoke();
        }
    }
}
