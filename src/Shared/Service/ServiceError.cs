/*
 * An immutable pair holding an error category of type TErrorEnum and a message.
 */
namespace Shared.Service
{
    public class ServiceError<TErrorEnum> where TErrorEnum : new()
    {
        public TErrorEnum ErrorType { get; }
        public string ErrorMessage { get; }

        public ServiceError(TErrorEnum errorType, string errorMessage)
        {
            ErrorType = errorType;
            ErrorMessage = errorMessage;
        }
    }
}
