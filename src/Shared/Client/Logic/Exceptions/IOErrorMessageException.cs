/*
 * Internal ErrorMessageException subtype built from one message, so its ExtraErrorMessage is
 * always null.
 */
namespace Shared.Client.Logic.Exceptions
{
    class IOErrorMessageException : ErrorMessageException
    {
        public IOErrorMessageException(string message) : base(message)
        {
        }
    }
}
