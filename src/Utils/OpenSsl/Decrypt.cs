/*
 * Decrypts AES-CBC data (Rijndael with 128-bit blocks) with the given key and IV and returns what
 * a StreamReader reads from it as text.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Enterprise.Spotlight.Web.Source.Utils.OpenSsl
{
    public class Decrypt
    {
        public static string DecryptStringFromBytesAes(byte[] cipherText, byte[] key, byte[] iv)
        {
            // Empty arrays are rejected like null ones, each with ArgumentNullException.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (key == null || key.Length <= 0)
                throw new ArgumentNullException("key");
            if (iv == null || iv.Length <= 0)
                throw new ArgumentNullException("iv");

            // With PaddingMode.None no padding is removed, so any pad bytes at the end come back
            // inside the returned string.
            var rijAlg = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.None,
                KeySize = 256,
                BlockSize = 128,
                Key = key,
                IV = iv,
            };

            string plaintext;
            // The decryptor is created before the using block but is still disposed by it.
            ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

            using (rijAlg)
            using (decryptor)
            using (var memoryStream = new MemoryStream(cipherText))
            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
            using (var streamReader = new StreamReader(cryptoStream))
            {
                plaintext = streamReader.ReadToEnd();
                streamReader.Close();
            }

            return plaintext;
        }
    }
}
