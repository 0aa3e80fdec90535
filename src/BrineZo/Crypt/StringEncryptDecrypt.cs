/*
 * Turns a string into a single Base64 token and back again. Encrypt draws two random strings and
 * derives an AES key and IV from them with PBKDF2. It then encrypts the UTF-16 text and splices
 * fixed-length pieces of both random strings around the Base64 ciphertext. Decrypt cuts those
 * pieces out at fixed offsets, repeats the derivation and decrypts. The methods share no state, so
 * the offsets and lengths in both must be changed together.
 */
namespace BrineZo.Crypt
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Klasse für das Ver- und Entschlüsseln eines Passwortes.
    /// </summary>
    public static class StringEncryptDecrypt
    {
        /// <summary>
        /// Verschlüsseln des Strings strText.
        /// </summary>
        /// <param name="strText"></param>
        /// <returns>Verschlüsselten Text.</returns>
        public static string Encrypt(string strText)
        {
            string strIV;
            string strKeyValue;

            // retrieve two random Base64 strings from generated Rijndael keys
            using (Rijndael rjCrypto = Rijndael.Create())
            {
                // The generated key serves only as random characters: a default 256-bit key gives
                // 44 Base64 characters, so the 20- and 41-character cuts below always fit.
                rjCrypto.GenerateKey();
                strIV = Convert.ToBase64String(rjCrypto.Key);
                rjCrypto.GenerateKey();
                strKeyValue = Convert.ToBase64String(rjCrypto.Key);
            }

            // cut out 20 chars for a new IV
            strIV = strIV.Substring(0, 20);

            // cut out 41 chars for a new Key
            strKeyValue = strKeyValue.Substring(0, 41);

            byte[] plainText = Encoding.Unicode.GetBytes(strText);

            string strReturn;

            using (Aes aesContainer = Aes.Create())
            {
                // strIV is the PBKDF2 password and the ASCII bytes of strKeyValue are the salt;
                // the same pair always derives the same key and IV, which lets Decrypt repeat this
                // step.
                Rfc2898DeriveBytes rfcPassword = new Rfc2898DeriveBytes(strIV, Encoding.ASCII.GetBytes(strKeyValue));

                aesContainer.Key = rfcPassword.GetBytes(32);
                // Both values come from one derivation stream, so the IV is the 16 bytes after the
                // first 32; swapping these calls changes both.
                aesContainer.IV = rfcPassword.GetBytes(16);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aesContainer.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        // Write all data to the crypto stream and flush it.
                        csEncrypt.Write(plainText, 0, plainText.Length);
                        // Closing writes the final padded block before msEncrypt is read; ToArray
                        // still works on the closed MemoryStream.
                        csEncrypt.Close();
                    }

                    // The token is IV characters 0-9, key characters 20-40, this ciphertext, key
                    // characters 0-19, then IV characters 10-19, which is 61 fixed characters in
                    // all.
                    strReturn = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }

            // combine Crypted text with Key grabbings
            return strIV.Substring(0, 10) + strKeyValue.Substring(20, 21) + strReturn + strKeyValue.Substring(0, 20) + strIV.Substring(10, 10);
        }

        /// <summary>
        /// Entschlüsseln des Strings String cryptText.
        /// </summary>
        /// <param name="strCryptText"></param>
        /// <returns>Entschlüsselter Text.</returns>
        public static string Decrypt(string strCryptText)
        {
            int lengthCryptText = strCryptText.Length;

            // Shorter input cannot hold the 61 fixed characters, so it is returned unchanged.
            if (lengthCryptText >= 61)
            {
                // grab the IV from the last 10 and first 10 chars
                string strIV = strCryptText.Substring(0, 10) + strCryptText.Substring(lengthCryptText - 10, 10);

                // grab the Key from the 20 chars before the last 10 and the mid 21 chars
                string strKeyValue = strCryptText.Substring(lengthCryptText - 30, 20) + strCryptText.Substring(10, 21);

                // substring the Base64 coded crypted text
                byte[] toDecryptArray = Convert.FromBase64String(strCryptText.Substring(31, lengthCryptText - 61));

                string returnValue = null;

                using (Aes aesContainer = Aes.Create())
                {
                    // Password and salt are rebuilt in the order Encrypt cut them. For example, a
                    // 100-character token gives IV characters 0-9 and 90-99, key characters 70-89
                    // and 10-30, and ciphertext characters 31-69.
                    Rfc2898DeriveBytes rfcPassword = new Rfc2898DeriveBytes(strIV, Encoding.ASCII.GetBytes(strKeyValue));

                    aesContainer.Key = rfcPassword.GetBytes(32);
                    aesContainer.IV = rfcPassword.GetBytes(16);

                    using (MemoryStream msDecrypt = new MemoryStream())
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, aesContainer.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            // Write all data to the stream.
                            csDecrypt.Write(toDecryptArray, 0, toDecryptArray.Length);
                            csDecrypt.Close();
                        }

                        // Decoded as UTF-16 to match the Encoding.Unicode bytes that Encrypt
                        // encrypted.
                        returnValue = Encoding.Unicode.GetString(msDecrypt.ToArray());
                    }
                }

                return returnValue;
            }

            // return if string is not crypted
            return strCryptText;
        }
    }
}
