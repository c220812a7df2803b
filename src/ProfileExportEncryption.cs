/*
 * Writes and reads password-protected export files. Text is encrypted with AES-GCM under a key
 * stretched from the password by PBKDF2 and stored after a fixed header, and the decrypt method
 * reverses exactly that layout. In order, the file holds a 4-byte signature, a version byte of 1,
 * a 16-byte salt, a 12-byte nonce, a 16-byte tag and then the ciphertext, so both methods share
 * the offsets 0, 4, 5, 21, 33 and 49. LooksLikeEncryptedExport lets a caller route a file to
 * decryption, by extension or by signature, before asking for a password.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuabeLio;

/// <summary>
/// Optional file export encryption for profile JSON (AES-GCM + PBKDF2). .NET 8-native; no extra NuGet packages.
/// </summary>
internal static class ProfileExportEncryption
{
    internal const string FileExtension = ".ironsync-enc.json";

    /// <summary>Older builds wrote this suffix; still accepted for Import.</summary>
    internal const string LegacyFileExtension = ".joessync-enc.json";

    /// <summary>
    /// Signature written first into every export and compared by both the detector and the decrypt
    /// method; a property over a UTF-8 literal returns the same static bytes without allocating.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "JSE1"u8;

    internal static bool LooksLikeEncryptedExport(string path)
    {
        // A matching extension decides without touching the disk; otherwise the first four bytes
        // are read, and any failure to open or read counts as not encrypted.
        if (path.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(LegacyFileExtension, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            // ReadWrite sharing lets the peek succeed while another process still has the file
            // open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> head = stackalloc byte[4];
            // A file shorter than four bytes makes Read return fewer than 4, so it is reported as
            // not encrypted.
            return fs.Read(head) == 4 && head.SequenceEqual(Magic);
        }
        catch
        {
            return false;
        }
    }

    internal static bool TryEncryptUtf8ToFile(string utf8Plaintext, string filePath, string password, out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            // A fresh salt and nonce per export make two exports of the same text with the same
            // password differ; both are stored in clear because decryption needs them.
            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            // The iteration count, the hash and the 32-byte key length are not stored in the file,
            // so they must match the decrypt method exactly or old exports can no longer be
            // opened.
            const int iterations = 120_000;
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
            var key = pbkdf2.GetBytes(32);
            var plain = Encoding.UTF8.GetBytes(utf8Plaintext);
            var tag = new byte[16];
            // GCM adds no padding, so the ciphertext length equals the plaintext byte length.
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(key, 16))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            using var outFs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            outFs.Write(Magic);
            // Format version byte; the decrypt method rejects anything but 1.
            outFs.WriteByte(1);
            outFs.Write(salt);
            outFs.Write(nonce);
            outFs.Write(tag);
            outFs.Write(cipher);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    internal static bool TryDecryptUtf8FromFile(string filePath, string password, out string utf8Plaintext, out string? errorMessage)
    {
        utf8Plaintext = string.Empty;
        errorMessage = null;
        try
        {
            var all = File.ReadAllBytes(filePath);
            // The header is 4+1+16+12+16 = 49 bytes, so this asks for at least 50, one ciphertext
            // byte beyond the header.
            if (all.Length < 4 + 1 + 16 + 12 + 16 + 1)
            {
                errorMessage = "That file is too small to be a valid encrypted backup.";
                return false;
            }

            if (!all.AsSpan(0, 4).SequenceEqual(Magic))
            {
                errorMessage = "That file is not a IronSync encrypted backup (wrong signature).";
                return false;
            }

            if (all[4] != 1)
            {
                errorMessage = "Unsupported encrypted backup format version.";
                return false;
            }

            // Salt starts after signature and version at 5, nonce at 21 = 5+16, tag at 33 = 21+12,
            // and ciphertext runs from 49 = 33+16 to the end.
            var salt = all.AsSpan(5, 16).ToArray();
            var nonce = all.AsSpan(21, 12).ToArray();
            var tag = all.AsSpan(33, 16).ToArray();
            var cipher = all.AsSpan(49).ToArray();
            const int iterations = 120_000;
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
            var key = pbkdf2.GetBytes(32);
            var plain = new byte[cipher.Length];
            using (var aes = new AesGcm(key, 16))
            {
                // A wrong password derives a different key, so the tag check fails and a
                // CryptographicException reaches the first catch.
                aes.Decrypt(nonce, cipher, tag, plain);
            }

            utf8Plaintext = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (CryptographicException)
        {
            // A tag mismatch cannot tell a wrong password from a damaged file, so one message
            // covers both.
            errorMessage = "Could not decrypt (wrong password or file is damaged).";
            return false;
        }
        catch (Exception ex)
        {
            // Other failures, such as a missing or locked file, pass the runtime message through.
            errorMessage = ex.Message;
            return false;
        }
    }

}
