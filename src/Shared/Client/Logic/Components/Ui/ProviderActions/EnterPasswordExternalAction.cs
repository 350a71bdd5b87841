/*
 * Asks for a password for an external provider, keeping the provider name and remedy properties.
 * remedyProperties must not be null, because its DisplayName is passed to the base constructor.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordExternalAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        public string Name { get; }

        public EnterPasswordExternalAction(string id, string name, string message, RemedyProperties remedyProperties, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            Name = name;
            RemedyProperties = remedyProperties;
        }

        public override string Type => "enterPasswordExternal";
    }
}
