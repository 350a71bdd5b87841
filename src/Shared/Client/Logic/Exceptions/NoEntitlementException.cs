/*
 * Exception with no message or data of its own; its type alone signals the condition.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class NoEntitlementException : Exception
    {
        public NoEntitlementException() { }
    }
}
