using System.Security.Cryptography;

namespace Shared.Websocket.Security;

public static class Sha1Digest
{
    /// <summary>
    /// The websocket accept value is defined over SHA-1, so the peers only agree if both sides use
    /// this hash.
    /// </summary>
    public static byte[] ComputeHash(byte[] data)
    {
        return SHA1.HashData(data);
    }
}
