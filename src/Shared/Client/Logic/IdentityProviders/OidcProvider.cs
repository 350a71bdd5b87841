namespace Shared.Client.Logic.IdentityProviders
{
    public class OidcProvider : IdentityProvider
    {
        public string IdToken { get; set; }

        public string AccessToken { get; set; }

        public override bool RequireUiAction => true;

        public override void DiscardToken(bool failed = false)
        {
            IdToken = null;
            AccessToken = null;
        }
    }
}
