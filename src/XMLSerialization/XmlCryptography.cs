/*
 * Encrypts XML text to Base64 and decrypts it back with whatever symmetric algorithm the caller
 * passes; each call creates and disposes its own transform from that algorithm's current key and
 * IV.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace XMLSerialization
{
    public static class XmlCryptography
    {
        /// <summary>
        /// Encrypts the text's UTF-8 bytes with the key and returns them as Base64.
        /// </summary>
        public static string EncryptXML(string xml, SymmetricAlgorithm key)
        {
            byte[] data = Encoding.UTF8.GetBytes(xml);

            using (ICryptoTransform encryptor = key.CreateEncryptor())
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Reverses EncryptXML, so it needs the same key, IV, mode and padding; text that is not
        /// valid Base64 throws FormatException.
        /// </summary>
        public static string DecryptXML(string encryptedXml, SymmetricAlgorithm key)
        {
            byte[] data = Convert.FromBase64String(encryptedXml);

            using (ICryptoTransform decryptor = key.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
