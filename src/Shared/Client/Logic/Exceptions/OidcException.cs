/*
 * Plain exception carrying only a message string, with no inner exception.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class OidcException : Exception
    {
        public OidcException(string message) : base(message) { }
    }
}
