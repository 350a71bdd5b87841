/*
 * Carries two texts: the detailed exception message and a separate UserFriendlyError, which
 * UrlFormatter fills from DisplayMessages.
 */
using System;

namespace Shared.Client.Url
{
    public class UrlException : Exception
    {
        public string UserFriendlyError { get; }

        public UrlException(string message, string userFriendlyError) : base(message)
        {
            UserFriendlyError = userFriendlyError;
        }
    }
}
