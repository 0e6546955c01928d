/*
 * Keeps secret strings encrypted with AES in CBC mode under a 32-byte key that GetKey reads from
 * KeyPath, making and saving a random key on first use. SecureStoreString stores the IV and cipher
 * text as base64 joined by ':' through StoreString, and SecureRestoreString undoes this after
 * RestoreString.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// A nested object that holds secrets: SecureStoreString encrypts a value with a key kept in
    /// the user's profile, so a saved file opens only for the user who wrote it; elsewhere
    /// SecureRestoreString throws CryptographicException.
    /// </summary>
    public class SecureStorableObject : StorableObject
    {
        /// <summary>
        /// Serialises GetKey so two first uses cannot each create and write a different key.
        /// </summary>
        private static readonly object _keyLock = new object();

        /// <summary>
        /// Values stored under one key file cannot be read back once this points at another.
        /// </summary>
        public static string KeyPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "EvveVex", "SmartDeployment", "storage.key");

        private static byte[] GetKey()
        {
            lock (_keyLock)
            {
                if (File.Exists(KeyPath))
                    return File.ReadAllBytes(KeyPath);
                var key = RandomNumberGenerator.GetBytes(32);
                Directory.CreateDirectory(Path.GetDirectoryName(KeyPath));
                File.WriteAllBytes(KeyPath, key);
                return key;
            }
        }

        public static void SecureStoreString(StringBuilder storage, string name, string value)
        {
            // Null is stored plainly as null, and SecureRestoreString gives null back for it.
            if (value == null)
            {
                StoreString(storage, name, null);
                return;
            }
            using (var aes = Aes.Create())
            {
                aes.Key = GetKey();
                // Aes.Create makes a random IV, so equal values encrypt differently; the IV is
                // kept beside the cipher text because decryption needs it.
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
                StoreString(storage, name, Convert.ToBase64String(aes.IV) + ":" + Convert.ToBase64String(cipher));
            }
        }

        public static string SecureRestoreString(string value)
        {
            var text = RestoreString(value);
            if (text == null)
                return null;
            // Base64 never contains ':', so a stored value splits into exactly two parts, IV
            // first.
            var parts = text.Split(':');
            if (parts.Length != 2)
                throw new CryptographicException("The protected value is not in the expected form.");
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = GetKey();
                    return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(parts[1]), Convert.FromBase64String(parts[0])));
                }
            }
            catch (FormatException ex)
            {
                // Bad base64 also surfaces as CryptographicException, so callers catch one type.
                throw new CryptographicException("The protected value is not in the expected form.", ex);
            }
        }
    }
}
