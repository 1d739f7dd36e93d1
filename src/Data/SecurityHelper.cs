using System;
using System.Security.Cryptography;
using System.Text;

namespace SmartClipboardBRIVERIA.Data
{
    /// <summary>
    ///  The SecurityHelper class provides common functions that process data in other features
    /// </summary>
    public class SecurityHelper
    {
        // The secret key is a 32 bytes long array that will be used to encipher the data.
        private static readonly string _key = "YOUR_32_BYTE_AES_KEY_PLACEHOLDER";

        // The initialisation vector is a 16 bytes long array that will be used to encipher the data.
        private static readonly string _iv = "IV_PLACEHOLDER16";

        #region public function

        public static string create_encrypted_string(string source)
        {
            return EncryptAES256(source, _key, _iv);
        }

        public static string create_decrypted_string(string encryptData)
        {
            return DecryptAES256(encryptData, _key, _iv);
        }

        #endregion

        #region private function

        private static string EncryptAES256(string source, string key, string iv)
        {
            byte[] sourceBytes = Encoding.UTF8.GetBytes(source);

            RijndaelManaged aes = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                IV = Encoding.UTF8.GetBytes(iv),
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
            ICryptoTransform encrypt = aes.CreateEncryptor();
            byte[] encryptedBytes = encrypt.TransformFinalBlock(sourceBytes, 0, sourceBytes.Length);

            return Convert.ToBase64String(encryptedBytes);
        }

        private static string DecryptAES256(string encryptData, string key, string iv)
        {
            byte[] encryptBytes = Convert.FromBase64String(encryptData);

            RijndaelManaged aes = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                IV = Encoding.UTF8.GetBytes(iv),
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform decrypt = aes.CreateDecryptor();
            byte[] decryptBytes = decrypt.TransformFinalBlock(encryptBytes, 0, encryptBytes.Length);

            return Encoding.UTF8.GetString(decryptBytes);
        }

        #endregion
    }
}
