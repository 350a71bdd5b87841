/*
 * Renewal action of type renewCertificate that carries only the message and source passed to
 * RenewUserAction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewCertificateAction : RenewUserAction
    {
        public RenewCertificateAction(string message, string source) : base(message, source)
        {
        }

        public override string Type => "renewCertificate";
    }
}
