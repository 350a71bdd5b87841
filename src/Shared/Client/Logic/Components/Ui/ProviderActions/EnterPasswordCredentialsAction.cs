/*
 * Requests a password for a credentials provider, and the entered Password is held as a plain
 * string. remedyProperties must not be null, because its DisplayName is read for the base
 * constructor.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCredentialsAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        public string Password { get; set; }

        public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
        }

        public override string ToString()
        {
            // The password is always shown as ***, so ToString never includes its value.
            return $"{nameof(RemedyProperties)}: {RemedyProperties}, " + 
                   $"{nameof(Message)}: {Message}, " + 
                   $"{nameof(Password)}: ***";
        }

        public override string Type => "enterPasswordCredentials";
    }
}
