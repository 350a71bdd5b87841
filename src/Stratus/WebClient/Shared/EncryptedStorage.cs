/*
 * Envelope encryption. A random content key encrypts the blob once, and that content key is
 * encrypted separately under each supplied key, so any one of them can later open the blob.
 * DecryptBlob tries each stored encrypted key with each candidate key. If a CryptographicException
 * occurs, it falls back to legacy key decryption. JSON serialization uses the names EncryptedKey
 * and EncryptedBlob.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Cryptography;
using Shared.Debug;

namespace Stratus.WebClient.Shared;

public class EncryptedStorage
{
    [JsonPropertyName("EncryptedKey")]
    public List<byte[]> EncryptedKeys { get; set; } = new List<byte[]>();
    
    [JsonPropertyName("EncryptedBlob")]
    public byte[] EncryptedBlob { get; set; }

    public static EncryptedStorage CreateEncryptedStorage(List<string> encryptionKeys, string blob)
    {
        var key = Crypto.Generate256BitsOfRandomEntropy();
        // The same iv is passed to the blob encryption and to every key encryption below.
        var iv = Crypto.Generate256BitsOfRandomEntropy();
        var encryptedBlob = Crypto.Encrypt(Encoding.UTF8.GetBytes(blob), iv, key);

        var keys = new List<byte[]>();
        foreach (var encryptionKey in encryptionKeys)
        {
            // Entries follow the order of encryptionKeys. An empty list leaves no stored keys, and
            // DecryptBlob then returns null for any input.
            var encryptedKey = Crypto.Encrypt(key, iv, encryptionKey);
            keys.Add(encryptedKey);
        }

        return new EncryptedStorage
        {
            EncryptedKeys = keys,
            EncryptedBlob = encryptedBlob
        };
    }

    public string DecryptBlob(List<string> decryptionKeys)
    {
        // For each stored key, every candidate is tried in turn, and the first pair that decrypts
        // both the key and the blob returns the text.
        foreach (var encryptedKey in EncryptedKeys)
        foreach (var decryptionKey in decryptionKeys)
            try
            {
                var key = Crypto.Decrypt(encryptedKey, decryptionKey);
                var decryptedBlob = Crypto.Decrypt(EncryptedBlob, key);

                return Encoding.UTF8.GetString(decryptedBlob);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                try
                {
                    Log.Warn("Failed to decrypt key. Will try legacy decryption.");

                    // Only the key step uses the legacy routine; the blob is still decrypted with
                    // Crypto.Decrypt.
                    var key = Crypto.DecryptLegacy(encryptedKey, decryptionKey);
                    var decryptedBlob = Crypto.Decrypt(EncryptedBlob, key);

                    return Encoding.UTF8.GetString(decryptedBlob);
                }
                catch (Exception e)
                {
                    // When both paths fail for a pair, the failure is logged and the next pair is
                    // tried.
                    Log.Debug("Failed to decrypt key. Will try the next key. " + e.Message);
                }
            }

        // Reached only when no pair succeeds, including when either list is empty.
        return null;
    }
}
