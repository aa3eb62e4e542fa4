/*
 * Encrypts a string with Triple DES in ECB mode with PKCS7 padding and returns the result as
 * Base64, using a key made by hashing a fixed text with MD5.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace webServices
{
    public class TripleDESStringEncryptor
    {
        public string EncryptString(string Value)
        {
            byte[] inputArray = Encoding.UTF8.GetBytes(Value);
            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
            // The key text never changes and ECB mode uses no IV, so equal inputs always encrypt
            // to the same Base64 string.
            byte[] keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER"));
            hashmd5.Clear();
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
            tdes.Clear();

            return Convert.ToBase64String(resultArray);
        }
    }
}
