/*
 * Plain message action: the base gets null as its third argument, and ToString prints "Message: "
 * followed by the text.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class DisplayMessageAction : UserAction
    {
        public DisplayMessageAction(string id, string message, string groupId) : base(id, message, null, groupId)
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public override string Type => "displayMessage";
    }
}
