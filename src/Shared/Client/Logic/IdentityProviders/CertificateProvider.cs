/*
 * Holds a certificate-based identity and builds the signed payload sent at login. CreateSignedData
 * signs the certificate's UTC time with an optional PIN and caches the result in SignedData, which
 * DiscardToken clears again. SignedData and RenewalPin are kept out of JSON, so only the
 * certificate and its priorities are stored with the provider. CreateLoginHandler passes this same
 * instance to the certificate login handler in two argument positions.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    public class CertificateProvider : IdentityProvider
    {
        [JsonIgnore]
        public SignedData SignedData { get; set; }

        public SecureCertificate SecureCertificate { get; set; }

        [JsonIgnore]
        public SecureString RenewalPin { get; set; }

        public List<CertificatePrioritiesContract> CertificatePriorities { get; set; }

        public SmartCardProperties GetSmartCardProperties() => SecureCertificate.GetSmartCardProperties();

        public SignedData CreateSignedData(SecureString pin)
        {
            // Without a certificate the cached signature is cleared so an old one cannot be
            // reused, and null is returned, which ProviderHandler.RenewToken counts as a failed
            // renewal.
            if (SecureCertificate == null)
            {
                SignedData = null;
                return null;
            }

            // The same byte array is both encoded as Data and signed, so Signature can be checked
            // against Data with the certificate sent alongside.
            var data = SecureCertificate.GetUtcTime();
            SignedData = new SignedData
            {
                Certificate = Convert.ToBase64String(SecureCertificate.FetchDer()),
                Data = Convert.ToBase64String(data),
                Signature = Convert.ToBase64String(SecureCertificate.SignData(data, pin))
            };
            return SignedData;
        }

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectCertificateLoginHandler(actionCenter, appSettings, controllerLoginApi, this, settingsManager,
                secureStorage, loginData, this);
        }

        /// <summary>
        /// The failed flag is ignored; only the cached signature is dropped, while the certificate
        /// and RenewalPin stay.
        /// </summary>
        public override void DiscardToken(bool failed = false)
        {
            SignedData = null;
        }
    }
}
