/*
 * OpenID Connect identity provider whose sign-in needs a UI step (RequireUiAction is true) and is
 * run by a ConnectOidcLoginHandler that receives this very instance. The ID, access and refresh
 * tokens carry JsonIgnore and stay in memory only, while Username is serialized.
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
    public class OidcProvider : IdentityProvider
    {
        [JsonIgnore]
        public string IdToken { get; set; }

        [JsonIgnore]
        public string AccessToken { get; set; }

        [JsonIgnore]
        public string RefreshToken { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// A refresh token alone does not count; both the ID token and the access token must be
        /// non-empty.
        /// </summary>
        [JsonIgnore]
        public bool HasTokens => !string.IsNullOrEmpty(IdToken) && !string.IsNullOrEmpty(AccessToken);

        public override bool RequireUiAction => true;

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectOidcLoginHandler(actionCenter, appSettings, controllerLoginApi, secureStorage,
                providerHandlerFactory, loginData, this);
        }

        /// <summary>
        /// Clears only the ID and access token, whatever failed is, so HasTokens turns false while
        /// RefreshToken and Username are kept.
        /// </summary>
        public override void DiscardToken(bool failed = false)
        {
            IdToken = null;
            AccessToken = null;
        }
    }
}
