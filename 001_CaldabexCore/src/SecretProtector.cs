/*
 * Encrypts and decrypts account secrets with AES-256-GCM under a 32-byte key. The constructor
 * reads the key from the data folder, or on first use creates it and writes it there. Protect
 * returns base64 of the nonce, tag and cipher text, and Unprotect splits the stored value at the
 * same offsets.
 */
using System.Security.Cryptography;
using System.Text;

namespace Caldabex.Core;

/// <summary>Encrypts account passwords at rest with AES-GCM, under a random key kept in the data folder.</summary>
public sealed class SecretProtector
{
    private const string KeyFileName = "secret.key";
    private readonly byte[] key;

    public SecretProtector(string dataDir)
    {
        string path = Path.Combine(dataDir, KeyFileName);
        if (File.Exists(path)) { key = File.ReadAllBytes(path); }
        else
        {
            key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
        }
    }

    /// <summary>Nonce, tag and cipher text as base64; an empty secret stays empty.</summary>
    public string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) { return ""; }
        byte[] data = Encoding.UTF8.GetBytes(plain);
        // A fresh 12-byte nonce is made for each call, so a 5-byte secret is stored as 12 + 16 + 5
        // = 33 bytes, or 44 base64 characters.
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        byte[] cipher = new byte[data.Length];
        using (AesGcm aes = new(key, tag.Length)) { aes.Encrypt(nonce, data, cipher, tag); }
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) { return ""; }
        byte[] all = Convert.FromBase64String(stored);
        int n = AesGcm.NonceByteSizes.MaxSize, t = AesGcm.TagByteSizes.MaxSize;
        byte[] plain = new byte[all.Length - n - t];
        // A different key or altered bytes make Decrypt throw instead of returning text.
        using (AesGcm aes = new(key, t)) { aes.Decrypt(all.AsSpan(0, n), all.AsSpan(n + t), all.AsSpan(n, t), plain); }
        return Encoding.UTF8.GetString(plain);
    }
}
