using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObmeNo.Core.Utils;

/// <summary>
/// Provides utilities for encrypting and decrypting relatively short strings such as passwords.
/// </summary>
public static class PasswordUtils
{
    // Key size for AES-256 derived from PBKDF2
    private const int KeySize = 32;

    // AES block size
    private const int IvSize = 16;

    // Salt size for key derivation
    private const int SaltSize = 16;

    // Number of iterations for key derivation
    private const int Iterations = 100000;

    /// <summary>
    /// Encrypts a string using AES-256 with a random salt and IV.
    /// The output contains salt + IV + ciphertext, all Base64 encoded.
    /// </summary>
    public static string Encrypt(string clearText)
    {
        // Generate random salt and IV
        byte[] salt = new byte[SaltSize];
        // A fresh salt and IV on every call means encrypting the same text twice gives different
        // output.
        RandomNumberGenerator.Fill(salt);

        byte[] iv = new byte[IvSize];
        RandomNumberGenerator.Fill(iv);

        // Derive key using PBKDF2
        byte[] key = GenerateKey("CHANGE_ME_PASSPHRASE", salt);

        using Aes aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Padding = PaddingMode.PKCS7;

        using ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        using MemoryStream ms = new MemoryStream();

        // Write salt + IV first (unencrypted)
        ms.Write(salt, 0, salt.Length);
        ms.Write(iv, 0, iv.Length);

        // Then write encrypted data
        using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        {
            byte[] data = Encoding.UTF8.GetBytes(clearText);
            cs.Write(data, 0, data.Length);
            // Writes the final padded block before ms.ToArray reads the buffer; without it the
            // output would be truncated.
            cs.FlushFinalBlock();
        }

        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Decrypts a string that was encrypted using the Encrypt method.
    /// Expects salt + IV + ciphertext in the Base64 encoded input.
    /// </summary>
    public static string Decrypt(string cipherText)
    {
        byte[] fullCipher;

        try
        {
            // Any input that fails to decrypt is returned unchanged, so a wrong key or corrupted
            // data is indistinguishable from plain text.
            fullCipher = Convert.FromBase64String(cipherText);
        } catch (Exception)
        {
            // If Base64 decoding fails, assume the string is already decrypted (backward compatibility)
            return cipherText;
        }

        // Extract salt, IV, and actual cipher data
        if (fullCipher.Length < SaltSize + IvSize)
        {
            // If the string is too short, it's likely already decrypted (backward compatibility)
            return cipherText;
        }

        byte[] salt = new byte[SaltSize];
        byte[] iv = new byte[IvSize];
        byte[] cipher = new byte[fullCipher.Length - SaltSize - IvSize];

        Buffer.BlockCopy(fullCipher, 0, salt, 0, SaltSize);
        Buffer.BlockCopy(fullCipher, SaltSize, iv, 0, IvSize);
        Buffer.BlockCopy(fullCipher, SaltSize + IvSize, cipher, 0, cipher.Length);

        try
        {
            // Derive the same key using PBKDF2 with the same salt
            byte[] key = GenerateKey("CHANGE_ME_PASSPHRASE", salt);

            using Aes aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;

            using ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            using MemoryStream ms = new MemoryStream(cipher);
            using CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using StreamReader sr = new StreamReader(cs, Encoding.UTF8);

            return sr.ReadToEnd();
        } catch (Exception)
        {
            // If decryption fails, assume the string is already decrypted (backward compatibility)
            return cipherText;
        }
    }

    /// <summary>
    /// Derives a cryptographic key from a password using PBKDF2 with SHA256.
    /// </summary>
    private static byte[] GenerateKey(string password, byte[] salt)
    {
        // 100000 iterations of SHA-256 produce a 32-byte AES-256 key; changing any of these
        // settings makes existing stored values undecryptable.
        return Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize
        );
    }
}
