/*
 * Base for login handlers that reach the UI through an IActionCenter with one long-lived action
 * object and a TaskCompletionSource that callers await. StartAsync publishes the action and
 * subscribes to its input and cancel events. User input completes the task with NeedsProcessing,
 * after which the caller runs ProcessAsync, which replaces the task source and calls the
 * subclass's HandleInput. Subclasses end the flow through Finish, which unsubscribes, runs their
 * CleanUp, withdraws the request and sets the result. AutoLogin runs HandleInput synchronously
 * with AutoLoginOngoing set, which suppresses input requests not marked as authenticating.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class LoginHandler<T>: ILoginHandler, IDisposable where T : class, ILoginAction, new()
{
    protected readonly IActionCenter ActionCenter;
    private readonly T _consumerLoginAction;
    /// <summary>
    /// Replaced by each ProcessAsync; TrySetResult keeps only the first result set on the current
    /// source.
    /// </summary>
    private TaskCompletionSource<LoginHandlerResult> _taskSource;
    /// <summary>
    /// True only for the duration of AutoLogin's synchronous HandleInput call; RequestNewInput
    /// checks it.
    /// </summary>
    protected bool AutoLoginOngoing;

    protected abstract bool CanAutoLogin(bool allowAutoLogin);
    protected abstract void HandleInput(T action);
    protected abstract void HandleCancel(T action);
    protected abstract void DefaultActionData(T action);
    protected abstract void RemoveErrorMessages(T action);

    protected LoginHandler(IActionCenter actionCenter)
    {
        _consumerLoginAction = new T(); // consumer of the input including error messages.
        ActionCenter = actionCenter;
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
    }

    public bool AutoLogin(out LoginHandlerResult? loginResult, bool allowAutoLogin)
    {
        loginResult = null;
        if (CanAutoLogin(allowAutoLogin))
        {
            AutoLoginOngoing = true;
            DefaultActionData(_consumerLoginAction);
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
            RequestNewInput(_consumerLoginAction, true);
            HandleInput(_consumerLoginAction);
            AutoLoginOngoing = false;
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);
            // Neither Finish nor RequireProcessing ran during the pass, so the caller gets the
            // Login state with the action's current error.
            if (!_taskSource.Task.IsCompleted)
            { // No user input required. Autostart/autologin.
                Log.Debug("Task could not complete on autologin");
                loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
                return false;
            }

            // Result does not block, since the task is complete; a cancelled task throws
            // AggregateException, caught below with loginResult left null.
            try
            {
                // User input not required.
                loginResult = _taskSource.Task.Result;
                Log.Debug($"Task completed on autologin with next state '{loginResult}'");
                // A pass that called Finish(LoggingIn) returns true; one that hit
                // RequireProcessing returns false with NeedsProcessing in loginResult.
                return loginResult.LoginState != LoginState.NeedsProcessing;
            }
            catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
            {
                // HandleCancel in LogoutHandler will cancel the task.
            }
        }
        else
        {
            Log.Debug("Autologin not possible");
        }

        return false;
    }

    public Task<LoginHandlerResult> StartAsync()
    {
        DefaultActionData(_consumerLoginAction);
        // These subscriptions are removed in Finish; until then input and cancel events are routed
        // to the methods below.
        _consumerLoginAction.OnUserInput += HandleInputLoginAction;
        _consumerLoginAction.OnCancel += HandleCancelLoginAction;
        RequestNewInput(_consumerLoginAction);
        // Cleared after the request is published, so later requests for this action no longer
        // carry the logout message.
        _consumerLoginAction.LogoutErrorMessage = null;
        return _taskSource.Task;
    }

    public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
    {
        Log.Info($"User input required for '{GetType().Name}'.");
        _consumerLoginAction.ErrorMessage = errorMessage;
        _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
        return StartAsync();
    }

    public Task<LoginHandlerResult> ProcessAsync()
    {
        RemoveErrorMessagesInternal(_consumerLoginAction);
        // A fresh source is needed because the previous one already holds NeedsProcessing and
        // would ignore any new result.
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        HandleInput(_consumerLoginAction);
        return _taskSource.Task;
    }

    private void HandleInputLoginAction()
    {
        // GoToLogin ends this handler with the Login state instead of processing the input.
        if (_consumerLoginAction.GoToLogin)
        {
            Finish(LoginState.Login);
            return;
        }

        Log.Debug("Process new action data");
        RequestNewInput(_consumerLoginAction, true);
        RequireProcessing();
    }

    protected void RequireProcessing()
    {
        // Lets the awaiting caller run ProcessAsync; it has no effect if the task already holds a
        // result.
        _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
    }

    private void HandleCancelLoginAction()
    {
        Log.Debug("Process cancel for action");
        RequestNewInput(_consumerLoginAction, true);
        // Reset values to on-going and process the cancel.
        HandleCancel(_consumerLoginAction);
    }

    public virtual void CleanUp() { }
    public virtual void Dispose()
    {
        // If a result was already set, only the unsubscribe, cleanup and request removal in Finish
        // take effect.
        Finish(LoginState.Setup);
    }

    protected void Finish(LoginState state) => Finish(new LoginHandlerResult(state));
    protected void Finish(LoginHandlerResult result)
    {
        Log.Debug($"Finish handler with new state '{result.LoginState}'");
        _consumerLoginAction.OnUserInput -= HandleInputLoginAction;
        _consumerLoginAction.OnCancel -= HandleCancelLoginAction;
        CleanUp(_consumerLoginAction);
        ActionCenter.RemoveRequest(_consumerLoginAction);
        _taskSource.TrySetResult(result);
    }

    protected virtual void CleanUp(T action) {
        // Optional override for cleanup.
    }

    protected void RequestNewInput(T action, bool authenticating = false)
    {
        // During auto-login only authenticating requests reach the action center, so plain
        // re-prompts from HandleInput are dropped.
        if (AutoLoginOngoing && !authenticating)
        {
            Log.Debug("No action data requested because autostart is ongoing");
            return;
        }

        Log.Debug($"Request new data for action '{action.PrintClassName()}'");
        action.Authenticating = authenticating;
        ActionCenter.RequestNewInput(action);
    }

    private void RemoveErrorMessagesInternal(T action)
    {
        // Only ErrorMessage is cleared here; subclasses clear their own messages in
        // RemoveErrorMessages.
        action.ErrorMessage = null;
        RemoveErrorMessages(action);
    }
}

/// <summary>
/// Immutable pair handed back to callers; ErrorMessage is null unless one is given.
/// </summary>
public class LoginHandlerResult
{
    public LoginState LoginState { get;  }
    public ErrorMessage ErrorMessage { get; }

    public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null)
    {
        LoginState = loginState;
        ErrorMessage = errorMessage;
    }
}
