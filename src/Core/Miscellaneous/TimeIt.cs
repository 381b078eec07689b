/*
 * Logs how long nested code blocks take, keeping a per-thread stack of block names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Telmeria.Sysatia.Sync.Miscellaneous {
   public class TimeIt : IDisposable {
      private static ThreadLocal<Stack<string>> _history;
      private readonly Stopwatch _stopwatch;

      public TimeIt(string blockName) {
         // The stack enumerates newest first, so Reverse prints outer/inner, e.g. "sync/scan".
         _history.Value.Push(blockName);
         Utility.Log.Main.Debug("[BENCHMARK] Start block {0}",
                                string.Join("/", _history.Value.Reverse()));
         _stopwatch = Stopwatch.StartNew();
      }

      static TimeIt() {
         _history = new ThreadLocal<Stack<string>>(() => new Stack<string>(10));
      }

      /// <summary>
      /// Pops the top name, so nested instances must be disposed in reverse order on the thread
      /// that created them.
      /// </summary>
      public void Dispose() {
         var total = _stopwatch.Elapsed;
         var history = string.Join("/", _history.Value.Reverse());
         _history.Value.Pop();

         Utility.Log.Main.Debug("[BENCHMARK] {0} took {1}ms",
                                history,
                                total.TotalMilliseconds);
      }
   }
}
