using System;
using Microsoft.Win32;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   /// <summary>
   /// Every operation works under HKEY_CURRENT_USER.
   /// </summary>
   public class Registry {
      private Registry() { }

      /// <summary>
      ///    Export the key in the given RegistryDirectory
      /// </summary>
      public static void Export(string key, string value, string registryDirectory) {
         if (value == null) {
            value = string.Empty;
         }

         // Null is stored as an empty name, which in the Windows registry addresses the key's
         // default value.
         if (key == null) {
            key = string.Empty;
         }

         try {
            // CreateSubKey opens the path or creates it, so Export builds any missing directories.
            using (var subKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryDirectory)) {
               subKey.SetValue(key, value);
            }
         }
         catch (Exception e) {
            Utility.Log.Main.Warn("Failed to export key {0} in {1}: {2}", key, registryDirectory, e);
         }
      }

      /// <summary>
      ///    Import the key from the given RegistryDirectory,
      ///    or use the default value if nothing is found
      /// </summary>
      public static string Import(string key, string registryDirectory, string defaultValue = "") {
         var toReturn = defaultValue;
         try {
            using (RegistryKey subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryDirectory)) {
               // A missing directory or value yields null and throws here. The exception is
               // caught, so defaultValue is returned. Non-string values come back through
               // ToString.
               toReturn = subKey.GetValue(key).ToString();
            }
         }
         catch (Exception e) {
            Utility.Log.Main.Debug("Failed to import key {0} in {1}, taking default: {2}", key, registryDirectory, e);
         }

         return toReturn;
      }

      /// <summary>
      ///    Delete the key found in the given RegistryDirectory.
      /// </summary>
      public static void Delete(string key, string registryDirectory) {
         try {
            // CreateSubKey is used, so deleting from a directory that does not exist creates it
            // empty. A missing value throws and is logged as a warning.
            using (var subKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryDirectory)) {
               subKey.DeleteValue(key);
            }
         }
         catch (Exception e) {
            Utility.Log.Main.Warn("Failed to delete key {0} in {1}: {2}", key, registryDirectory, e);
         }
      }

      /// <summary>
      ///    Returns <code>true</code> if the given registry directory exists.
      /// </summary>
      /// <param name="name">Registry directory</param>
      /// <returns>
      ///    Returns <code>true</code> in case of success and <code>false</code> instead
      /// </returns>
      public static bool Exists(string name) {
         try {
            RegistryKey subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(name);
            if (subKey == null) {
               return false;
            }

            // Only existence is checked, so the handle is closed at once.
            subKey.Close();
            return true;
         }
         catch (Exception e) {
            Utility.Log.Main.Warn(e.ToString());
            return false;
         }
      }
   }
}
