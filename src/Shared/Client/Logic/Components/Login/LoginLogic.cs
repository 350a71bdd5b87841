/*
 * Drives login to a controller as a poll loop; Process is called repeatedly and returns true once
 * a handler result reaches LoggingIn. The first call tries an automatic login. An
 * IOErrorMessageException switches to retry mode, paced by a retry timer and cancellable through
 * the action center; after a cancel, interactive input starts with the last auto-login error.
 * Interactive steps run as tasks from StartAsync or ProcessAsync, Process collects finished tasks,
 * and HandleResult picks the next handler. The provider handler is created lazily and reused,
 * while other handlers are disposed when replaced.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogic : IDisposable
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;
        private readonly LoginData _loginData;
        private readonly IActionCenter _actionCenter;
        private readonly IPlatformTools _platformTools;
        private readonly bool _keepActionData;
        /// <summary>
        /// Paces auto-login retries; it is restarted only when retry mode is first entered, not on
        /// each failure.
        /// </summary>
        private readonly RetryTimer _autoLoginRetryTimer = new RetryTimerIncreasing(1, 30);
        private readonly bool _autoLogin;
        private bool _started;
        private bool _retryAutoLogin;
        /// <summary>
        /// Written by the action center's cancel event and read in Process; volatile makes each
        /// read see the latest write.
        /// </summary>
        private volatile bool _autoLoginCancelled;
        private ErrorMessage _autoLoginError;
        /// <summary>
        /// Created lazily by ProviderLoginHandler and kept across steps until DisposeHandler clears
        /// it.
        /// </summary>
        private ILoginHandler _providerLoginHandler;
        /// <summary>
        /// The handler whose task is running. It may be the same object as _providerLoginHandler,
        /// which StartInput and DisposeHandlers check so the shared handler is not disposed twice
        /// or too early.
        /// </summary>
        private ILoginHandler _loginHandler;
        /// <summary>
        /// Pending result of the current handler; Process drains it once it has completed.
        /// </summary>
        private Task<LoginHandlerResult> _loginTask;

        public LoginLogic(LoginHandlerFactory loginHandlerFactory, LoginData loginData, IActionCenter actionCenter,
            IPlatformTools platformTools, bool autoLogin, bool keepActionData)
        {
            _loginHandlerFactory = loginHandlerFactory;
            _loginData = loginData;
            _actionCenter = actionCenter;
            _platformTools = platformTools;
            _autoLogin = autoLogin;
            _keepActionData = keepActionData;
            // Unsubscribed in Dispose, so the action center stops calling into a disposed
            // instance.
            _actionCenter.OnAutoLoginCancelled += HandleAutoLoginCancelled;
        }

        /// <returns>true once the user is logged in to the controller.</returns>
        public bool Process(ErrorMessage logoutErrorMessage, bool removeCredentialsOnLogout, Time currentTime)
        {
            // While the platform says the client should not run, nothing happens and the call
            // reports not logged in.
            if (!_platformTools.ShouldIBeRunning)
            {
                return false;
            }

            if (!_started)
            {
                _started = true;
                LoginHandlerResult autoLoginResult = null;
                // removeCredentialsOnLogout skips auto-login; short-circuit evaluation means
                // TryAutoLogin does not run and autoLoginResult stays null.
                if (removeCredentialsOnLogout || !TryAutoLogin(currentTime, out autoLoginResult))
                {
                    // A first attempt that failed with an IO error waits for the retry timer
                    // instead of showing input.
                    if (_retryAutoLogin)
                    {
                        return false;
                    }

                    // logoutErrorMessage is passed only on this first start.
                    StartInput(ProviderLoginHandler(), autoLoginResult?.ErrorMessage, logoutErrorMessage);
                    return false;
                }

                if (HandleResult(autoLoginResult))
                {
                    return true;
                }
            }

            if (_retryAutoLogin)
            {
                if (_autoLoginCancelled)
                {
                    CancelAutoLoginRetry();
                    return false;
                }

                // Between retries nothing happens until the timer expires.
                if (!_autoLoginRetryTimer.HasTimedOut(currentTime))
                {
                    return false;
                }

                // TryAutoLogin keeps retry mode on after another IO error, so only an attempt that
                // ends without an exception switches to user input.
                if (!TryAutoLogin(currentTime, out var retryResult))
                {
                    if (!_retryAutoLogin)
                    {
                        StartInput(ProviderLoginHandler(), retryResult?.ErrorMessage);
                    }
                    return false;
                }

                if (HandleResult(retryResult))
                {
                    return true;
                }
            }

            // A loop because handling a result can start a new task that is already complete; each
            // finished task is handled in the same call.
            while (_loginTask is { IsCompleted: true })
            {
                var result = _loginTask.Result;
                _loginTask = null;
                if (HandleResult(result))
                {
                    return true;
                }
            }

            return false;
        }

        private bool TryAutoLogin(Time currentTime, out LoginHandlerResult loginResult)
        {
            // Auto-login always runs on the provider handler, which also becomes the current
            // handler for a later NeedsProcessing result.
            _loginHandler = ProviderLoginHandler();
            try
            {
                var loggedIn = _loginHandler.AutoLogin(out loginResult, _autoLogin);
                // Any attempt that ends without an exception, logged in or not, ends retry mode.
                _retryAutoLogin = false;
                return loggedIn;
            }
            catch (IOErrorMessageException e)
            {
                Log.Info($"Automatic login failed, retrying: {e.Message}");
                _autoLoginError = e.ErrorMessage;
                // The timer restarts only when retry mode is first entered; later failures while
                // retrying leave it alone.
                if (!_retryAutoLogin)
                {
                    _retryAutoLogin = true;
                    _autoLoginRetryTimer.RestartTimer(currentTime);
                }
                loginResult = null;
                return false;
            }
        }

        private void HandleAutoLoginCancelled()
        {
            _autoLoginCancelled = true;
        }

        private void CancelAutoLoginRetry()
        {
            Log.Info("Automatic login cancelled by the user.");
            _autoLoginCancelled = false;
            _retryAutoLogin = false;
            _autoLoginRetryTimer.Reset();
            // The provider handler is disposed and rebuilt, so input starts on a fresh handler and
            // shows the last auto-login error.
            DisposeHandler(ref _providerLoginHandler);
            StartInput(ProviderLoginHandler(), _autoLoginError);
        }

        private bool HandleResult(LoginHandlerResult result)
        {
            Log.Debug($"Login handler finished with '{result.LoginState}'.");
            switch (result.LoginState)
            {
                case LoginState.NeedsProcessing:
                    // Continues with the same handler; the loop in Process picks up its task.
                    _loginTask = _loginHandler.ProcessAsync();
                    return false;
                case LoginState.Login:
                    // Unless action data is to be kept, input starts on a newly created provider
                    // handler instead of the one that produced this result.
                    if (!_keepActionData)
                    {
                        DisposeHandler(ref _providerLoginHandler);
                    }
                    StartInput(ProviderLoginHandler(), result.ErrorMessage);
                    return false;
                case LoginState.OnBoardingOtp:
                    // On-boarding OTP gets its own handler, and the provider handler stays alive
                    // for later steps.
                    StartInput(_loginHandlerFactory.CreateOnBoardingOtpLoginHandler(_loginData), null);
                    return false;
                case LoginState.LoggingIn:
                    Log.Info("Logged in to the controller.");
                    // Once logged in, all handlers and the pending task are released.
                    DisposeHandlers();
                    return true;
                default:
                    return false;
            }
        }

        private ILoginHandler ProviderLoginHandler()
        {
            return _providerLoginHandler ??= _loginHandlerFactory.CreateFromProvider(_loginData);
        }

        private void StartInput(ILoginHandler loginHandler, ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
        {
            // The outgoing handler is disposed only if it is neither the new handler nor the
            // provider handler, which is disposed separately.
            if (_loginHandler != null && _loginHandler != loginHandler && _loginHandler != _providerLoginHandler)
            {
                _loginHandler.Dispose();
            }

            _loginHandler = loginHandler;
            _loginTask = loginHandler.StartAsync(errorMessage, logoutErrorMessage);
        }

        private void DisposeHandler(ref ILoginHandler loginHandler)
        {
            loginHandler?.Dispose();
            // Clears _loginHandler as well when it pointed at the disposed handler, so no disposed
            // handler stays current.
            if (_loginHandler == loginHandler)
            {
                _loginHandler = null;
            }
            loginHandler = null;
        }

        private void DisposeHandlers()
        {
            // Skips the current handler when it is the provider handler, which is disposed once
            // just below.
            if (_loginHandler != _providerLoginHandler)
            {
                DisposeHandler(ref _loginHandler);
            }
            DisposeHandler(ref _providerLoginHandler);
            _loginTask = null;
        }

        public void Dispose()
        {
            _actionCenter.OnAutoLoginCancelled -= HandleAutoLoginCancelled;
            // CleanUp runs on the current handler before the handlers are disposed.
            _loginHandler?.CleanUp();
            DisposeHandlers();
        }
    }
}
