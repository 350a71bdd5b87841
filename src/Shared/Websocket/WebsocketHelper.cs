/*
 * Creates 4-byte masking keys using the cryptographic random number generator.
 */
using System.Security.Cryptography;

namespace Shared.Websocket;

public static class WebsocketHelper
{
    public static byte[] CreateMaskingKey()
    {
        var key = new byte[4];

        RandomNumberGenerator.Fill(key);

        return key;
    }
}
