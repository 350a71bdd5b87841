/*
 * Base handler used as is for certificate and credential providers and extended by SamlHandler and
 * OidcHandler. RenewToken returns true only when renewal needs no user input, which is certificate
 * signing succeeding or a stored password existing, and it never calls onTokenReceived. The two
 * action factories choose the UI action that matches the provider kind and, for certificates,
 * whether a PIN is needed.
 */
using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Extensions;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class ProviderHandler : IAutoAuth
    {
        private const string RenewMessage = "Your sign-in expires soon. Sign in again to stay connected.";

        public IdentityProvider Provider { get; }

        protected bool IsRemedy { get; }

        /// <summary>
        /// A certificate provider with a null SecureCertificate does not match the property
        /// pattern, so AutoAuth is then false.
        /// </summary>
        public bool AutoAuth => Provider is CertificateProvider { SecureCertificate.RequiresPin: false };

        public ProviderHandler(IdentityProvider provider, bool isRemedy)
        {
            Provider = provider;
            IsRemedy = isRemedy;
        }

        public virtual bool RenewToken(Action onTokenReceived, Guid? liveAppInstance = null, bool switchUser = false,
            bool autoLogin = false)
        {
            return Provider switch
            {
                CertificateProvider certificateProvider => certificateProvider.CreateSignedData(certificateProvider.RenewalPin) != null,
                CredentialProvider credentialProvider => !string.IsNullOrEmpty(credentialProvider.Credentials?.Password),
                _ => false
            };
        }

        public virtual void CleanUp()
        {
            if (Provider is CertificateProvider certificateProvider)
            {
                // The PIN is disposed and cleared so it does not outlive the session.
                certificateProvider.RenewalPin?.Dispose();
                certificateProvider.RenewalPin = null;
            }
        }

        public RenewUserAction CreateRenewAction()
        {
            // The PIN case has to stay before the general certificate case, which would otherwise
            // match first; base providers and credentials fall to the last arm.
            return Provider switch
            {
                SamlProvider => new RenewSamlTokenAction(Provider.Name, RenewMessage, Provider.Name),
                OidcProvider => new RenewOidcTokenAction(Provider.Name, RenewMessage, Provider.Name),
                CertificateProvider { SecureCertificate.RequiresPin: true } => new RenewCertificatePinAction(RenewMessage, Provider.Name),
                CertificateProvider => new RenewCertificateAction(RenewMessage, Provider.Name),
                _ => new RenewCredentialsAction(RenewMessage, Provider.Name)
            };
        }

        public UserAction CreateEnterPasswordAction(string id, string message, RemedyProperties remedyProperties, string groupId)
        {
            return Provider switch
            {
                SamlProvider or OidcProvider => new EnterPasswordExternalAction(id, Provider.Name, message, remedyProperties, groupId),
                CertificateProvider { SecureCertificate.RequiresPin: true } certificateProvider =>
                    new EnterPasswordCertificatePinAction(id, message, remedyProperties,
                        pin => certificateProvider.CreateSignedData(pin.ToSecureString()), groupId),
                CertificateProvider certificateProvider =>
                    new EnterPasswordCertificateAction(id, message, remedyProperties,
                        () => certificateProvider.CreateSignedData(null), groupId),
                _ => new EnterPasswordCredentialsAction(id, message, remedyProperties, groupId)
            };
        }
    }
}
