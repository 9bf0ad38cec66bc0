/*
 * Provides two separate symmetric schemes for strings and byte arrays. The first uses TripleDES
 * with a fixed key and IV that the static constructor sets up once; strings go through UTF-16
 * bytes and Base64 text. The second uses Rijndael with a key and IV derived from a password by
 * PasswordDeriveBytes. Its encrypt and decrypt methods must derive the key and IV in the same
 * order to round-trip.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace App.Security {
    // Summary:
    //     Class for symmetric encryption and decryption
    internal class CryptoHelper {
        /// <summary>
        /// Set only by the static constructor and shared by every TripleDES encrypt and decrypt
        /// call.
        /// </summary>
        private static readonly byte[] Key;
        private static readonly byte[] IV;
        static CryptoHelper(){
            string hack = "PLACEHOLDERKEYPLACEHOLDERKEYPLAC";
            // Swaps the two halves of the text before decoding, so "ABCD" becomes "CDAB".
            // Thirty-two Base64 characters decode to 24 bytes, which is a TripleDES key length.
            hack = hack.Substring(hack.Length / 2) + hack.Substring(0, hack.Length / 2);
            Key = Convert.FromBase64String(hack);
            IV = Convert.FromBase64String("PLACEHOLDER=");
        }


        /// <summary>
        /// Returns Base64 of the ciphertext of the UTF-16 bytes; DecryptString reverses both steps.
        /// </summary>
        internal static string EncryptString(string plainText) { 
            return Convert.ToBase64String(EncryptBytes(Encoding.Unicode.GetBytes(plainText)));
        }
        internal static byte[] EncryptBytes(byte[] data) {
            var memoryStream = new MemoryStream();
            TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, tripleDESCryptoServiceProvider.CreateEncryptor(Key, IV), CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            // Closing the CryptoStream writes the final padded block. MemoryStream.ToArray still
            // works after the stream is closed, so the return value holds the full ciphertext.
            cryptoStream.Close();
            memoryStream.Close();
            return memoryStream.ToArray();
        }



        internal static string DecryptString(string cipherText) {
            return Encoding.Unicode.GetString(DecryptBytes(Convert.FromBase64String(cipherText)));

        }
        /// <summary>
        /// Uses the same stream pattern as EncryptBytes but with a decryptor, so the padding is
        /// stripped and the result has the original plaintext length.
        /// </summary>
        internal static byte[] DecryptBytes(byte[] data) {
            var memoryStream = new MemoryStream();
            TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, tripleDESCryptoServiceProvider.CreateDecryptor(Key, IV), CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            cryptoStream.Close();
            memoryStream.Close();
            return memoryStream.ToArray();
        }

        internal static byte[] EncryptStringWithPassword(string plainText, string password) {
            return EncryptBytesWithPassword(Encoding.Unicode.GetBytes(plainText), password);
        }


        internal static byte[] EncryptBytesWithPassword(byte[] data, string password) {
            // The salt is the ASCII digits of the password length, so the password "secret" gives
            // the salt "6". The same password therefore always yields the same key and IV.
            byte[] rgbSalt = Encoding.ASCII.GetBytes(password.Length.ToString());
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, rgbSalt);
            // The first GetBytes call takes 32 bytes for the key and the second takes the next 16
            // for the IV. DecryptBytesWithPassword makes the calls in the same order.
            ICryptoTransform encryptor = new RijndaelManaged().CreateEncryptor(pdb.GetBytes(32), pdb.GetBytes(16));
            var memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            // Writes the final padded block before the underlying stream is closed, so ToArray
            // returns the whole ciphertext.
            cryptoStream.FlushFinalBlock();
            memoryStream.Close();
            cryptoStream.Close();
            return memoryStream.ToArray();
        }


        /// <summary>
        /// Reverses EncryptStringWithPassword by reading the decrypted bytes as UTF-16.
        /// </summary>
        internal static string DecryptBytesToString(byte[] data, string password) {
            byte[] array = DecryptBytesWithPassword(data, password);
            return Encoding.Unicode.GetString(array, 0, array.Length);
        }


        internal static byte[] DecryptBytesWithPassword(byte[] data, string password) {
            byte[] rgbSalt = Encoding.ASCII.GetBytes(password.Length.ToString());
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, rgbSalt);
            ICryptoTransform decryptor = new RijndaelManaged().CreateDecryptor(pdb.GetBytes(32), pdb.GetBytes(16));
            var memoryStream = new MemoryStream(data);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            var memoryStream2 = new MemoryStream();
            // Copies one byte at a time until ReadByte returns -1 at the end of the decrypted
            // data.
            for (int num = cryptoStream.ReadByte(); num >= 0; num = cryptoStream.ReadByte()) {
                memoryStream2.WriteByte((byte)num);
            }
            memoryStream2.Close();
            return memoryStream2.ToArray();
        }
    }
}
