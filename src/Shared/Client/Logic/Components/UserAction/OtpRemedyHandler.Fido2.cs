/*
 * Drives an OtpAction backed by a FIDO2 authenticator through the Fido2Handler held by Logic.
 * StartFido2OtpTask wires the action's UI events. Activation starts the handler and subscribes to
 * its state changes, deactivation or cancel stops it and unsubscribes, and user input passes the
 * PIN along. Each state change updates the action. On success, the handler's result is validated
 * as the OTP through ValidateOtp, and the handler is cleaned up afterwards whatever the outcome.
 */
using Shared.Debug;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

public partial class OtpRemedyHandler
{
    private Fido2Handler Fido2Handler => Logic.Fido2Handler;

    internal void StartFido2OtpTask(OtpAction action, FIDO2Otp fido2Request)
    {
        action.Processing = false;
        action.ResetEvents();
        action.OnUserInput += () =>
        {
            Log.Info("Got FIDO2 remedy user input.");
            action.Processing = false;
            Fido2Handler.Pin = action.Fido2Pin;
        };
        action.OnActivate += () =>
        {
            Log.Info("Activating FIDO2 remedy.");
            Fido2Handler.Initiate(fido2Request);
            // Delegates made from the same local function compare equal, so the -= in the
            // deactivate and cancel handlers removes this subscription.
            Fido2Handler.OnStateChange += OnFido2StateChange;
        };
        action.OnDeactivate += () =>
        {
            Log.Info("Deactivating FIDO2 remedy.");
            Fido2Handler.Cancel();
            Fido2Handler.OnStateChange -= OnFido2StateChange;
        };
        action.OnCancel += () =>
        {
            Log.Info("Cancelling FIDO2 remedy.");
            Fido2Handler.Cancel();
            Fido2Handler.OnStateChange -= OnFido2StateChange;
            Logic.RemoveRequest(action);
        };
        return;
        void OnFido2StateChange() => HandleFido2StateChange(action);
    }

    private void HandleFido2StateChange(OtpAction action)
    {
        // This is cleared on every change so the PIN field shows only while the status is
        // PinRequired.
        action.Fido2PinRequired = false;
        switch (Fido2Handler.Status)
        {
            case Fido2Status.PinRequired:
                action.Fido2PinRequired = true;
                action.ErrorMessage = null;
                break;
            case Fido2Status.Success:
                LoginWithOtp(action);
                break;
            case Fido2Status.WaitingForAuthenticator:
            case Fido2Status.Error:
                action.ErrorMessage = new ErrorMessage(Fido2Handler.Error);
                break;
            case Fido2Status.Inactive:
            default:
                break;
        }

        // This runs for every status, including after a success or a failed login, so the UI
        // always gets the updated action.
        RequestNewInput(action);
    }

    private void LoginWithOtp(OtpAction action)
    {
        try
        {
            var otpInfo = new OtpRequestInformation(action.RemedyProperties, Fido2Handler.Result, null, action.Timeout, push: false, fido2: true, action.SendPassword);
            ValidateOtp(otpInfo, action, Fido2Handler.IsCanceled);
            ShowSuccessfulFeedback(action);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = new ErrorMessage(e.Message);
            RequestNewInput(action);
        }
        finally
        {
            Fido2Handler.Cleanup();
        }
    }
}
