/*
 * Runs a SAML sign-in for one provider on top of the shared login-handler flow. While no SAML
 * token is held, HandleInput fetches provider details to get the redirect URL. It then retries an
 * active provider handler, or tries the token through ValidateLogin and creates a new handler from
 * the factory when that fails. State between passes lives in _providerHandler and
 * _tryProviderLogin; HandleSamlHandlerInput sets the latter when the provider handler needs input,
 * so the next pass either finishes or ends the attempt and discards the token. An
 * HttpSeeOtherException from Login counts as a failure without an error, which lets a new handler
 * start.
 */
#nullable enable
using System;
using System.IO;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
    private readonly SamlProvider _provider;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private ProviderHandler? _providerHandler;
    private bool _tryProviderLogin;

    public ConnectSamlLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi controllerLoginApi,
        ProviderHandlerFactory providerHandlerFactory,
        LoginData loginData,
        SamlProvider provider
    )
        : base(
            actionCenter,
            appSettings,
            controllerLoginApi,
            loginData,
            new SamlAuthenticationDisplayMessages()
        )
    {
        _providerHandlerFactory = providerHandlerFactory;
        _provider = provider;
    }

    /// <summary>
    /// Ignored once the provider handler has asked for input; otherwise a running login is dropped
    /// and the user is asked again.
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
    }

    /// <summary>
    /// Runs from Finish on every completion; clearing _tryProviderLogin here keeps the final branch
    /// of HandleInput from running after a successful login.
    /// </summary>
    protected override void CleanUp(ExternalLoginAction action)
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
    }

    /// <summary>
    /// Auto-login requires both the caller's permission and AutoSaml.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;

    protected override void RemoveErrorMessages(ExternalLoginAction action) {}

    /// <summary>
    /// Republishes the action as automatic with authenticating set, which passes RequestNewInput's
    /// auto-login filter; callers rethrow afterwards.
    /// </summary>
    private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
    {
        action.AutoLoginOngoing = true;
        RequestNewInput(action, true);
    }

    protected override void HandleInput(ExternalLoginAction action)
    {
        // Here, first time login, we must make sure we get the redirect url which is downloaded
        // from the provider details.
        try
        {
            if (string.IsNullOrEmpty(_provider.SamlToken))
            {
                var providerDetails = FetchProviderDetails();
                // The redirect URL is stored on the provider before that provider is handed to the
                // factory below.
                _provider.RedirectUrl = providerDetails.RedirectUrl;
            }
        }
        catch (IOErrorMessageException e)
        {
            // Outside auto-login the failure is only recorded and the pass continues.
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
                // The IOException becomes an IOErrorMessageException with the connection-error
                // text, the type rethrown for other retryable failures.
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

        // No need to create a new provider. Do a retry.
        if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
        {
            // Retry gets the provider itself, and the cast requires the factory to have produced a
            // SamlHandler for it.
            RequestNewInput(action);
            try
            {
                ((SamlHandler)_providerHandler).Retry(_provider, action.LiveAppInstance);
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"SAML retry failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
            }
            return;
        }

        // No need to create a new provider. Use the token.  
        if (_providerHandler == null && !ValidateLogin(action) && !_tryProviderLogin)
        {
            // The user will receive an error message  due to invalid token. Ask for a refresh
            if (action.ErrorMessage.HasError())
            {
                // The null check on the handler comes first, so Login is not attempted while a
                // handler is active; any recorded error, automatic attempt or not, returns to
                // input instead of starting a handler.
                RequestNewInput(action);
                return;
            }

            action.LoginInProgress = true;
            _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider);
            try
            {
                // The switch-user argument is always false here, and RenewToken's result is
                // discarded.
                _providerHandler.RenewToken(() => HandleSamlHandlerInput(action), action.LiveAppInstance,
                    false, AutoLoginOngoing);
            }
            catch (IOErrorMessageException e)
            {
                Log.Warn($"SAML login failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    // Same steps as HandleExceptionsThatCanBeRetried, then rethrow so the
                    // automatic pass ends with the error.
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, true);
                    throw;
                }
                // Outside auto-login a transport failure ends the attempt like any other error.
                action.LoginInProgress = false;
                CleanProviderHandler();
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"SAML login failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                action.LoginInProgress = false;
                CleanProviderHandler();
            }
            // During auto-login this request is suppressed, because authenticating is false.
            RequestNewInput(action);
        }
        // Exit the login process if we are trying to login locally and it fails
        else if (_tryProviderLogin)
        {
            // Pass after HandleSamlHandlerInput with no successful login; a default message fills
            // an empty error and DiscardToken is called on the provider.
            action.LoginInProgress = false;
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
    /// Callback for RenewToken: marks provider input as pending, drops the handler, republishes
    /// with authenticating set and completes the task with NeedsProcessing so HandleInput runs
    /// again.
    /// </summary>
    private void HandleSamlHandlerInput(ExternalLoginAction action)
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
    /// Calls Login on every call, with no token check first; true means Finish was called with
    /// LoggingIn or OnBoardingOtp.
    /// </summary>
    private bool ValidateLogin(ExternalLoginAction action)
    {
        try
        {
            Login();
            Finish(LoginState.LoggingIn);
            return true;
        }
        catch (HttpSeeOtherException)
        {
            // No error is set, so HandleInput can go on to start a provider handler.
            return false;
        }
        catch (OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            try
            {
                // if there is no user name from the SAML Token then query the username from the on-boarding cookie,
                if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
                {
                    Log.Info("Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for " +
                             "the username from the Controller");
                    // Once the provider holds the exception's username, this condition cannot
                    // match again, so recursion stops after one level.
                    _provider.Username = e.Username;
                    return ValidateLogin(action);
                }
                // With no username to add, the OTP state is entered with a new seed; a failure is
                // caught below and returns false.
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
            // During auto-login the action is republished as automatic and the exception rethrown;
            // otherwise only the error is recorded.
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.AutoLoginOngoing = true;
                RequestNewInput(action, true);
                throw;
            }
            action.ErrorMessage = e.ErrorMessage;
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }
        return false;
    }
}
