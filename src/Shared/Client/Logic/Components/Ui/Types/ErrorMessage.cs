/*
 * Wraps an optional error text for UI actions. HasError treats a null object and a null or empty
 * text alike as no error.
 */
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class ErrorMessage
    {
        public ErrorMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public override string ToString()
        {
            // Never returns null: a null or empty message becomes an empty string.
            return string.IsNullOrEmpty(Message) ? "" : Message;
        }
    }

    public static class ErrorMessageExtensions
    {
        public static bool HasError(this ErrorMessage errorMessage)
        {
            // Works on a null receiver through the null-conditional access, so a null object, a
            // null message and an empty string all give false.
            return !string.IsNullOrEmpty(errorMessage?.Message);
        }
    }
}
