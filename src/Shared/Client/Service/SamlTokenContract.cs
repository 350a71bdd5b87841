/*
 * Carries a SAML token string and the username that goes with it.
 */
namespace Shared.Client.Service
{
    public class SamlTokenContract
    {
        public string Token { get; set; }

        public string Username { get; set; }
    }
}
