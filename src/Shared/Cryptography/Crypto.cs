/*
 * AES-CBC helpers whose 32-byte key is given raw, derived from a password by PBKDF2-SHA256 over
 * 100000 iterations with the prefix as salt, or taken as the SHA-256 of the password. Output is
 * the prefix followed by the ciphertext, and every Decrypt overload reads that same layout.
 */
using System.Security.Cryptography;

namespace Shared.Cryptography;

public static class Crypto
{
    private const int SaltSize = 32;
    private const int Iterations = 100000;

    public static byte[] Generate256BitsOfRandomEntropy()
    {
        return RandomNumberGenerator.GetBytes(32);
    }

    public static byte[] Encrypt(byte[] data, byte[] iv, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // The whole iv is written as the prefix, but only its first 16 bytes serve as the CBC IV.
        // Decrypt skips 32 bytes, so a round trip needs a 32-byte iv.
        return iv.Concat(aes.EncryptCbc(data, iv.AsSpan(0, 16))).ToArray();
    }

    public static byte[] Encrypt(byte[] data, byte[] iv, string password)
    {
        return Encrypt(data, iv, DeriveKey(password, iv));
    }

    public static byte[] Decrypt(byte[] data, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(data.AsSpan(SaltSize), data.AsSpan(0, 16));
    }

    public static byte[] Decrypt(byte[] data, string password)
    {
        return Decrypt(data, DeriveKey(password, data[..SaltSize]));
    }

    public static byte[] DecryptLegacy(byte[] data, string password)
    {
        return Decrypt(data, SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password)));
    }

    private static byte[] DeriveKey(string password, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
    }
}
