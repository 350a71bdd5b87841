// Stand-in for the SDP controller: checks what a user signs in with, and the one-time passwords (TOTP).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Stubs.Controller;

public static class Authentication
{
    private static readonly ConcurrentDictionary<string, string> RadiusStates = new();

    public static UserData Authenticate(ControllerData data, AuthenticationRequestContract request, ControllerCertificates certificates,
        TokenIssuer tokens)
    {
        var provider = data.IdentityProviders.FirstOrDefault(p => p.Name == request.ProviderName);
        if (provider == null) return null;

        var username = request.Username;
        if (provider.Type == "Certificate")
        {
            username = CertificateUser(request.SignedData, certificates.Ca);
        }
        else if (provider.Type is "Saml" or "Oidc")
        {
            username = tokens.SignedIn(request.SamlToken ?? request.OidcIdToken)?.Username;
        }
        else if (data.Users.FirstOrDefault(u => u.Username == username)?.Password != request.Password)
        {
            return null;
        }

        return data.Users.FirstOrDefault(user => user.Username == username && user.Provider == provider.Name);
    }

    public static UserData SignIn(ControllerData data, string provider, string username, string password)
    {
        return data.Users.FirstOrDefault(user => user.Provider == provider && user.Username == username && user.Password == password);
    }

    public static IResult Failed(string message, string failureType)
    {
        return Results.Json(new { message, failureType }, statusCode: StatusCodes.Status401Unauthorized);
    }

    public static OtpSeedContract Seed(UserData user)
    {
        var state = user.Otp == "radius" ? Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) : null;
        if (state != null) RadiusStates[state] = user.Username;
        return new OtpSeedContract
        {
            Type = user.Otp,
            Secret = user.Otp == "secret" ? user.OtpSecret : null,
            OtpAuthUrl = user.Otp == "secret" ? $"otpauth://totp/SDP:{user.Username}?secret={user.OtpSecret}" : null,
            InputType = "numeric",
            Timeout = 30,
            Message = state == null ? null : $"RADIUS challenge {state}: enter the code of your token.",
            State = state,
            Challenge = user.Otp == "fido2" ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) : null,
            Registration = user.Otp == "fido2"
        };
    }

    public static bool CheckOtp(UserData user, string otp, string state)
    {
        if (user.Otp == "push") return otp == "push";
        if (user.Otp == "radius" && !(state != null && RadiusStates.TryRemove(state, out var owner) && owner == user.Username)) return false;
        if (user.Otp is not ("secret" or "radius") || otp == null) return false;

        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return Enumerable.Range(-1, 3).Any(offset => Totp(user.OtpSecret, step + offset) == otp);
    }

    public static string Totp(string base32Secret, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(Base32(base32Secret), counter);
        var offset = hash[^1] & 0x0f;
        var code = ((hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000;
        return code.ToString("D6");
    }

    private static byte[] Base32(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bits = string.Concat(text.TrimEnd('=').ToUpperInvariant().Select(c => Convert.ToString(alphabet.IndexOf(c), 2).PadLeft(5, '0')));
        return Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
    }

    private static string CertificateUser(SignedData signedData, X509Certificate2 ca)
    {
        if (signedData?.Certificate == null) return null;

        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedData.Certificate));
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        using var key = certificate.GetRSAPublicKey();
        var data = Convert.FromBase64String(signedData.Data);
        var signed = DateTime.TryParse(System.Text.Encoding.UTF8.GetString(data), null, System.Globalization.DateTimeStyles.RoundtripKind, out var time) &&
                     Math.Abs((DateTime.UtcNow - time.ToUniversalTime()).TotalMinutes) < 5 &&
                     key?.VerifyData(data, Convert.FromBase64String(signedData.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) == true;
        return signed && chain.Build(certificate) ? certificate.GetNameInfo(X509NameType.SimpleName, false) : null;
    }
}
