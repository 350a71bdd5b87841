/*
 * Runs certificate login: it lists authentication certificates from secure storage, sorted by
 * priorities that come from the controller's provider details, and preselects one for the login
 * action. On input, it either refreshes that list or settles on a certificate. It then reads the
 * smart card properties to decide whether a PIN is needed, signs data with the PIN, and calls the
 * base Login. Every failure puts an error (or nothing) on the action and calls RequestNewInput so
 * the user can try again. _certificates and _certificatePriorities are loaded in DefaultActionData
 * or on refresh and are read by HandleInput, so one of those must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        private readonly CertificateProvider _provider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly CertificateProvider _certificateProvider;
        /// <summary>
        /// Last loaded certificate list; the service path in HandleInput filters this list rather
        /// than reloading it.
        /// </summary>
        private List<SecureCertificate> _certificates = new List<SecureCertificate>();
        /// <summary>
        /// Starts as the certificate provider's priorities and may be null, in which case
        /// DefaultActionData fetches them from the controller.
        /// </summary>
        private List<CertificatePrioritiesContract> _certificatePriorities;

        public ConnectCertificateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi loginApi, CertificateProvider provider, ISettingsManager settingsManager, 
            ISecureStorage secureStorage, LoginData loginData, CertificateProvider certificateProvider)
            : base(actionCenter, appSettings, loginApi, loginData, new CertificateAuthenticationDisplayMessages())
        {
            _provider = provider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _certificatePriorities = _certificateProvider.CertificatePriorities;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Service mode always auto-logs-in; otherwise the caller's flag and the AutoSaml
            // setting must both be true.
            if (_settingsManager.IsService)
            {
                return true;
            }

            return allowAutoLogin && AppSettings.AutoSaml;
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
        }

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            // Fetched only when nothing was loaded; a refresh always fetches again.
            _certificatePriorities ??= GetCertificatePriorities();

            // On a load error the action keeps its previous Certificates and gets only the error
            // message.
            _certificates = GetCertificates(out var error);
            if (error != null)
            {
                action.ErrorMessage = error;
            }
            else
            {
                action.Certificates = _certificates;

                // Reselects the certificate the provider last used, matched by Id, and writes that
                // match (or null) back to the provider.
                var selectedCert = _certificates.Find(cert => cert.Id == _provider.SecureCertificate?.Id);
                action.SelectedCertificate = selectedCert;
                _certificateProvider.SecureCertificate = selectedCert;
                if (_settingsManager.PinCaching)
                {
                    action.UsePinCaching = true;
                    // Prefills the cached PIN of the restored certificate; it stays null when no
                    // certificate was restored.
                    action.Pin = _certificateProvider.SecureCertificate?.FetchCertificatePin();
                }

                if (selectedCert == null)
                {
                    // The fallback choice is set only on the action, not on the provider, until
                    // the user submits.
                    action.SelectedCertificate = FindDefaultCertificate(_certificates);
                }
            }
        }

        /// <summary>
        /// Find the default certificate to connect with.
        /// </summary>
        private SecureCertificate FindDefaultCertificate(List<SecureCertificate> secureCertificates)
        {
            // Choice order: first certificate matching a priority, then the first smart card
            // reader certificate, then the first in the list; an empty list gives null.
            var firstPrioritizedCertificate = secureCertificates.GetFirstPrioritizedCertificate(_certificatePriorities);
            if (firstPrioritizedCertificate == null)
            {
                 firstPrioritizedCertificate = secureCertificates.Find(cert =>
                     cert.Purpose == SecureCertificatePurpose.SmartCardReader);
            }

            return firstPrioritizedCertificate ?? secureCertificates.FirstOrDefault();
        }

        protected override void HandleInput(CertificateLoginAction action)
        {
            // A refresh reloads priorities and certificates and prompts again without logging in;
            // the current selection is kept only if its Id is still in the new list.
            if (action.Refresh)
            {
                action.Refresh = false;
                _certificatePriorities = GetCertificatePriorities();
                // Load errors are dropped here; on failure the list is empty and the selection
                // falls back to null.
                _certificates = GetCertificates(out _);
                if (!_certificates.Exists(cert => action.SelectedCertificate?.Id == cert.Id))
                {
                    action.SelectedCertificate = FindDefaultCertificate(_certificates);
                }
                action.Certificates = _certificates;
                RequestNewInput(action, false);
            }
            else
            {
                if (_settingsManager.IsService)
                {
                    // Service mode ignores the UI selection and picks by the configured name,
                    // compared case-insensitively; with no name configured, the provider keeps its
                    // current certificate.
                    var preferredCertificate = _settingsManager.PreferredAuthenticationCertificateName;
                    if (!string.IsNullOrEmpty(preferredCertificate))
                    {
                        var filteredCertificates = _certificates
                            .Where(cert => string.Equals(cert.Name, preferredCertificate,
                                StringComparison.CurrentCultureIgnoreCase)).ToList();
                        _provider.SecureCertificate = filteredCertificates.GetFirstPrioritizedCertificate(_certificatePriorities) ?? filteredCertificates.FirstOrDefault();
                    }
                }
                else
                {
                    _provider.SecureCertificate = action.SelectedCertificate;
                }

                if (_provider.SecureCertificate == null)
                {
                    Log.Info("No authentication certificate found.");
                    action.Pin = null;
                    action.ErrorMessage = new ErrorMessage("No authentication certificate found.");
                    RequestNewInput(action, false);
                    return;
                }

                // CleanPin clears the cached PIN before signing, so a wrong cached PIN is not
                // reused.
                if (action.CleanPin)
                {
                    _certificateProvider.SecureCertificate?.RemoveCertificatePin();
                }

                action.UsePinCaching = _settingsManager.PinCaching;
                // With caching off, a ShowPinUi flag left from an earlier round is cleared here,
                // and the PIN check below may raise it again.
                if (!action.UsePinCaching && action.ShowPinUi)
                {
                    action.ShowPinUi = false;
                }

                SmartCardProperties smartCardProperties;
                try
                {
                    // A CryptographicException while reading the card's properties drops the PIN
                    // and shows the exception message.
                    smartCardProperties = _certificateProvider.GetSmartCardProperties();
                }
                catch (CryptographicException e)
                {
                    action.Pin = null;
                    action.ErrorMessage = new ErrorMessage(e.Message);
                    RequestNewInput(action, false);
                    return;
                }

                //Pin caching requires a pin even if it is provided with the hardware reader.
                if ((action.UsePinCaching || !smartCardProperties.HardwarePin))
                {
                    bool pinRequired = smartCardProperties.PinRequired;
                    
                    // Cancelling the PIN dialog resets the dialog flags and the PIN and prompts
                    // again without signing.
                    if (action.CancelPinUi)
                    {
                        action.Pin = null;
                        action.ShowPinUi = false;
                        action.CancelPinUi = false;
                        RequestNewInput(action, false);
                        return;
                    }

                    // The first pass with no PIN opens the dialog and waits; if the dialog is
                    // already shown and Pin is still null, the code falls through and signs with a
                    // null PIN.
                    if (pinRequired && action.Pin == null)
                    {
                        if (!action.CancelPinUi && !action.ShowPinUi)
                        {
                            action.ShowPinUi = true;
                            RequestNewInput(action, false);
                            return;
                        }
                    }
                }

                // Cleared first so that a value from an earlier attempt cannot pass the null check
                // after signing.
                _certificateProvider.SignedData = null;
                try
                {
                    _certificateProvider.CreateSignedData(action.Pin);
                }
                catch (CryptographicException e)
                {
                    Log.Warn($"Failed to sign data using certificate: {e.Message}");
                    // A signing failure also removes the cached PIN, so the next attempt asks for
                    // it again.
                    CleanSettings();
                    action.ErrorMessage = new ErrorMessage(e.Message);
                    action.Pin = null;
                    RequestNewInput(action, false);
                    return;
                }

                // Signing returned without a result and without throwing; the user is prompted
                // again with no error message.
                if (_certificateProvider.SignedData == null)
                {
                    action.Pin = null;
                    RequestNewInput(action, false);
                    return;
                }

                try
                {
                    Login();

                    _certificateProvider.SignedData = null;
                    // StoreSettings runs before CleanUp because CleanUp disposes the PIN that
                    // StoreSettings may cache.
                    StoreSettings(action);
                    CleanUp(action);
                    Finish(LoginState.LoggingIn);
                }
                catch (OnBoardingOtpException onBoardingOtpException)
                {
                    // The onboarding OTP case still saves the provider and PIN before the OTP seed
                    // is requested.
                    StoreSettings(action);

                    LoginData.OnBoardingOtpMessage = onBoardingOtpException.OtpMessage;
                    AppSettings.Setup.UpdateIdentityProvider(_provider);

                    try
                    {
                        LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                        CleanUp(action);
                        Finish(LoginState.OnBoardingOtp);
                    }
                    catch (ErrorMessageException errorMessageException)
                    {
                        var error = errorMessageException.ErrorMessage;
                        _certificateProvider.SignedData = null;
                        action.Pin = null;
                        action.ErrorMessage = error;
                        RequestNewInput(action, false);
                    }
                }
                catch (IOErrorMessageException exception)
                {
                    // During auto-login the error is placed on the action and the exception is
                    // rethrown to the caller after requesting input.
                    if (AutoLoginOngoing)
                    {
                        action.ErrorMessage = exception.ErrorMessage;
                        action.AutoLoginOngoing = true;
                        RequestNewInput(action, true);
                        throw;
                    }

                    var error = exception.ErrorMessage;
                    _certificateProvider.SignedData = null;
                    action.Pin = null;
                    action.ErrorMessage = error;
                    RequestNewInput(action, false);
                }
                catch (ErrorMessageException errorMessageException)
                {
                    var error = errorMessageException.ErrorMessage;
                    _certificateProvider.SignedData = null;
                    action.Pin = null;
                    action.ErrorMessage = error;
                    RequestNewInput(action, false);
                }
            }
        }

        private List<CertificatePrioritiesContract> GetCertificatePriorities()
        {
            List<CertificatePrioritiesContract> certificatePriorities;
            try
            {
                var provider = FetchProviderDetails();
                // A null provider or null priorities gives an empty list, and so does any
                // exception, so this never returns null.
                certificatePriorities = provider?.CertificatePriorities ?? new List<CertificatePrioritiesContract>();
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to download additional certificate provider details: '{e.Message}'");
                certificatePriorities = new List<CertificatePrioritiesContract>();
            }

            return certificatePriorities;
        }

        /// <summary>
        /// Returns an empty list with a mapped error for the three handled exception types; any
        /// other exception propagates.
        /// </summary>
        private List<SecureCertificate> GetCertificates(out ErrorMessage error)
        {
            error = null;
            var certificates = new List<SecureCertificate>();
            try
            {
                // Sorting uses the priorities already loaded, so callers load them before calling
                // this.
                certificates = _secureStorage.FetchAuthenticationCertificates().SortCertificates(_certificatePriorities);
            }
            catch (CryptographicException e)
            {
                error = new ErrorMessage(e.Message);
                return certificates;
            }
            catch (DllNotFoundException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateLibraryError);
                return certificates;
            }
            catch (NotImplementedException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateNotSupported);
                return certificates;
            }

            return certificates;
        }

        private void StoreSettings(CertificateLoginAction action)
        {
            AppSettings.Setup.UpdateIdentityProvider(_provider);

            // The PIN is cached on the certificate only when caching is on and a PIN was entered.
            if (action.UsePinCaching && action.Pin != null)
            {
                _certificateProvider.SecureCertificate.StoreCertificatePin(action.Pin);
            }
        }

        protected override void CleanUp(CertificateLoginAction action)
        {
            // Disposes the PIN object; the action still references it afterward.
            action.Pin?.Dispose();
        }

        private void CleanSettings()
        {
            _certificateProvider.SecureCertificate.RemoveCertificatePin();
        }

        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }
    }
}
