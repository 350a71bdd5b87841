/*
 * Builds the handler for a provider: SAML and OIDC providers get browser-based handlers that share
 * one ExternalAuthenticationHandler, and every other kind gets the base ProviderHandler. The
 * controller URL is passed as a method rather than a value so handlers read the profile selected
 * at the moment they need it.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class ProviderHandlerFactory
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly AppSettings _appSettings;

        public ProviderHandlerFactory(ISecureStorage secureStorage,
            ExternalAuthenticationHandler externalAuthenticationHandler,
            AppSettings appSettings)
        {
            _secureStorage = secureStorage;
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _appSettings = appSettings;
        }

        public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy = false)
        {
            return provider switch
            {
                SamlProvider samlProvider => new SamlHandler(samlProvider, _externalAuthenticationHandler,
                    GetControllerUrl, isRemedy),
                OidcProvider oidcProvider => new OidcHandler(oidcProvider, _externalAuthenticationHandler,
                    GetControllerUrl, _secureStorage, isRemedy),
                _ => new ProviderHandler(provider, isRemedy)
            };
        }

        /// <summary>
        /// Null when no profile is selected; SamlHandler and OidcHandler turn that into a sign-in
        /// error.
        /// </summary>
        private ControllerUrl GetControllerUrl() => _appSettings.Setup.SelectedProfile?.ControllerUrl;
    }
}
