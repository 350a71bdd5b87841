/*
 * Applies profile configuration updates on a background task while keeping only one action open.
 * Consume keeps the latest update; the first one creates a ProfileConfigurationUpdateAction, and
 * later ones replace the pending update in place. Each call to Process starts the apply once and
 * then checks the task. If it is still running, the action is enqueued again. On success the
 * request is removed, unless a newer update arrived meanwhile. On failure an error is shown and
 * new input is requested.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class ProfileConfigurationUpdateHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Latest update received; not null while an update request is open.
    /// </summary>
    private ProfileConfigurationUpdateConsumable? _profileConfigurationUpdate;
    /// <summary>
    /// The update the running task took, compared after success to tell whether a newer one has
    /// arrived.
    /// </summary>
    private ProfileConfigurationUpdateConsumable? _appliedConfigurationUpdate;
    /// <summary>
    /// Apply in flight; null before the first start and after each finish.
    /// </summary>
    private Task? _applyConfigurationTask;

    public ProfileConfigurationUpdateHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override void Consume(IConsumable consumable, ConsumableProperties props)
    {
        if (consumable is not ProfileConfigurationUpdateConsumable configurationUpdate)
            return;

        switch (_profileConfigurationUpdate)
        {
            case null:
                // Initiate first action
                Log.Info("Creating update profile configuration action");
                _profileConfigurationUpdate = configurationUpdate;
                RequestAction(new ProfileConfigurationUpdateAction(), props);
                break;
            default:
                Log.Debug("Updating existing update profile configuration action");
                _profileConfigurationUpdate = configurationUpdate;

                // No need for new request, the already existing request will get updated with a new plan
                break;
        }
    }


    public override void Process(IUserAction action)
    {
        if (action is not ProfileConfigurationUpdateAction updateAction) return;
        if (_profileConfigurationUpdate == null)
        {
            // Fail safe catch
            return;
        }

        // The ??= starts only one task, so later Process calls check the same task instead of
        // starting another.
        _applyConfigurationTask ??= Task.Run(async () =>
        {
            Log.Info("Trigger profile configuration update");
            _appliedConfigurationUpdate = _profileConfigurationUpdate;
            await _appliedConfigurationUpdate.ApplyProfileConfigurationAsync();
            updateAction.ErrorMessage = null;
        });

        if (_applyConfigurationTask.IsCompletedSuccessfully)
        {
            Log.Info("Profile configuration update successfully applied");
            _applyConfigurationTask = null;
            if (_appliedConfigurationUpdate != _profileConfigurationUpdate)
            {
                // A newer update arrived while applying; the request stays for it
                Logic.RequestNewInput(updateAction);
                return;
            }
            // Clearing this lets the next Consume create a new action.
            _profileConfigurationUpdate = null;
            Logic.RemoveRequest(updateAction);
        }
        else if (_applyConfigurationTask.IsFaulted || _applyConfigurationTask.IsCanceled)
        {
            // A faulted task's Exception is an AggregateException, and its inner exception holds
            // the real error. A cancelled task has no Exception, so exc is null and the log says
            // "Unknown reason".
            var exc = _applyConfigurationTask.Exception?.InnerException ?? _applyConfigurationTask.Exception;
            // Only an ErrorMessageException has its text shown to the user. Any other exception,
            // or none, gets the generic contact-admin message.
            var errorMessage = exc is ErrorMessageException
                ? $"{DisplayMessages.InvalidConfigurationUpdate}: {exc.Message}"
                : DisplayMessages.InvalidConfigurationUpdateContactAdmin;
            Log.Error("Failed to apply profile configuration: " + (exc?.Message ?? "Unknown reason"));

            updateAction.ErrorMessage = new ErrorMessage(errorMessage);
            // Clearing the task means the next Process starts a fresh attempt with whatever update
            // is current by then.
            _applyConfigurationTask = null;
            Logic.RequestNewInput(updateAction);
        }
        else
        {
            // Task is still running, wait some more
            Logic.EnqueueAction(updateAction);
        }
    }
}
