/*
 * Signals a client app ID with no stored app; it carries only a message.
 */
using System;

namespace Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions
{
    public class MissingIdException : Exception
    {
        public MissingIdException(string message) : base(message)
        {
        }
    }
}
