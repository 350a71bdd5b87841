/*
 * Exception wrapping another: it copies the inner exception's message, keeps it as the inner
 * exception and adds an extra message.
 */
namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    public class RadiusReinitializeException : Exception
    {
        public RadiusReinitializeException(Exception innerException, string extraMessage) : base(innerException.Message, innerException)
        {
            ExtraMessage = extraMessage;
        }

        public string ExtraMessage { get; }
    }
}
