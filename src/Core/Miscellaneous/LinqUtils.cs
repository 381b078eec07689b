/*
 * Extension helpers over sequences: splitting by a predicate, appending items to a collection, and
 * finding the first matching index.
 */
using System;
using System.Collections.Generic;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   public static class LinqUtils {
      /// <summary>
      ///    Partition the given enumerable to two lists: one with all elements satisfying the predicate, and the other
      ///    one with all elements which don't.
      /// </summary>
      public static Tuple<IList<TSource>, IList<TSource>> Partition<TSource>(this IEnumerable<TSource> source,
                                                                             Func<TSource, bool> predicate) {
         // Each element is tested once and keeps its source order, e.g. [1,2,3,4] with an even
         // test gives ([2,4],[1,3]).
         var yes = new List<TSource>();
         var no = new List<TSource>();

         foreach (var t in source) {
            if (predicate(t)) {
               yes.Add(t);
            }
            else {
               no.Add(t);
            }
         }

         return Tuple.Create(yes as IList<TSource>, no as IList<TSource>);
      }

      public static void AddRange<T>(this ICollection<T> destination, IEnumerable<T> source) {
         foreach (var item in source) {
            destination.Add(item);
         }
      }

      /// <summary>
      /// Returns the zero-based position of the first match and stops enumerating there, e.g.
      /// [5,7,9] with x &gt; 6 gives 1; an empty or unmatched sequence gives -1.
      /// </summary>
      public static int FirstIndex<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate) {
         using (var enu = source.GetEnumerator()) {
            var i = 0;
            while (enu.MoveNext()) {
               if (predicate(enu.Current)) {
                  return i;
               }
               ++i;
            }
         }

         return -1;
      }
   }
}
