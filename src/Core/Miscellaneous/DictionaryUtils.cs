/*
 * Adds a lookup that returns the stored value, or the caller's default when the key is absent,
 * without inserting it.
 */
using System.Collections.Generic;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   public static class DictionaryUtils {
      public static TValue GetDefault<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key,
                                                    TValue defaultValue) {
         TValue ret;
         return source.TryGetValue(key, out ret) ? ret : defaultValue;
      }
   }
}
