/*
 * Orders paths ordinally, except that at the first differing character a '/' sorts before any
 * other character.
 */
using System;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   internal class PathComparer : StringComparer {
      public override int Compare(string x, string y) {
         var length = (x.Length > y.Length) ? y.Length : x.Length;

         for (int i = 0; i < length; ++i) {
            if (x[i] == y[i]) {
               continue;
            }
            // So "a/x" precedes "a.b" although '.' is ordinally lower, keeping a folder's children
            // right after it.
            if (x[i] == '/' && y[i] != '/') {
               return -1;
            }
            if (y[i] == '/' && x[i] != '/') {
               return 1;
            }
            return StringComparer.Ordinal.Compare(x, y);
         }
         // When one path is a prefix of the other, the shorter one sorts first.
         return StringComparer.Ordinal.Compare(x, y);
      }

      public override bool Equals(string x, string y) => StringComparer.Ordinal.Equals(x, y);
      public override int GetHashCode(string obj) => StringComparer.Ordinal.GetHashCode(obj);
   }
}
