using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   public class RegexUtilities {
      /// <summary>
      /// Set only by DomainMapper during an IsValidEmail call.
      /// </summary>
      private bool invalid;

      /// <summary>
      ///    Test an string if it's a valid email using Regex.
      /// </summary>
      /// <param name="strIn">The string that needs to be tested.</param>
      /// <returns>True if the string is a valid email, false if not.</returns>
      public bool IsValidEmail(string strIn) {
         // Reset first, because DomainMapper can only ever set the flag to true.
         invalid = false;
         if (string.IsNullOrEmpty(strIn)) {
            return false;
         }

         // Use IdnMapping class to convert Unicode domain names.
         try {
            // The regex matches from the first '@' to the end. That domain part is converted to
            // its ASCII form before the format check.
            strIn = Regex.Replace(strIn, @"(@)(.+)$", DomainMapper, RegexOptions.None);
         }
         catch (Exception) {
            return false;
         }

         // An IDN conversion failure is reported through the flag rather than as an exception.
         if (invalid) {
            return false;
         }

         // Return true if strIn is in valid e-mail format.
         try {
            // IgnoreCase lets upper-case letters pass the [a-z] classes.
            return Regex.IsMatch(strIn, @"^(?(\"")(\""[^\""]+?\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$",
                RegexOptions.IgnoreCase);
         }
         catch (Exception) {
            return false;
         }
      }

      /// <summary>
      ///    Test an string if it's a valid phone number using Regex.
      /// </summary>
      /// <param name="strIn">The string that needs to be tested.</param>
      /// <returns>True if the string is a valid phone number, false if not.</returns>
      public bool IsValidPhoneNumber(string strIn) {
         invalid = false;
         if (string.IsNullOrEmpty(strIn)) {
            return false;
         }

         // Return true if strIn is in valid phone number format.
         try {
            // Only spaces are stripped. The result must be 0 or '+' plus two digits, followed by
            // exactly nine digits. For example, "+12 345 678 901" passes, while dashes or dots
            // fail.
            strIn = strIn.Replace(" ", string.Empty);
            return Regex.IsMatch(strIn, @"^(\+\d{2}|0)\d{9}$");
         }
         catch (Exception) {
            return false;
         }
      }

      /// <summary>
      ///    Maps the given string and hold the validity status.
      /// </summary>
      /// <param name="match">Given string.</param>
      /// <returns>The given string with all unicode domains converted.</returns>
      private string DomainMapper(Match match) {
         // IdnMapping class with default property values.
         IdnMapping idn = new IdnMapping();

         // Get the value to map.
         string domainName = match.Groups[2].Value;

         // On ArgumentException the domain is returned unconverted, and IsValidEmail then returns
         // false because of the flag.
         try {
            // Convert the unicode name to ascii name.
            domainName = idn.GetAscii(domainName);
         }
         catch (ArgumentException) {
            // Invalid string that failed idn resolve
            invalid = true;
         }

         // Return the processed domain name.
         return match.Groups[1].Value + domainName;
      }
   }
}
