/*
 * Declares the disposable login API over a controller. It can check or perform controller
 * initialization, log in, and log in with an on-boarding OTP. It can also start an on-boarding OTP
 * seed, look up provider details, clean up and reset the connection.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using System;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    public interface IControllerLoginApi : IDisposable
    {
        Boolean IsControllerInitialized();

        /// <summary>
        /// Takes the controller URL, the expected and next CA fingerprints and a provider name, and
        /// returns the resolved identity provider, a new certificate and that certificate's
        /// fingerprint through out parameters.
        /// </summary>
        void InitializeController(ControllerUrl controllerUrl,
                                  String caFingerprint,
                                  String identityProviderName,
                                  string nextCaFingerprint,
                                  out IdentityProvider identityProvider,
                                  out String newCertificate,
                                  out String newCertificateFingerprint);

        void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);

        /// <summary>
        /// isCanceled is passed as a callback rather than a flag, so cancellation can be checked
        /// while the login is running.
        /// </summary>
        void LoginWithOnBoardingOtp(LoginData loginData, string otp, Func<Boolean> isCanceled);

        IOtpSeed InitializeOnBoardingOtpSeed();

        void CleanUp();

        ProviderNameObject GetProviderDetails(String providerName);

        void ResetConnection();
    }
}
