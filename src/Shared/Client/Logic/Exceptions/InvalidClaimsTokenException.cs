/*
 * Plain exception carrying only a message, with no inner exception.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class InvalidClaimsTokenException : Exception
    {
        public InvalidClaimsTokenException(string message) : base(message)
        {
        }
    }
}
