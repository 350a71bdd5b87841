/*
 * Mirrors the auto-updater's state in a single NewClientUpdateAction. The first Complete result
 * creates the action and stores the delegate that starts the update. Later Complete, Downloading
 * and Error results only adjust that action and show it again, and they are ignored while no
 * action exists. When the user accepts, Process resets the prompt and runs the stored delegate. If
 * the delegate fails, its error is shown and the informed state is restored.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using System;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class UpdateClientHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Set together with the action on the first Complete result; Process relies on both.
    /// </summary>
    private StartUpdatingDelegate _startUpdating = null!;
    private NewClientUpdateAction _updateClientAction = null!;

    public UpdateClientHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is not UpdateClientConsumable consumable)
        {
            return;
        }

        var updateResult = consumable.UpdateResult;
        switch (updateResult.State)
        {
            case UpdateClientState.Complete:
                // With an action already present, only the link and the downloading flag change;
                // the start delegate from the first result is kept.
                if (_updateClientAction != null)
                {
                    Log.Debug("Update state 'complete'");
                    // An empty link does not overwrite a link already shown.
                    if (!string.IsNullOrEmpty(updateResult.UpdateLink))
                    {
                        _updateClientAction.UpdateLink = updateResult.UpdateLink;
                    }

                    _updateClientAction.IsDownloading = false;
                    Logic.RequestNewInput(_updateClientAction);
                    break;
                }

                Log.Debug("Update state 'complete' - create update action");
                _startUpdating = updateResult.StartUpdateAction;
                _updateClientAction = new NewClientUpdateAction
                {
                    IsInformed = true,
                    UpdateLink = updateResult.UpdateLink,
                    IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware
                };
                RequestAction(_updateClientAction, props);
                break;
            case UpdateClientState.Downloading:
                // A Downloading or Error result that arrives before the first Complete has no
                // action to update.
                if (_updateClientAction == null)
                    break;
                Log.Debug("Update state 'downloading' - create update action");
                _updateClientAction.IsDownloading = true;
                Logic.RequestNewInput(_updateClientAction);
                break;
            case UpdateClientState.Error:
                if (_updateClientAction == null)
                    break;
                Log.Debug("Update state 'error'");
                _updateClientAction.IsDownloading = false;
                Logic.RequestNewInput(_updateClientAction);
                break;
            default:
                Log.Debug("Unhandled update state: '" + Enum.GetName(typeof(UpdateClientState), updateResult.State) + "'");
                break;
        }
    }

    public override void Process(IUserAction action)
    {
        if (action is not NewClientUpdateAction)
        {
            return;
        }

        // The prompt is reset before the start, so the UI leaves the informed state while the
        // update begins.
        _updateClientAction.IsInformed = false;
        _updateClientAction.IsDownloading = false;
        Logic.RequestNewInput(_updateClientAction);
        
        Log.Info("Trigger version update");
        // The delegate returns true when the update started, and the reset prompt then stays as it
        // is. On false it supplies the error to show.
        if (_startUpdating(out var errorMessage))
        {
            return;
        }
            
        Log.Warn("Failed to start update package");
        _updateClientAction.ErrorMessage = errorMessage;
        _updateClientAction.IsInformed = true;
        _updateClientAction.IsDownloading = false;
        Logic.RequestNewInput(_updateClientAction);
    }
}
