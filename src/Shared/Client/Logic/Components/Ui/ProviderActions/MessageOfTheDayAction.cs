/*
 * Carries the message of the day. Every instance shares the fixed id, has no group and prints as
 * "Message: " followed by the text.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class MessageOfTheDayAction : UserAction
    {
        private const string FixedId = "message-of-the-day";
        public MessageOfTheDayAction(string message) : base(FixedId, message, null, null)
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public override string Type => "messageOfTheDay";
    }
}
