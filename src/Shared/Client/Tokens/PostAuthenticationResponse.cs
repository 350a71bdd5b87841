using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    public class PostAuthenticationResponse
    {
        public PasswordWarningContract? PasswordWarning { get; set; }
    }
}
