/*
 * Drops local deletions of files that were uploaded less than two minutes before the current UTC
 * time, logging each drop.
 */
using System;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   public sealed class RecentUploadFilter : IChangeFilter {
      private static TimeSpan _delay = new TimeSpan(0, 2, 0);

      public bool IsMatch(Change c) {
         var drop = c.Action == Change.ActionType.LocalDelete && DateTime.UtcNow - c.File.LastUploadDate < _delay;
         if (drop) {
            Utility.Log.Main.Debug("Drop delete on {0}", c.File.FullPath);
         }

         return drop;
      }

      /// <summary>
      /// Only changes can be matched; a bare path throws.
      /// </summary>
      public bool IsMatch(string path) => throw new NotImplementedException("IsMatch");
   }
}
