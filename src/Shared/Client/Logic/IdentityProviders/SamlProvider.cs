namespace Shared.Client.Logic.IdentityProviders
{
    public class SamlProvider : IdentityProvider
    {
        public string SamlToken { get; set; }

        public override bool RequireUiAction => true;

        public override void DiscardToken(bool failed = false)
        {
            SamlToken = null;
        }
    }
}
