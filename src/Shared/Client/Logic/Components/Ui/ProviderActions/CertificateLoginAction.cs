/*
 * Login action for signing in with a certificate. It holds the available certificates, the chosen
 * one and the PIN state shown in the UI. SetCertificateThumbprint picks the certificate and marks
 * the PIN for clearing when the choice changes. SetCancelPin abandons PIN entry, and
 * ServiceResponse submits without reading any configuration.
 */
using System.Collections.Generic;
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CertificateLoginAction : AuthenticationLoginAction
    {
        public List<SecureCertificate> Certificates { get; set; }
        public SecureCertificate SelectedCertificate { get; set; }
        public bool UsePinCaching { get; set; }
        public SecureString Pin { get; set; }
        public bool ShowPinUi { get; set; }
        public bool CancelPinUi { get; set; }
        public bool CleanPin { get; set; }
        public bool Refresh { get; set; }

        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            var previousCertId = SelectedCertificate?.Id;
            // The lookup compares Id with the thumbprint. The selection becomes null when
            // Certificates is null or no certificate matches.
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);

            // Any change of Id sets CleanPin, including a change to or from null. For example, "A"
            // followed by an unknown thumbprint gives null, which differs from "A", so the flag is
            // set; it is never reset here.
            if (previousCertId != SelectedCertificate?.Id)
            {
                CleanPin = true;
            }
        }

        public void SetCancelPin()
        {
            Pin = null;
            CancelPinUi = true;
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            Submit();
        }
    }
}
