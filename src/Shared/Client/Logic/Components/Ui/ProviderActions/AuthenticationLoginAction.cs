/*
 * Holds the remember-me, stored-credentials and auto-login flags shared by the authentication
 * login actions.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
    {
        public bool RememberMe { get; set; }
        public bool UseStoredCredentials { get; set; }
        public bool AutoLoginOngoing { get; set; }
    }
}
