/*
 * Base class for handlers that turn consumables into user actions and process the answers.
 * RequestAction either merges new properties into an active action with the same id, or wires up a
 * new action's events and shows it through InitiateAction. When the user answers, the state
 * handler marks the action as processing and enqueues it, which leads Logic to call the subclass's
 * Process. ShowSuccessfulFeedback and RemoveCancelledAction are the shared ways a request ends.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.UserAction;

public abstract class UserActionLifeCycleHandler
{
    protected readonly UserActionLifeCycleLogic Logic;

    protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
    {
        Logic = logic;
    }

    public virtual void Consume(IConsumable action, ConsumableProperties props)
    {
    }

    public virtual void Process(IUserAction action)
    {
    }
    
    /// <summary>
    /// Applies the props and merges group ids, showing the action again only when something changed
    /// and keeping its Processing flag. A fullscreen request is shown once fullscreen, then shown
    /// again with the flag cleared.
    /// </summary>
    private void UpdateConsumableProps(IUserAction action, ConsumableProperties? props, List<string>? groupIds)
    {
        var hasUpdates = false;
        if (props != null)
        {
            action.ShowFullscreen = props.ShowFullscreen;
            // An empty DisplayName keeps the existing Source.
            action.Source = string.IsNullOrEmpty(props.DisplayName) ? action.Source : props.DisplayName;
            action.Dismissable = props.Dismissible;
            hasUpdates = true;
        }

        if (groupIds != null)
        {
            foreach (var id in groupIds)
            {
                // Duplicates are skipped, so the ids behave like a set: existing [a] with incoming
                // [a, b] becomes [a, b].
                if (!action.GroupIds.Contains(id))
                {
                    action.GroupIds.Add(id);
                }
            }
            hasUpdates = true;
        }

        if (!hasUpdates)
        {
            return;
        }

        Logic.RequestNewInput(action, action.Processing);

        if (props == null || !props.ShowFullscreen)
        {
            return;
        }

        action.ShowFullscreen = false;
        Logic.RequestNewInput(action);
    }

    protected void RequestAction(IUserAction action, ConsumableProperties? props)
    {
        // When an action with the same Id is already active, the new object is discarded and only
        // its props and group ids are merged; none of its events are wired.
        if (Logic.GetActionWithLock(action.Id, out var existingAction))
        {
            // Existing action is currently active, so we just need to update the new action properties props
            UpdateConsumableProps(existingAction, props, action.GroupIds);
            return;
        }

        // Group ids are passed as null because a new action already carries its own.
        UpdateConsumableProps(action, props, null);

        action.OnStateUpdated += () =>
        {
            switch (action.State)
            {
                case ActionState.UserInputReceived:
                    // Processing is set before enqueuing, so later displays show the action as
                    // busy until Process handles it.
                    action.Processing = true;
                    Logic.EnqueueAction(action);
                    break;
                case ActionState.Done:
                    Logic.FinishUserActionListener();
                    break;
            }
        };
        action.OnCancel += () => { RemoveCancelledAction(action); };
        
        InitiateAction(action);
    }

    /// <summary>
    /// Subclasses may override how the first display happens.
    /// </summary>
    protected virtual void InitiateAction(IUserAction action)
    {
        Logic.RequestNewInput(action);
    }

    protected void RemoveCancelledAction(IUserAction action)
    {
        // Remove action
        var actionType = Regex.Replace(action.GetType().Name, "([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ");
        Log.Info(actionType + " with message '" + action.Message + "' has been cancelled by the user.");
        Logic.RemoveRequest(action);
        Logic.FinishUserActionListener();
    }

    protected void ShowSuccessfulFeedback(IUserAction action)
    {
        action.ShowSuccessfulCheck = true;
        Logic.RequestNewInput(action);

        // The check stays visible for 2000 ms; then the request is removed and the listener
        // finished on the thread pool.
        Task.Delay(2000).ContinueWith(task =>
        {
            Logic.RemoveRequest(action);
            Logic.FinishUserActionListener();
        }, TaskScheduler.Default);
    }
}
