using System;
using System.IO;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   internal static class PathUtils {
      public static bool IsDirectory(this FileSystemInfo info) {
         // unix socket case
         if (info.Attributes == (FileAttributes) (-1)) {
            return Directory.Exists(info.FullName);
         }

         return (info.Attributes & FileAttributes.Directory) != 0;
      }

      /// <summary>
      ///    Generate a unique name for a local conflict, using the system date and a counter.
      /// </summary>
      public static string FindConflictingName(string conflictKind, string name, bool isDir, Func<string, bool> isAcceptable) {
         /*
          * If not dir, we have to take extension in account:
          *     foo.jpg -> foo (KIND Conflict DATE).jpg
          */
         var extension = string.Empty;
         if (!isDir) {
            extension = Path.GetExtension(name);
            name = Path.GetFileNameWithoutExtension(name);
         }
         var newName = string.Format(Translations.CONFLICT_FIRST_PATT, name, conflictKind, DateTime.Now.ToString(Translations.CONFLICT_DATE_FMT), extension);

         var i = 1;
         while (!isAcceptable(newName)) {
            newName = string.Format(Translations.CONFLICT_OTHER_PATT, name, conflictKind,
                                    DateTime.Now.ToString(Translations.CONFLICT_DATE_FMT), i, extension);
            ++i;
         }
         return newName;
      }

      /// <summary>
      ///    Substitute environment variables in the given paths.
      /// </summary>
      /// <param name="input">input path to parse</param>
      /// <returns>
      ///    The given path with any known env variables replaced.
      /// </returns>
      public static string SubstituteEnvironmentVars(string input) {
         //take care of wnidow roaming folder so all windows
         //clients sync the same
         try
         {
             string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
             var info = new FileInfo(input);
             var fullName = info.FullName;
             if (fullName.StartsWith(userProfile))
             {
                 fullName = RootPathController.Combine("%USERPROFILE%", fullName.Substring(userProfile.Length));
             }

             return RootPathController.NormalizedPath(fullName);
         }
         catch (Exception)
         {
             // ignore
         }

         return input;
      }

      public static string MatchEnvironmentVars(string input) {

         //take care of wnidow roaming folder so all windows
         //clients sync the same
         try
         {
            if (input.StartsWith("%USERPROFILE%"))
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                input = RootPathController.Combine(userProfile, input.Substring("%USERPROFILE%".Length));
            }

           if (!Directory.Exists(input)) {
              return string.Empty;
           }

            return RootPathController.NormalizedPath(input);
         }
         catch (Exception)
         {
             // ignore
         }

         return string.Empty;
      }
   }
}
