/*
 * Holds the credential a user supplies to answer a remedy, together with the remedy properties it
 * belongs to. Each static factory fills the remedy properties and exactly one credential field:
 * the password, SAML token, signed data or ID token. All other credential fields stay null, so the
 * populated field shows which kind of credential was given.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; }
        public string Password { get; set; }
        public string SamlToken { get; set; }
        public string IdToken { get; set; }
        public string AccessToken { get; set; }
        public SignedData SignedData { get; set; }


        public static EnterPasswordInfo Credentials(RemedyProperties remedyProperties, string password)
        {
            return new EnterPasswordInfo { Password = password, RemedyProperties = remedyProperties };
        }

        public static EnterPasswordInfo Saml(RemedyProperties remedyProperties, string samlToken)
        {
            return new EnterPasswordInfo { SamlToken = samlToken, RemedyProperties = remedyProperties };
        }

        public static EnterPasswordInfo Certificate(RemedyProperties remedyProperties, SignedData signedData)
        {
            return new EnterPasswordInfo { SignedData = signedData, RemedyProperties = remedyProperties };
        }

        public static EnterPasswordInfo Oidc(RemedyProperties remedyProperties, string idToken)
        {
            return new EnterPasswordInfo { IdToken = idToken, RemedyProperties = remedyProperties };
        }

        /// <summary>
        /// Prints only the remedy properties, so no password, token or signed data appears in the
        /// text.
        /// </summary>
        public override string ToString()
        {
            return $"[ClaimSuffix: '{RemedyProperties}']";
        }
    }
}
