/*
 * Produces and reads a self-describing encrypted backup laid out as header, 32-byte salt, 12-byte
 * nonce, 16-byte tag, then ciphertext. Both directions derive the AES-GCM key from the passphrase
 * and the stored salt, and they use the header as associated data. Decrypt relies on these fixed
 * offsets, so Encrypt's order must not change.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenraVik.Core;

/// <summary>
/// Portable recovery backup for the small credential vault, encrypted with an independent recovery passphrase
/// using PBKDF2-SHA256 (600,000 iterations) and AES-GCM. A wrong passphrase or altered data returns no
/// plaintext, and derived keys are zeroed after use. Unknown or malformed data is rejected before decryption.
/// </summary>
public static class SecretBackup
{
    private const int Iterations = 600000;
    /// <summary>
    /// Also passed as associated data, so a changed header fails authentication as well as the
    /// prefix check.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RENRAVIK-VAULT-1\n");

    /// <summary>Encrypts minimal vault data with an independent recovery secret.</summary>
    /// <param name="data">Minimal vault bytes to protect.</param>
    /// <param name="recoverySecret">Independent recovery secret used to unlock the backup.</param>
    /// <returns>Encrypted vault backup bytes.</returns>
    public static byte[] Encrypt(byte[] data, string recoverySecret)
    {
        // Length is counted in UTF-16 characters, not bytes.
        if (recoverySecret.Length < 16)
            throw new LayoutException("Use a separate recovery passphrase with at least 16 characters. Keep it outside this computer and vault.");
        // Empty data is allowed and yields a backup of exactly header length plus 60 bytes.
        if (data.Length > 16 * 1024 * 1024) throw new LayoutException("The vault backup exceeds 16 MB.");
        // A new random salt and nonce for every backup mean the same key and nonce pair is never
        // reused.
        var salt = RandomNumberGenerator.GetBytes(32); var nonce = RandomNumberGenerator.GetBytes(12);
        var key = Rfc2898DeriveBytes.Pbkdf2(recoverySecret, salt, Iterations, HashAlgorithmName.SHA256, 32);
        byte[] ciphertext = new byte[data.Length], tag = new byte[16];
        try
        {
            using var aes = new AesGcm(key, 16); aes.Encrypt(nonce, data, ciphertext, tag, Magic);
            var output = new List<byte>(); output.AddRange(Magic); output.AddRange(salt); output.AddRange(nonce); output.AddRange(tag); output.AddRange(ciphertext); return output.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Decrypts a recovery backup after authenticating its version and ciphertext.</summary>
    /// <param name="backup">Encrypted vault backup bytes.</param>
    /// <param name="recoverySecret">Independent recovery secret used to unlock the backup.</param>
    /// <returns>The decrypted minimal vault bytes.</returns>
    public static byte[] Decrypt(byte[] backup, string recoverySecret)
    {
        int headerLength = Magic.Length;
        // 60 is salt + nonce + tag (32 + 12 + 16); the upper bound mirrors Encrypt's 16 MB data
        // limit.
        if (backup.Length < headerLength + 60 || backup.Length > 16 * 1024 * 1024 + headerLength + 60
            || !backup.AsSpan(0, headerLength).SequenceEqual(Magic))
            throw new LayoutException("This is not a supported encrypted RenraVik vault backup.");
        var key = Rfc2898DeriveBytes.Pbkdf2(recoverySecret, backup.AsSpan(headerLength, 32), Iterations, HashAlgorithmName.SHA256, 32);
        // The plaintext length equals the ciphertext length, because GCM adds no padding.
        var data = new byte[backup.Length - headerLength - 60];
        try
        {
            using var aes = new AesGcm(key, 16);
            // The nonce sits at header+32, the tag at header+44 and the ciphertext from header+60;
            // this is the order written by Encrypt.
            aes.Decrypt(backup.AsSpan(headerLength + 32, 12), backup.AsSpan(headerLength + 60), backup.AsSpan(headerLength + 44, 16), data, Magic);
            // The caller receives the plaintext buffer and becomes responsible for clearing it.
            return data;
        }
        catch (CryptographicException) { CryptographicOperations.ZeroMemory(data); throw new LayoutException("The recovery passphrase is incorrect or the backup has changed. Nothing was imported."); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
