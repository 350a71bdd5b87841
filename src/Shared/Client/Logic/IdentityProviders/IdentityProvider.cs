using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders
{
    public class IdentityProvider
    {
        public const string CredentialsType = "Credentials";
        public const string CertificateType = "Certificate";
        public const string SamlType = "Saml";
        public const string OidcType = "Oidc";

        public string Name { get; init; }

        public string Type { get; init; } = CredentialsType;

        public virtual bool RequireUiAction => false;

        public virtual string CreateDistinguishedOnBoardingCookieKey() => null;

        public virtual void DiscardToken(bool failed = false)
        {
        }

        public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
        {
            return contract.Type switch
            {
                CertificateType => new CertificateProvider { Name = contract.Name, Type = contract.Type },
                SamlType => new SamlProvider { Name = contract.Name, Type = contract.Type },
                OidcType => new OidcProvider { Name = contract.Name, Type = contract.Type },
                _ => new CredentialProvider { Name = contract.Name, Type = CredentialsType }
            };
        }
    }
}
