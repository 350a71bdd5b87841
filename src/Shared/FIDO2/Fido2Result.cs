using System;

namespace Shared.FIDO2
{
    /// <summary>
    /// Action result returned from the Fido2 shim dll.
    /// </summary>
    [Flags]
    public enum Fido2ErrorCode
    {
        NoError                   =  0, // Success
        FidoErrTx                 = -1, // Error Transmitting
        FidoErrRx                 = -2, // Error Receiving
        FidoErrInternal           = -9, // Error initializing HID
        FidoErrInvalidParameter   =  2, // Invalid Parameter

        PinInvalid                = 31, // Returned when the device is locked and the client did not supply a valid PIN or sent too many bad PINS
        FidoErrInvalidCredential  = 34, // Returned if no matching credentials in the authenticator

        FidoErrNoCredentials       = 46, // returned in the eventuality of MakeCredential and AssertCredential with discoverable credentials,
                                         // when no credentials are available for the chosen RP on the authenticator.
       
        FidoErrOperationDenied     = 39, // returned  during Authenticator selection when the authenticator is explicitly rejected by the user.
        FidoErrUserActionTimeout   = 47, // Authenticator did not receive input from user within specified time, and user action timer expired
        FidoErrNotAllowed          = 48, // Request is not allowed, which shall occur if no user action is indicated

        // V1.01:  exceeded number of PIN attempt retries, another power-cycle attempt required
        FidoErrPinRequired         = 54,
        FidoErrPinInvalid          = 49,
        FidoErrPinBlocked          = 50,

        // V1.01: exceeded total number of PIN retry attempts with the pinTokens.
        //       Need to MakeCredential again to redeem a new PIN token
        FidoErrPinAuthInvalid      = 51,
        FidoErrPinAuthBlocked      = 52,
        
        FidoErrActionTimeout       = 58, 

        /// <summary>
        /// Fido2Handler creates this code itself when an operation is cancelled.
        /// </summary>
        UserCancelled              = 999 // dummy error to signify that the user cancelled the operation
    }

    /// <summary>
    /// Fido2Handler treats only WaitingForAuthenticator and PinRequired as active.
    /// </summary>
    public enum Fido2Status
    {
        Inactive = 0,
        WaitingForAuthenticator = 1,
        PinRequired = 2,
        Error = 3,
        Success = 4
    };

    /// <summary>
    /// Pairs the code the shim returned with its response text. Response is null for results that
    /// are made locally.
    /// </summary>
    public class Fido2Result
    {
        public Fido2ErrorCode ErrorCode { get; }
        public string Response { get; }

        /// <summary>
        /// A NoError result with a null or empty response does not count as success.
        /// </summary>
        public bool IsSuccess => ErrorCode == Fido2ErrorCode.NoError && !string.IsNullOrEmpty(Response);

        public Fido2Result(Fido2ErrorCode errorCode, string response)
        {
            ErrorCode = errorCode;
            Response = response;
        }
    }
}
