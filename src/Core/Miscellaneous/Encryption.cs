/*
 * Turns a text into Base64 that only the same key string can turn back, and turns it back again.
 * Encrypt draws a fresh salt, derives an AES key and a MAC key from the key string through Derive,
 * and encrypts with a fresh IV. It then appends an HMAC over the salt, IV and cipher text. Decrypt
 * splits those parts again, rederives both keys from the stored salt, and checks the MAC before it
 * decrypts anything.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   /// <summary>
   ///    AES, keyed by a secret (the login) through PBKDF2 with a salt of each text's own, and authenticated by
   ///    HMAC-SHA256; the result is Base64 of the salt, the IV, the cipher text and the MAC.
   /// </summary>
   public class Encryption {
      private const int SALT_SIZE = 16, IV_SIZE = 16, MAC_SIZE = 32, ITERATIONS = 100000;

      private static void Derive(string key, byte[] salt, out byte[] cipherKey, out byte[] macKey) {
         using (var derive = new Rfc2898DeriveBytes(key, salt, ITERATIONS, HashAlgorithmName.SHA256)) {
            cipherKey = derive.GetBytes(32);
         }
         using (var hmac = new HMACSHA256(cipherKey)) {
            // The MAC key is derived from the cipher key, so a single PBKDF2 run gives both keys.
            macKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("mac"));
         }
      }

      private static byte[] Mac(byte[] secret, byte[] data, int count) {
         using (var hmac = new HMACSHA256(secret)) {
            return hmac.ComputeHash(data, 0, count);
         }
      }

      public string Encrypt(string text, string key) {
         var salt = new byte[SALT_SIZE];
         using (var random = RandomNumberGenerator.Create()) {
            random.GetBytes(salt);
         }
         byte[] cipherKey, macKey;
         Derive(key, salt, out cipherKey, out macKey);
         using (var aes = Aes.Create()) {
            aes.Key = cipherKey;
            aes.GenerateIV();
            using (var encryptor = aes.CreateEncryptor()) {
               var data = Encoding.UTF8.GetBytes(text);
               // For example, a 5-byte text pads to one 16-byte block, giving 48 bytes of message;
               // adding 32 bytes of MAC gives 80 bytes, which is 108 Base64 characters.
               var message = salt.Concat(aes.IV).Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray();
               return Convert.ToBase64String(message.Concat(Mac(macKey, message, message.Length)).ToArray());
            }
         }
      }

      /// <exception cref="FormatException">when text is not something Encrypt gave for that key</exception>
      public string Decrypt(string text, string key) {
         var data = Convert.FromBase64String(text);
         // The minimum is 80 bytes: salt, IV, one padded AES block and the MAC, since even an
         // empty text encrypts to one 16-byte block.
         if (data.Length < SALT_SIZE + IV_SIZE + 16 + MAC_SIZE) {
            throw new FormatException("cannot decrypt: too short");
         }
         byte[] cipherKey, macKey;
         Derive(key, data.Take(SALT_SIZE).ToArray(), out cipherKey, out macKey);
         var length = data.Length - MAC_SIZE;
         var mac = Mac(macKey, data, length);
         // ORs together the XOR of each pair of MAC bytes, so all 32 bytes are compared and any
         // difference leaves a nonzero result.
         if (mac.Select((b, i) => b ^ data[length + i]).Aggregate(0, (diff, b) => diff | b) != 0) {
            throw new FormatException("cannot decrypt: wrong key or altered text");
         }
         try {
            using (var aes = Aes.Create()) {
               aes.Key = cipherKey;
               aes.IV = data.Skip(SALT_SIZE).Take(IV_SIZE).ToArray();
               using (var decryptor = aes.CreateDecryptor()) {
                  return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, SALT_SIZE + IV_SIZE, length - SALT_SIZE - IV_SIZE));
               }
            }
         }
         catch (CryptographicException ex) {
            // The exception is wrapped so that callers catch only FormatException, as they already
            // do for bad Base64 or a failed MAC.
            throw new FormatException("cannot decrypt: " + ex.Message, ex);
         }
      }
   }
}
