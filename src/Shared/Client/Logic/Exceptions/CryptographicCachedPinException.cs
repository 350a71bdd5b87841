/*
 * CryptographicException subtype with a message, so handlers catching CryptographicException also
 * catch it.
 */
using System.Security.Cryptography;

namespace Shared.Client.Logic.Exceptions
{
    public class CryptographicCachedPinException : CryptographicException
    {
        public CryptographicCachedPinException(string message) : base(message)
        {
        }
    }
}
