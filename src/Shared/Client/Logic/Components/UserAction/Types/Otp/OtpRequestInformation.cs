/*
 * Describes one OTP validation request: the remedy, the entered code, the server state, the
 * timeout, and flags for push, FIDO2 and sending the password. Only Otp can change after
 * construction. Because this is a struct, assigning it copies it, so setting Otp on a copy leaves
 * the original unchanged.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public struct OtpRequestInformation
    {
        public RemedyProperties RemedyProperties { get; }
        public string Otp { get; set; }
        public string State { get; }
        public int Timeout { get; }
        public bool Push { get; }
        public bool FIDO2 { get; }
        public bool SendPassword { get; }

        public OtpRequestInformation(
            RemedyProperties remedyProperties,
            string otp,
            string state,
            int timeout,
            bool push,
            bool fido2,
            bool sendPassword)
        {
            RemedyProperties = remedyProperties;
            Otp = otp;
            State = state;
            Timeout = timeout;
            Push = push;
            FIDO2 = fido2;
            SendPassword = sendPassword;
        }

        /// <summary>
        /// Leaves out the OTP and the flags, so the entered code never appears in the resulting
        /// text.
        /// </summary>
        public override string ToString()
        {
            return
                $"RemedyProperties: '{RemedyProperties}', State: '{State}', Timeout: '{Timeout}'";
        }
    }
}
