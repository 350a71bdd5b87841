/*
 * Identity provider for SAML login. It always requires a UI action and creates a
 * ConnectSamlLoginHandler, passing itself so the handler works on this provider's fields.
 * SamlToken is marked JsonIgnore and so is not serialized, unlike RedirectUrl and Username.
 * DiscardToken clears the token regardless of the failure flag.
 */
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    public class SamlProvider : IdentityProvider
    {
        [JsonIgnore]
        public string SamlToken { get; set; }

        public string RedirectUrl { get; set; }

        public string Username { get; set; }

        public override bool RequireUiAction => true;

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectSamlLoginHandler(actionCenter, appSettings, controllerLoginApi, providerHandlerFactory,
                loginData, this);
        }

        public override void DiscardToken(bool failed = false)
        {
            SamlToken = null;
        }
    }
}
