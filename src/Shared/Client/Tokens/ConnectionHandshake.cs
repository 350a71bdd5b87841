/*
 * Handshake kinds; Tls is zero and so the default value.
 */
namespace Shared.Client.Tokens
{
    public enum ConnectionHandshake
    {
        Tls,
        Dtls
    }
}
