/*
 * I/O exception raised when a host name cannot be resolved.
 */
using System.IO;

namespace Shared.Ssl.Exceptions
{
    public class DnsNotResolvedException : IOException
    {
        public DnsNotResolvedException(string message) : base(message)
        {
        }
    }
}
