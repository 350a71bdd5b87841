// Stand-in for the SDP controller: the profile link that points at it (format in the README).
using System.Text.Json;

namespace Stubs.Controller;

public static class ProfileLink
{
    public static string Create(string hostAndPort, string profileName, string caFingerprint, string identityProviderName)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new { profileName, caFingerprint, identityProviderName });
        return $"sdp://{hostAndPort}/{Convert.ToBase64String(json).TrimEnd('=').Replace('+', '-').Replace('/', '_')}";
    }
}
