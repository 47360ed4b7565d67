/*
 * Encrypts a link string with AES under a fixed key and IV and returns it as Base64, and reverses
 * the process. A prefix is added before encryption and required after decryption, so a string that
 * decrypts but lacks the prefix is refused. Encryption failures give an empty string; empty input,
 * decryption failures and a missing prefix give null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace IxriTor.DOUGA.Core
{
    public static class SecurityHelper
    {
        // 配置検証用のプレフィックス
        const string PREFIX = "MNCT_";

        public static string EncryptAdLink(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";

            try
            {
                string payload = PREFIX + url;
                byte[] encrypted;

                // Aes.Create defaults to CBC mode with PKCS7 padding, so the ciphertext length is
                // a multiple of 16 bytes.
                using (Aes aesAlg = Aes.Create())
                {
                    // AES accepts a key of 16, 24 or 32 bytes and an IV of 16 bytes; other lengths
                    // throw here, and the method then returns an empty string.
                    aesAlg.Key = Key;
                    aesAlg.IV = IV;
                    ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                    using (var memStream = new MemoryStream())
                    {
                        using (var csEncrypt = new CryptoStream(memStream, encryptor, CryptoStreamMode.Write))
                        {
                            using (var writer = new StreamWriter(csEncrypt))
                            {
                                writer.Write(payload);
                            }
                            // Read only after the StreamWriter is disposed; disposing it flushes
                            // and closes the CryptoStream, which writes the final padded block.
                            encrypted = memStream.ToArray();
                        }
                    }
                }
                return Convert.ToBase64String(encrypted);
            }
            catch (Exception e)
            {
                Debug.LogError($"[Security] Encrypt Failed: {e.Message}");
                return "";
            }
        }

        public static string DecryptAdLink(string encryptedBase64)
        {
            if (string.IsNullOrEmpty(encryptedBase64)) return null;

            try
            {
                string decrypted = null;
                // Invalid Base64 throws here, and the exception is caught below, returning null.
                byte[] cipherText = Convert.FromBase64String(encryptedBase64);

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = Key;
                    aesAlg.IV = IV;
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    using (var memStream = new MemoryStream(cipherText))
                    {
                        using (var csDecrypt = new CryptoStream(memStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (var reader = new StreamReader(csDecrypt))
                            {
                                // A wrong key or altered data usually surfaces here as a padding
                                // CryptographicException.
                                decrypted = reader.ReadToEnd();
                            }
                        }
                    }
                }

                // 配置されていない、またはプレフィックスがない場合は無効
                if (decrypted != null && decrypted.StartsWith(PREFIX))
                {
                    // Example: a decrypted PREFIX + "x" returns "x".
                    return decrypted.Substring(PREFIX.Length);
                }
                else
                {
                    Debug.LogWarning("[Security] Link Validation Failed (Invalid Prefix)");
                    return null;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Security] Decrypt Failed: {e.Message}");
                return null;
            }
        }

        // 32 bytes Key
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!");
        // 16 bytes IV
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("REPLACE_16B_IV!!");
    }
}
