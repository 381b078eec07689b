using System;
using System.Security.Cryptography;
using System.Text;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   /// <summary>
   ///    AES, keyed by a secret (the login); the result is Base64.
   /// </summary>
   public class Encryption {
      private static readonly byte[] _salt = Encoding.UTF8.GetBytes("sysaTia sync client");

      private static Aes MakeCipher(string key) {
         var aes = Aes.Create();
         using (var derive = new Rfc2898DeriveBytes(key, _salt, 1000)) {
            aes.Key = derive.GetBytes(32);
            aes.IV = derive.GetBytes(16);
         }
         return aes;
      }

      public string Encrypt(string text, string key) {
         using (var aes = MakeCipher(key))
         using (var encryptor = aes.CreateEncryptor()) {
            var data = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
         }
      }

      /// <exception cref="FormatException">when text is not something Encrypt gave for that key</exception>
      public string Decrypt(string text, string key) {
         var data = Convert.FromBase64String(text);
         try {
            using (var aes = MakeCipher(key))
            using (var decryptor = aes.CreateDecryptor()) {
               return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
         }
         catch (CryptographicException ex) {
            throw new FormatException("cannot decrypt: " + ex.Message, ex);
         }
      }
   }
}
