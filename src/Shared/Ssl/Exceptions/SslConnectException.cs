/*
 * I/O exception carrying a caller-supplied message for SSL connection failures.
 */
using System.IO;

namespace Shared.Ssl.Exceptions
{
    public class SslConnectException : IOException
    {
        public SslConnectException(string message) : base(message)
        {
        }
    }
}
