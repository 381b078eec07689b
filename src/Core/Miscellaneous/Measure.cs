/*
 * Formats a quantity with a 1024-based prefix.
 */
using System;
using System.Linq;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   public class Measure {
      private static readonly string[] _metrics = {"", "K", "M", "G", "T", "P"};

      public static string GetHumanFriendlyValue(double qty, int precision = 2, string unit = null) {
         unit = unit ?? Translations.BYTE_UNIT;
         if (qty > 1d) {
            // For 1536: at i=2 the value drops below 1, so it returns 1536/1024 = 1.5 with prefix
            // "K"; values past "P" stay in "P".
            for (var i = 0; i <= _metrics.Count(); i++) {
               var val = qty / Math.Pow(1024, i);
               if (val < 1 || i == _metrics.Count()) { // past the last unit: in the last unit
                  return Math.Round(val * 1024, precision) + " " + _metrics[i - 1] + unit;
               }
            }
         }
         // Quantities of 1 or less are only rounded.
         return Math.Round(qty, precision) + " " + unit;
      }
   }
}
