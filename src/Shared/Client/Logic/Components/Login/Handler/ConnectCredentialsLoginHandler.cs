/*
 * Runs username/password login for the current settings profile. It prefills the action from
 * credentials stored in secure storage, checks the input, places the chosen credentials on the
 * provider and calls the base Login. After a successful login, or one that needs OTP onboarding,
 * it saves the remember-me choice and either stores or removes the credentials. Failures set an
 * error on the action and prompt again; during auto-login, connection errors are rethrown instead.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISettingsManager _settingsManager;
        private readonly CredentialProvider _provider;

        public ConnectCredentialsLoginHandler(
            IActionCenter actionCenter,
            AppSettings appSettings,
            IControllerLoginApi controllerLoginApi,
            ISecureStorage secureStorage,
            ISettingsManager settingsManager,
            LoginData loginData, CredentialProvider provider)
            : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {
            _provider = provider;
            _secureStorage = secureStorage;
            _settingsManager = settingsManager;
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            // Username and password come from the profile's stored credentials and are null when
            // none are stored.
            action.RememberMe = _provider.RememberMe;
            var credentials = _secureStorage.FetchCredentials(_settingsManager.Profile);
            action.Username = credentials?.Username;
            action.Password = credentials?.Password;
            action.UseStoredCredentials = LoginData.UseStoredCredentials;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            bool hasCredentials = _secureStorage.HasCredentials(_settingsManager.Profile);
            // && binds tighter than ||, so service mode always qualifies, web mode needs stored
            // credentials, and otherwise stored credentials, the caller's flag and RememberMe are
            // all required.
            return _settingsManager.IsService || _settingsManager.IsWeb && hasCredentials
                || hasCredentials && allowAutoLogin && _provider.RememberMe; 
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
        }

        protected override void HandleInput(CredentialsLoginAction action)
        {
            var username = action.Username;
            var password = action.Password;

            // A username is always required; a typed password is required only when stored
            // credentials are not used.
            if (string.IsNullOrEmpty(username) || (!action.UseStoredCredentials && string.IsNullOrEmpty(password)))
            {
                Log.Debug("No credentials provided.");
                action.ErrorMessage =
                    new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
                RequestNewInput(action, false);
                return;
            }

            // With stored credentials the typed password is ignored and replaced by the stored
            // one, which is null if nothing is stored.
            var typedPassword = action.UseStoredCredentials ? _secureStorage.FetchCredentials(_settingsManager.Profile)?.Password : password;
            var credentials = new Credentials(username, typedPassword);
            // The credentials are placed on the provider before Login is called.
            _provider.Credentials = credentials;

            ErrorMessage error;
            try
            {
                Login();

                StoreSettings(action, credentials);
                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException onBoardingOtpException)
            {
                LoginData.OnBoardingOtpMessage = onBoardingOtpException.OtpMessage;

                // Settings are saved even though the login still needs OTP onboarding.
                StoreSettings(action, credentials);

                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                }
                catch (ErrorMessageException errorMessageException)
                {
                    error = errorMessageException.ErrorMessage;
                    action.ErrorMessage = error;
                    RequestNewInput(action, false);
                }
            }
            catch (IOErrorMessageException exception)
            {
                // During auto-login the error is set on the action and the exception is rethrown
                // after requesting input.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = exception.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, true);
                    throw;
                }

                error = exception.ErrorMessage;
                action.ErrorMessage = error;
                RequestNewInput(action, false);
            }
            catch (ErrorMessageException errorMessageException)
            {
                error = errorMessageException.ErrorMessage;
                action.ErrorMessage = error;
                RequestNewInput(action, false);
            }
        }

        private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
        {
            // Service mode saves nothing: neither RememberMe nor the credentials.
            if (_settingsManager.IsService)
            {
                return;
            }

            if (LoginData.ForceKeepMeSignedIn != null)
            {
                // Forced setting example: Enabled gives true whatever the checkbox shows, Show
                // uses the checkbox, and any other value keeps the current RememberMe.
                _provider.RememberMe = LoginData.ForceKeepMeSignedIn switch
                {
                    Toggle.Enabled => true,
                    Toggle.Disabled => false,
                    Toggle.Show => action.RememberMe,
                    _ => _provider.RememberMe
                };
            }
            else
            {
                _provider.RememberMe = action.RememberMe;
            }

            AppSettings.Setup.UpdateIdentityProvider(_provider);

            // With RememberMe off the profile's stored credentials are removed, so such a login
            // wipes credentials saved earlier.
            if (_provider.RememberMe)
            {
                _secureStorage.StoreCredentials(credentials, _settingsManager.Profile);
            }
            else
            {
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }
        }
    }
}
