/*
 * Renewal action of type renewCertificatePin. Its writable Pin property is not set by the
 * constructor.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewCertificatePinAction : RenewUserAction
    {
        public string Pin { get; set; }

        public RenewCertificatePinAction(string message, string source) : base(message, source)
        {
        }

        public override string Type => "renewCertificatePin";
    }
}
