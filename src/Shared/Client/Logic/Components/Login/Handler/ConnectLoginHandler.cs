/*
 * Base class for controller login handlers; it holds the app settings, login API and login data
 * shared by its subclasses. Before logging in or fetching provider details, it initializes the
 * controller once, under a lock. It turns IOException into IOErrorMessageException, which
 * subclasses catch for retry or auto-login handling, and records the onboarding OTP message on
 * LoginData. CleanUp and Dispose take the same lock as initialization.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
    {
        protected readonly AppSettings AppSettings;
        protected readonly IControllerLoginApi LoginApi;
        protected readonly LoginData LoginData;
        private readonly AuthenticationDisplayMessages _displayMessages;

        /// <summary>
        /// Uses the default authentication messages when a subclass supplies none.
        /// </summary>
        protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi loginApi, LoginData loginData)
            : this(actionCenter, appSettings, loginApi, loginData, new AuthenticationDisplayMessages())
        {
        }

        /// <summary>
        /// Serializes controller initialization, CleanUp and the base Dispose.
        /// </summary>
        private readonly object _lock = new object();

        protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi loginApi, LoginData loginData, AuthenticationDisplayMessages displayMessages) : base(actionCenter)
        {
            AppSettings = appSettings;
            LoginApi = loginApi;
            LoginData = loginData;
            _displayMessages = displayMessages;
        }

        protected void Login()
        {
            try
            {
                // Initializes the controller only if it is not initialized yet, so repeated logins
                // reuse it.
                Initialize(LoginData);
                LoginApi.Login(LoginData, _displayMessages);
            }
            catch (OnBoardingOtpException otpException)
            {
                // The OTP message is saved to LoginData before rethrowing, so subclasses can read
                // it there.
                LoginData.OnBoardingOtpMessage = otpException.OtpMessage;
                throw;
            }
            catch (System.IO.IOException)
            {
                // The original IOException is not attached; only the connection message is
                // carried.
                throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
            }
        }

        protected ProviderNameObject FetchProviderDetails()
        {
            Initialize(LoginData);
            var name = LoginData.IdentityProvider.Name;
            return LoginApi.GetProviderDetails(name);
        }

        private void Initialize(LoginData loginData)
        {
            lock (_lock)
            {
                if (!LoginApi.IsControllerInitialized())
                {
                    // Only the controller URL and provider name are passed; the other arguments
                    // are null and the out values are discarded.
                    LoginApi.InitializeController(loginData.ControllerUrl, null,
                        loginData.IdentityProvider.Name, null, out _, out _, out _);
                }
            }
        }

        protected IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return LoginApi.InitializeOnBoardingOtpSeed();
        }

        public override void CleanUp()
        {
            lock (_lock)
            {
                LoginApi.CleanUp();
            }
        }

        public override void Dispose()
        {
           
            // The connection is reset outside the lock, and the base Dispose then runs inside it.
            LoginApi.ResetConnection();
            lock (_lock)
            {
                base.Dispose();
            }
        }
    }
}
