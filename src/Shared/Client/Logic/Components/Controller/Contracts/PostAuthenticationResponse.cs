namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class PostAuthenticationResponse
    {
        public PasswordWarningContract? PasswordWarning { get; set; }
    }
}
