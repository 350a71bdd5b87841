// Stand-in for the SDP controller: the profile link that points at it (format in the README).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs.Controller;

public static class ProfileLink
{
    public static string Create(string hostAndPort, string profileName, string caFingerprint, string identityProviderName)
    {
        var spaKey = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes($"spa:{caFingerprint}")));
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            profileName, caFingerprint, identityProviderName, spaName = "stand-in", spaKey, spaMode = "udp-tcp"
        });
        return $"sdp://{hostAndPort}/{Convert.ToBase64String(json).TrimEnd('=').Replace('+', '-').Replace('/', '_')}";
    }
}
