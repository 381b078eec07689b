/*
 * Holds a login and the password in encrypted form, passing the login as the second argument to
 * Encryption on both encrypt and decrypt. The password is only decrypted when DecryptedPassword is
 * read, and each read returns a new read-only SecureString.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   public class Identifiers {
      private Encryption Encryptor;
      public Identifiers(string login, string decryptedPassword) {
         if (login == null) {
            throw new ArgumentNullException(nameof(login));
         }

         if (decryptedPassword == null) {
            throw new ArgumentNullException(nameof(decryptedPassword));
         }

         this.Encryptor = new Encryption();

         this.Login = login;
         // Login is set first because the password is encrypted with it, and the same login must
         // be in place when decrypting.
         this.EncryptedPassword = this.Encryptor.Encrypt(decryptedPassword, login);
      }

      /// <summary>
      /// With this constructor, Login must be set before DecryptedPassword is read or assigned,
      /// since both pass Login to the encryptor.
      /// </summary>
      public Identifiers() {
         this.Encryptor = new Encryption();
      }

      public string Login { get; set; }
      public string EncryptedPassword { get; set; }

      public SecureString DecryptedPassword {
         get {
            string unencryptedString = this.Encryptor.Decrypt(this.EncryptedPassword, this.Login);

            SecureString secureString = new SecureString();
            foreach (char c in unencryptedString) {
               secureString.AppendChar(c);
            }
            secureString.MakeReadOnly();

            return secureString;
         }
         set {
            var ptr = IntPtr.Zero;
            string unencryptedString = string.Empty;

            try {

               ptr = Marshal.SecureStringToBSTR(value);

               if (ptr != IntPtr.Zero) {
                  unencryptedString = Marshal.PtrToStringBSTR(ptr);
                  this.EncryptedPassword = this.Encryptor.Encrypt(unencryptedString, this.Login);
               }
               else {
                  throw new ArgumentNullException();
               }
            }
            finally {
               // Frees the unmanaged BSTR copy of the password even when encryption throws.
               if (ptr != IntPtr.Zero) {
                  Marshal.FreeBSTR(ptr);
               }
            }
         }
      }

      public bool IsEmpty() {
         return string.IsNullOrEmpty(Login);
      }
   }
}
