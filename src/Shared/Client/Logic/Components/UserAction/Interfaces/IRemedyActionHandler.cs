/*
 * Declares the controller-side steps behind remedy actions. These are validating an entered
 * password or an OTP, initializing OTP seeds including on-boarding ones, validating an on-boarding
 * OTP, fetching a provider by id, and resetting the connection.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Ui.Types;
using System;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    public interface IRemedyActionHandler
    {
        /// <summary>
        /// Reports the outcome as a bool, with any error message returned through the out
        /// parameter.
        /// </summary>
        bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);

        /// <summary>
        /// Returns nothing; isCanceled is a callback that can be checked for cancellation during
        /// validation.
        /// </summary>
        void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);

        bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

        ProviderNameObject FetchIdentityProviderById(Guid id);

        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);

        PostAuthenticationResponse ValidateOnBoardingOtp(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);

        void ResetConnection();
    }
}
