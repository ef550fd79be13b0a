using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalveBex.Core.Models;

namespace ZalveBex.Storage;

public static class EncryptedBackupService
{
    /// <summary>
    /// Import derives the key with these same constants, so changing any of them makes earlier
    /// backups undecryptable.
    /// </summary>
    private const int KeySize = 32;    // AES-256
    private const int NonceSize = 12;  // AesGcm standard nonce size (12 bytes)
    private const int TagSize = 16;    // AesGcm standard tag size (16 bytes)
    private const int SaltSize = 16;
    private const int Iterations = 100000;

    /// <summary>
    /// Encrypts a list of sessions with a passphrase and returns a Base64 string.
    /// </summary>
    public static string ExportEncrypted(List<SshSessionConfig> sessions, string passphrase)
    {
        if (string.IsNullOrEmpty(passphrase))
            throw new ArgumentException("Passphrase is required for encrypted export.");

        // 1. Serialize sessions to JSON
        // Credential references are cleared before backup
        var jsonStr = JsonSerializer.Serialize(sessions.Select(s => {
            // Credential ids are nulled before serialization, so a restored backup carries no
            // credential references.
            var clone = s.Clone(false);
            clone.CredentialId = null;
            clone.KeyPassphraseCredentialId = null;
            return clone;
        }).ToList());
        var plainBytes = Encoding.UTF8.GetBytes(jsonStr);

        // 2. Generate random salt and nonce
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        // Salt and nonce are fresh for every export. GCM must never reuse a nonce under the same
        // key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        // GCM ciphertext has the same length as the plaintext, and the tag is kept separately.
        var cipherBytes = new byte[plainBytes.Length];

        // 3. Derive key from passphrase and salt using PBKDF2
        var derivedKey = Rfc2898DeriveBytes.Pbkdf2(
            passphrase,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize);

        // 4. Encrypt using AES-GCM
        using (var aesGcm = new AesGcm(derivedKey, TagSize))
        {
            aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
        }

        // 5. Pack salt + nonce + tag + ciphertext together
        using var ms = new MemoryStream();
        ms.Write(salt, 0, salt.Length);
        ms.Write(nonce, 0, nonce.Length);
        ms.Write(tag, 0, tag.Length);
        ms.Write(cipherBytes, 0, cipherBytes.Length);

        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Decrypts an encrypted session backup using a passphrase.
    /// </summary>
    public static List<SshSessionConfig> ImportEncrypted(string base64Data, string passphrase)
    {
        if (string.IsNullOrEmpty(passphrase))
            throw new ArgumentException("Passphrase is required.");

        var combinedBytes = Convert.FromBase64String(base64Data);
        // The header is 16 + 12 + 16 = 44 bytes. Exactly 44 bytes means the ciphertext is empty.
        if (combinedBytes.Length < SaltSize + NonceSize + TagSize)
            throw new InvalidOperationException("Corrupt or invalid backup data.");

        using var ms = new MemoryStream(combinedBytes);

        var salt = new byte[SaltSize];
        var nonce = new byte[NonceSize];
        var tag = new byte[TagSize];

        ms.Read(salt, 0, SaltSize);
        ms.Read(nonce, 0, NonceSize);
        ms.Read(tag, 0, TagSize);

        // Everything after the 44-byte header is ciphertext.
        var cipherBytes = new byte[ms.Length - ms.Position];
        ms.Read(cipherBytes, 0, cipherBytes.Length);

        // 1. Derive key from passphrase and salt
        var derivedKey = Rfc2898DeriveBytes.Pbkdf2(
            passphrase,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize);

        // 2. Decrypt using AES-GCM
        var plainBytes = new byte[cipherBytes.Length];
        using (var aesGcm = new AesGcm(derivedKey, TagSize))
        {
            // Throws on a wrong passphrase or altered data, so nothing gets deserialized.
            aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
        }

        // 3. Deserialize back to list of configs
        var jsonStr = Encoding.UTF8.GetString(plainBytes);
        // JSON "null" gives an empty list.
        return JsonSerializer.Deserialize<List<SshSessionConfig>>(jsonStr) ?? new List<SshSessionConfig>();
    }
}
