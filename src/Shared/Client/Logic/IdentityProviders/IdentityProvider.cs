/*
 * Base identity provider type, written to and read from JSON with a type discriminator for each
 * subclass, plus a factory from the controller's provider contract. By default it needs no UI
 * action, has no cookie key, ignores DiscardToken and throws from CreateLoginHandler, so only
 * subclasses that override it can sign in.
 */
using System;
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// The JSON discriminator is separate from the Type property; each subclass uses its Type
    /// constant as discriminator and the base class uses "IdentityProvider".
    /// </summary>
    [JsonDerivedType(typeof(IdentityProvider), "IdentityProvider")]
    [JsonDerivedType(typeof(CredentialProvider), CredentialsType)]
    [JsonDerivedType(typeof(CertificateProvider), CertificateType)]
    [JsonDerivedType(typeof(SamlProvider), SamlType)]
    [JsonDerivedType(typeof(OidcProvider), OidcType)]
    public class IdentityProvider
    {
        public const string CredentialsType = "Credentials";
        public const string CertificateType = "Certificate";
        public const string SamlType = "Saml";
        public const string OidcType = "Oidc";

        public string Name { get; init; }

        /// <summary>
        /// Defaults to Credentials when a provider is created without a type.
        /// </summary>
        public string Type { get; init; } = CredentialsType;

        public virtual bool RequireUiAction => false;

        public virtual string CreateDistinguishedOnBoardingCookieKey() => null;

        public virtual void DiscardToken(bool failed = false)
        {
        }

        public virtual ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            throw new NotSupportedException($"Identity provider '{Name}' of type '{Type}' cannot be used to sign in.");
        }

        public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
        {
            // Each kind copies only its own contract fields; an unknown or null type yields a
            // CredentialProvider with Type forced to "Credentials", while the other arms copy the
            // contract's type.
            return contract.Type switch
            {
                CertificateType => new CertificateProvider { Name = contract.Name, Type = contract.Type, CertificatePriorities = contract.CertificatePriorities },
                SamlType => new SamlProvider { Name = contract.Name, Type = contract.Type, RedirectUrl = contract.RedirectUrl },
                OidcType => new OidcProvider { Name = contract.Name, Type = contract.Type },
                _ => new CredentialProvider { Name = contract.Name, Type = CredentialsType }
            };
        }
    }
}
