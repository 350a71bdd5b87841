/*
 * Plain exception carrying only a message string, with no inner exception.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class VpnDriverMalfunctionException : Exception
    {
        public VpnDriverMalfunctionException(string message) : base(message)
        {
        }
    }
}
