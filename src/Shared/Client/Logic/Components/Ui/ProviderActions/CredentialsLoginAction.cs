/*
 * Username and password login action.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            // Fills the username and password from the configuration manager's credentials,
            // leaving both null when there are none. It then turns RememberMe on and
            // stored-credential use off before submitting.
            var credentials = configurationManager.GetCredentials();
            Username = credentials?.Username;
            Password = credentials?.Password;
            RememberMe = true;
            UseStoredCredentials = false;
            Submit();
        }
    }
}
