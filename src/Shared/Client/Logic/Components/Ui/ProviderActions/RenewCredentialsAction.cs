/*
 * Renewal action of type renewCredentials. Its writable Password property is not set by the
 * constructor.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewCredentialsAction : RenewUserAction
    {
        public string Password { get; set; }

        public RenewCredentialsAction(string message, string source) : base(message, source)
        {
        }

        public override string Type => "renewCredentials";
    }
}
