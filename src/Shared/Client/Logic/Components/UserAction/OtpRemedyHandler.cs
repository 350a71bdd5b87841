/*
 * Handles OTP remedies: each RemedyOtp becomes an OtpAction whose seed is set up when the action
 * is initiated. Typed codes are checked in Process through HandleOtpResult. Push approvals run on
 * a background task started at activation and are collected by HandlePushResult, while FIDO2
 * actions finish through the state-change handling of this partial class. Validation errors are
 * written onto the action, which is sent back for new input. ValidateOtp and the Guid overload of
 * InitializeOtpSeed are virtual so MfaRenewalHandler can swap the backend.
 */
using System;
using Shared.Debug;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.UserAction;

public partial class OtpRemedyHandler : UserActionLifeCycleHandler
{
    public OtpRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    protected override void InitiateAction(IUserAction action)
    {
        if (!InitializeOtpSeed(action as OtpAction))
        {
            RemoveCancelledAction(action);
        }
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is RemedyOtp remedyOtp)
        {
            var remedy = new OtpAction(remedyOtp.ActionIdentifier, remedyOtp.Message, remedyOtp.RemedyProperties, remedyOtp.GroupId);
            RequestAction(remedy, props);
        }
    }

    protected bool InitializeOtpSeed(OtpAction action)
    {
        if (InitializeOtpSeed(action.RemedyProperties.ProviderId, out IOtpSeed seed))
        {
            // The seed is needed to fill the placeholders, so the shown text is rebuilt from
            // OriginalMessage on every initialization, including after a RADIUS reinitialization.
            action.Message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(action.OriginalMessage, seed);
            action.Initializing = false;
            seed.InitializeAction(action, this);
            if (action.IsFido2 && Logic.Fido2Handler.IsNull() && action.GroupIds.Count == 0)
            {
                action.NotSupported = true;
            }
            Logic.RequestNewInput(action, false);
            return true;
        }

        return false;
    }

    protected virtual bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
    {
        return Logic.InitializeOtpSeed(providerId, out otpSeed);
    }

    internal void RequestNewInput(OtpAction action)
    {
        Logic.RequestNewInput(action, action.Processing);
    }

    private void HandleOtpResult(OtpAction action)
    {
        var otpInfo = new OtpRequestInformation(action.RemedyProperties, action.Otp, action.RadiusState, action.Timeout, push: false, fido2: false, false);
        try
        {
            ValidateOtp(otpInfo, action, () => false);
            ShowSuccessfulFeedback(action);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            action.ExtraErrorMessage = e.ExtraErrorMessage;
            Logic.RequestNewInput(action, false);
        }
        catch (RadiusReinitializeException reinitEx)
        {
            action.ExtraErrorMessage = new ErrorMessage(reinitEx.ExtraMessage);

            if (InitializeOtpSeed(action))
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
            }
            else
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }

            Logic.RequestNewInput(action, false);
        }
    }

    protected virtual void ValidateOtp(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled)
    {
        Logic.ValidateOtp(otpInfo, isCanceled);
    }

    private void ResetConnection()
    {
        Logic.ResetConnection();
    }

    private void HandlePushResult(OtpAction action)
    {
        // Only a finished, uncancelled push is collected here; a running or cancelled task is left
        // alone.
        if (action.PushTask == null || action.PushTask.Canceled || !action.PushTask.HasResult)
        {
            return;
        }
        try
        {
            // Wait rethrows the task's failure as an AggregateException. Handle below swallows
            // ErrorMessageException entries and rethrows any others in a new AggregateException.
            action.PushTask.Task.Wait();
            ShowSuccessfulFeedback(action);
        }
        catch (AggregateException e)
        {
            e.Handle(ex =>
            {
                if (ex is ErrorMessageException errorEx)
                {
                    action.ErrorMessage = errorEx.ErrorMessage;
                    action.ExtraErrorMessage = errorEx.ExtraErrorMessage;
                    action.Processing = false;
                    RequestNewInput(action);
                    return true;
                }

                return false;
            });
        }
        finally
        {
            // PushTask is cleared in every case, which lets OnUserInput start a retry, since it
            // refuses while PushTask is set.
            action.PushTask = null;
        }
    }
    /// <summary>
    /// Events are reset first, so calling this again, as OnUserInput does, replaces the handlers
    /// rather than adding to them.
    /// </summary>
    internal void StartOtpTask(OtpAction action)
    {
        action.ResetEvents();

        action.OnActivate += () =>
        {
            var existingTask = action.PushTask;
            if (existingTask != null && !existingTask.Canceled && !existingTask.HasResult)
            {
                // Just wait for existing task to finish.
                return;
            }

            PushOtpTask pushTask = new PushOtpTask();
            // The push is validated off the calling thread. The cancel predicate reads
            // pushTask.Canceled, so deactivation or cancel can stop it.
            pushTask.Task = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var otpInfo = new OtpRequestInformation(action.RemedyProperties, "push", null, action.Timeout, push: true, fido2: false, action.SendPassword);
                    ValidateOtp(otpInfo, action, () => pushTask.Canceled);
                }
                finally
                {
                    // A cancelled task never sets HasResult or re-queues the action, so
                    // HandlePushResult ignores it. Otherwise the action is queued back even when
                    // validation threw, and the exception stays on the task for HandlePushResult.
                    if (!pushTask.Canceled)
                    {
                        pushTask.HasResult = true;
                        Logic.EnqueueAction(action);
                    }
                }
            });
            action.PushTask = pushTask;
        };
        action.OnDeactivate += () =>
        {
            if (!action.Dismissable)
            {
                // Do not reset for new input
                return;
            }

            var existingTask = action.PushTask;
            if (existingTask != null)
            {
                // Marking the old task cancelled drops its later completion, and then the
                // connection is reset.
                existingTask.Canceled = true;
            }

            action.PushTask = null;
            ResetConnection();
        };
        action.OnUserInput += () =>
        {
            if (action.PushTask != null)
            {
                Log.Info("Received retry while push is still running?");
                return;
            }
            StartOtpTask(action);
            action.Processing = true;
            RequestNewInput(action);
        };
        action.OnCancel += () =>
        {
            // With no push running, cancel removes the action. Otherwise it only stops the push
            // and returns the action to input.
            if (action.PushTask == null)
            {
                Logic.RemoveRequest(action);
                return;
            }
            action.PushTask.Canceled = true;
            action.Processing = false;
            RequestNewInput(action);
            action.PushTask = null;
        };
    }

    public override void Process(IUserAction action)
    {
        // Since is binds tighter than !=, this compares Prioritized with whether this is an
        // MfaRenewalHandler. A plain handler therefore processes only non-prioritized actions, and
        // MfaRenewalHandler only prioritized ones.
        if (action.Prioritized != this is MfaRenewalHandler)
        {
            return;
        }

        if (action is OtpAction otpAction)
        {
            if (otpAction.IsPush)
            {
                HandlePushResult(otpAction);
            }
            else if (!otpAction.IsFido2)
            {
                HandleOtpResult(otpAction);
            }
        }
    }
}
