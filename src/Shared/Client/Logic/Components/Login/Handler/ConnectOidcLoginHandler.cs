/*
 * Runs an OIDC sign-in for one provider on top of the shared login-handler flow. Each HandleInput
 * pass first fetches provider details while no tokens are held. It then retries an active provider
 * handler, or tries the held tokens through ValidateLogin and, when that fails, creates a handler
 * from the factory to renew them. The fields _providerHandler, _tryProviderLogin, _switchUser and
 * _blockRetry carry state from one pass to the next. When the provider handler needs input it
 * calls HandleHandlerInput, so the next pass either finishes through ValidateLogin or ends the
 * attempt and discards the token.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly OidcProvider _provider;
    private readonly ISecureStorage _secureStorage;
    /// <summary>
    /// Non-null only while a renew or retry is active; CleanProviderHandler and CleanUp call its
    /// CleanUp and reset it to null.
    /// </summary>
    private ProviderHandler _providerHandler;
    /// <summary>
    /// Set by HandleHandlerInput once the provider handler has asked for input; while true,
    /// HandleCancel does nothing and the next HandleInput takes the final branch, unless a
    /// successful ValidateLogin already reset it through Finish and CleanUp.
    /// </summary>
    private bool _tryProviderLogin;
    /// <summary>
    /// Copy of the action's SwitchUser request, kept after the action flag is reset so Retry and
    /// RenewToken still receive it on later passes.
    /// </summary>
    private bool _switchUser;
    /// <summary>
    /// Set before RenewToken runs; on the normal return path it is cleared at once when tokens come
    /// back, otherwise by a task one second later, and while true the retry branch of HandleInput
    /// is skipped.
    /// </summary>
    private bool _blockRetry;

    public ConnectOidcLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi controllerLoginApi,
        ISecureStorage secureStorage,
        ProviderHandlerFactory providerHandlerFactory,
        LoginData loginData,
        OidcProvider provider
    )
        : base(
            actionCenter,
            appSettings,
            controllerLoginApi,
            loginData,
            new OidcAuthenticationDisplayMessages()
        )
    {
        _providerHandlerFactory = providerHandlerFactory;
        _provider = provider;
        _secureStorage = secureStorage;
    }

    /// <summary>
    /// Acts only when a login is in progress and the provider handler has not asked for input yet;
    /// a cancel during that input stage is ignored here.
    /// </summary>
    protected override void HandleCancel(ExternalLoginAction action)
    {
        if (!_tryProviderLogin && action.LoginInProgress)
        {
            CleanProviderHandler();
            action.LoginInProgress = false;
            RequestNewInput(action);
        }
    }

    protected override void DefaultActionData(ExternalLoginAction action)
    {
        action.Provider = _provider.Name;
        try
        {
            // The stored JSON is looked up by provider name; if CreateFromJson returns null, both
            // username and refresh token become null, while a FormatException leaves the username
            // untouched.
            var tokenInfo = OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_provider.Name));
            action.Username = tokenInfo?.Username;
            _provider.RefreshToken = tokenInfo?.RefreshToken;
        }
        catch (FormatException)
        {
            Log.Warn("Stored RefreshToken not properly formatted.");
        }
    }

    /// <summary>
    /// Called from Finish, so it runs on every completion; clearing _tryProviderLogin here keeps
    /// the final branch of HandleInput from running after a successful login.
    /// </summary>
    protected override void CleanUp(ExternalLoginAction action)
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
    }

    /// <summary>
    /// Auto-login needs both the caller's permission and the AutoSaml setting.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;

    protected override void RemoveErrorMessages(ExternalLoginAction action) {}

    /// <summary>
    /// Republishes the action as automatic with authenticating set, which RequestNewInput lets
    /// through even while AutoLoginOngoing; callers rethrow afterwards.
    /// </summary>
    private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
    {
        action.AutoLoginOngoing = true;
        RequestNewInput(action, true);
    }

    protected override void HandleInput(ExternalLoginAction action)
    {
        // Here we must make sure we download the connect sso provider details.
        try
        {
            // Details are fetched only while no tokens are held, so later passes with tokens skip
            // this step.
            if (!_provider.HasTokens)
            {
                FetchProviderDetails();
            }
        }
        catch (IOErrorMessageException e)
        {
            // Outside auto-login the error is only recorded and the pass continues; with no
            // handler and no tokens, ValidateLogin then fails and this error sends the user back
            // to input below.
            action.ErrorMessage = e.ErrorMessage;
            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                throw;
            }
        }
        catch (ErrorMessageException e)
        { // this is only needed for the mac version where we are trying to find the url
            action.ErrorMessage = e.ErrorMessage;
            RequestNewInput(action);
            return;
        }
        catch (IOException e)
        {
            // If there is no Controller we should still be able to use the other providers.
            Log.Warn($"Failed to connect to Controller to download additional provider details: '{e.Message}'");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                // The IOException becomes an IOErrorMessageException carrying the connection-error
                // text, the same type rethrown for other retryable failures.
                throw new IOErrorMessageException(action.ErrorMessage.Message);
            }
        }
        catch (Exception e)
        {
            // If there is some other error it is more serious, probably wrong url.
            Log.Warn($"Failed to download additional provider details: '{e.Message}'");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            RequestNewInput(action);
            return;
        }

        // In order to switch user we must remove the refresh token and username from the provider
        // before creating the handler. Store in a local variable to reset for a retry.
        if (action.SwitchUser)
        {
            _provider.RefreshToken = null;
            action.Username = null;
            // Removing the stored token too keeps DefaultActionData from loading the previous user
            // on a later start.
            _secureStorage.RemoveOidcRefreshToken(_provider.Name);
            _switchUser = action.SwitchUser;
            action.SwitchUser = false;
        }

        // No need to create a new provider. Do a retry.
        if (!_blockRetry && _providerHandler != null && action.LoginInProgress 
                         && !_tryProviderLogin)
        {
            RequestNewInput(action);
            // The cast requires the factory to have produced an OidcHandler for this provider.
            try
            {
                ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"OIDC retry failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
            }
            return;
        }

        Log.Debug($"providerHandler is null: {_providerHandler == null}");
        // No need to create a new provider. Use the tokens.
        if (!ValidateLogin(action) && !_tryProviderLogin && _providerHandler == null)
        {
            // The user will receive an error message due to invalid token. Ask for a refresh
            if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
            {
                // During an automatic attempt this early return is skipped, so a renew starts even
                // with an error set.
                RequestNewInput(action);
                return;
            }

            action.LoginInProgress = true;
            // ValidateLogin is evaluated first in the condition above, so Login is tried on every
            // pass reaching it; a handler is created only when that fails, no input is pending and
            // none exists.
            _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider);
            try
            {
                _blockRetry = true;
                // HandleHandlerInput is the callback for when the provider needs user input; the
                // bool result is treated as tokens received.
                var receivedTokens = _providerHandler.RenewToken(() => HandleHandlerInput(action), action.LiveAppInstance,
                    _switchUser, AutoLoginOngoing);
                if (receivedTokens)
                {
                    // We have to set this to false if the tokens are still valid and no renew was done.
                    // If we don't the user will get a blank screen on autostart.
                    _blockRetry = false;
                    // With tokens the handler is dropped; a successful ValidateLogin has already
                    // finished the whole handler, otherwise the attempt ends and the user is asked
                    // again below.
                    CleanProviderHandler();
                    if (ValidateLogin(action))
                    {
                        return;
                    }
                    action.LoginInProgress = false;
                }
                // Scheduled on TaskScheduler.Default, so _blockRetry clears about one second later
                // without waiting here.
                Task.Delay(1000).ContinueWith(task => _blockRetry = false, TaskScheduler.Default);
                // We don't want to use the previous refresh token again.
                if (string.IsNullOrEmpty(_provider.RefreshToken)) action.Username = null;
            }
            catch(IOErrorMessageException e)
            {
                Log.Warn($"OIDC login failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
                // Outside auto-login a transport failure ends the attempt like any other error:
                // flags reset, username dropped and handler cleaned before asking again.
                action.LoginInProgress = false;
                action.Username = null;
                CleanProviderHandler();
            }
            catch(ErrorMessageException e)
            {
                Log.Warn($"OIDC login failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                action.LoginInProgress = false;
                action.Username = null;
                CleanProviderHandler();
            }
            // During auto-login this call does nothing, because authenticating is false.
            RequestNewInput(action);
        }
        // Exit the login process if we are trying to login locally and it fails
        else if (_tryProviderLogin)
        {
            // Reached on the pass after HandleHandlerInput when ValidateLogin did not succeed; a
            // default message fills an empty error and DiscardToken is called on the provider.
            action.LoginInProgress = false;
            action.Username = null;
            _tryProviderLogin = false;
            if (!action.ErrorMessage.HasError())
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
            }
            CleanProviderHandler();
            _provider.DiscardToken();
            RequestNewInput(action);
        }
    }

    /// <summary>
    /// Callback given to RenewToken: records that provider input is pending, drops the handler,
    /// republishes the action with authenticating set and completes the task with NeedsProcessing
    /// so the caller runs HandleInput again.
    /// </summary>
    private void HandleHandlerInput(ExternalLoginAction action)
    {
        _tryProviderLogin = true;
        action.LoginInProgress = false;
        CleanProviderHandler();
        RequestNewInput(action, true);
        RequireProcessing();
    }

    private void CleanProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    /// <summary>
    /// Returns true only after Finish was called with LoggingIn or OnBoardingOtp; missing tokens
    /// return false without calling Login, and other failures record an error and return false.
    /// </summary>
    private bool ValidateLogin(ExternalLoginAction action)
    {
        if(!_provider.HasTokens)
        {
            Log.Debug("OIDC tokens missing, don't try logging in yet.");
            return false;
        }

        try
        {
            Login();
            Finish(LoginState.LoggingIn);
            return true;
        }
        catch (OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            try
            {
                // if there is no user name from the IdToken then query the username from the on-boarding cookie
                if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
                {
                    Log.Info("Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for " +
                              "the username from the Controller");
                    // Recursion happens at most once here: once the provider holds the exception's
                    // username, this condition can no longer match.
                    _provider.Username = e.Username;
                    return ValidateLogin(action);
                }

                // With no username to add, the on-boarding OTP state is entered with a new seed; a
                // failure there is caught below and returns false.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                Finish(LoginState.OnBoardingOtp);
                return true;
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage =  ex.ErrorMessage;
            }
        }
        catch (IOErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            // During auto-login the failure is rethrown after republishing, so it leaves this
            // method and reaches the caller's handling.
            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                throw;
            }
            return false;
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }
        return false;
    }
}
