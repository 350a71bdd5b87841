/*
 * Sets the auto-login flag only when the login action is an AuthenticationLoginAction; any other
 * login action is left untouched, so callers can pass any login action.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions
{
    public static class AutoLoginExtensions
    {
        public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
        {
            if (action is AuthenticationLoginAction authenticationLoginAction)
            {
                authenticationLoginAction.AutoLoginOngoing = autoLoginOngoing;
            }
        }
    }
}
