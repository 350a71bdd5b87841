/*
 * UI action for a second-factor step that can be a typed code, a push approval or a FIDO2 key,
 * with optional secret, barcode and URL data. Type derives the UI identifier from the IsFido2,
 * Fido2PinRequired and IsPush flags. StopTask ends a running push task or FIDO2 wait, and
 * RemoveErrorMessage clears both error slots.
 */
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class OtpAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        public string OriginalMessage { get; }
        public string InputType { get; set; }
        public string Secret { get; set; }
        public string Barcode { get; set; }
        public string OtpUrl { get; set; }
        public string RadiusState { get; set; }
        public int Timeout { get; set; }
        public bool IsPush { get; set; }
        public bool IsFido2 { get; set; }
        public bool Fido2PinRequired { get; set; }
        public bool SendPassword { get; set; }
        public PushOtpTask PushTask { get; set; }
        public ErrorMessage ExtraErrorMessage { get; set; }
        public string Fido2Pin { get; set; }
        public string Otp { get; set; }

        /// <summary>
        /// remedyProperties must not be null, because its DisplayName is read for the base
        /// constructor. OriginalMessage keeps the message exactly as passed in, separate from
        /// Message.
        /// </summary>
        public OtpAction(string id, string message, RemedyProperties remedyProperties, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
            OriginalMessage = message;
            Initializing = true;
        }

        public override string ToString()
        {
            // Leaves out Otp, Fido2Pin and Secret.
            return $"Message: {Message}, RemedyProperties: {RemedyProperties}, RadiusState: {RadiusState}";
        }

        public override void RemoveErrorMessage()
        {
            base.RemoveErrorMessage();
            // ExtraErrorMessage is cleared as well, so no error of either kind remains.
            ExtraErrorMessage = null;
        }

        public void StopTask()
        {
            // For push, cancelling only sets the Canceled flag on the task; Cancel() is called
            // only for FIDO2.
            if (PushTask != null)
            {
                PushTask.Canceled = true;
            }

            if (IsFido2)
            {
                Cancel();
            }
        }

        public override string Type
        {
            get
            {
                // FIDO2 takes precedence over push. With IsFido2 and IsPush both true the result
                // is "mfaFido2", or "mfaFido2Pin" when a PIN is required; with neither flag it is
                // "mfaCode".
                if (IsFido2)
                {
                    return Fido2PinRequired ? "mfaFido2Pin" : "mfaFido2";
                }
                return IsPush ? "mfaPush" : "mfaCode";
            }
        }
    }
}
