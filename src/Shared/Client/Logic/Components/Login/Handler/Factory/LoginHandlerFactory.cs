/*
 * Builds the handler that drives one login attempt, using services it receives once at
 * construction. Ordinary logins are handed to the identity provider on the login data, which gets
 * every stored service except the FIDO2 handler. On-boarding OTP logins pick one of three handler
 * classes by the runtime type of the on-boarding OTP seed.
 */
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler.Factory
{
    public class LoginHandlerFactory
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IActionCenter _actionCenter;
        private readonly AppSettings _appSettings;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly Fido2Handler _fido2Handler;

        public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory,
                                   IActionCenter actionCenter,
                                   AppSettings appSettings,
                                   ISettingsManager settingsManager,
                                   ISecureStorage secureStorage,
                                   ControllerLoginApi controllerLoginApi,
                                   Fido2Handler fido2Handler)
        {
            _providerHandlerFactory = providerHandlerFactory;
            _actionCenter = actionCenter;
            _appSettings = appSettings;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _controllerLoginApi = controllerLoginApi;
            _fido2Handler = fido2Handler;
        }

        /// <summary>
        /// The provider object decides which handler type to build; this method only passes it the
        /// stored services and the login data.
        /// </summary>
        public ILoginHandler CreateFromProvider(LoginData loginData)
        {
            return loginData.IdentityProvider.CreateLoginHandler(_actionCenter, _appSettings,
                                                                _controllerLoginApi, _providerHandlerFactory, _settingsManager, _secureStorage, loginData);
        }

        /// <summary>
        /// The seed type is tested in order, push first and then FIDO2. Any other seed, including a
        /// null seed (for which `is` is false), falls through to the typed-code handler.
        /// </summary>
        public ConnectLoginHandler<OnBoardingOtpAction> CreateOnBoardingOtpLoginHandler(LoginData loginData)
        {
            if (loginData.OnBoardingOtpSeed is PushOtp)
            {
                return new OnboardingOtpPushLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData);
            }
            else if (loginData.OnBoardingOtpSeed is FIDO2Otp)
            {
                // Only this branch passes the shared FIDO2 handler on, and that handler's
                // constructor resets it before use.
                return new OnboardingOtpFido2LoginHandler(_actionCenter, _appSettings, _controllerLoginApi, _fido2Handler, loginData);
            }

            return new OnboardingOtpLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData);
        }
    }
}
