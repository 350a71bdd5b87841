/*
 * Carries a message and three callbacks for an MFA renewal: one receives the post-authentication
 * response, one requests new credentials, and one logs out when initialization fails. All are set
 * in the constructor and are read-only afterwards; the type stores them and invokes none of them.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

public class RenewalMfaConsumable : IConsumable
{
    public RenewalMfaConsumable(string message, Action<PostAuthenticationResponse> done, Action needNewCredentials,
        Action logoutOnInitializeFailed)
    {
        Message = message;
        Done = done;
        NeedNewCredentials = needNewCredentials;
        LogoutOnInitializeFailed = logoutOnInitializeFailed;
    }

    public string Message { get; }

    public Action<PostAuthenticationResponse> Done { get; }

    public Action NeedNewCredentials { get; }

    public Action LogoutOnInitializeFailed { get; }
}
