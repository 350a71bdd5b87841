using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders
{
    public class CertificateProvider : IdentityProvider
    {
        public SignedData SignedData { get; set; }

        public override void DiscardToken(bool failed = false)
        {
            SignedData = null;
        }
    }
}
