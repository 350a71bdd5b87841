/*
 * Username and password identity: Credentials are kept out of JSON while RememberMe is stored, and
 * sign-in goes through the credentials login handler.
 */
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        [JsonIgnore]
        public Credentials Credentials { get; set; }

        public bool RememberMe { get; set; }

        /// <summary>
        /// The key is the lowercased username, so "Alice" and "alice" share one key; it is null
        /// when Credentials or Username is null.
        /// </summary>
        public override string CreateDistinguishedOnBoardingCookieKey() => Credentials?.Username?.ToLowerInvariant();

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectCredentialsLoginHandler(actionCenter, appSettings, controllerLoginApi, secureStorage,
                settingsManager, loginData, this);
        }
    }
}
