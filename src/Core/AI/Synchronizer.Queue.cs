using System.Collections.Generic;
using System.Linq;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync.AI {
  internal partial class Synchronizer {
    /// <summary>
    /// True when obj is folder itself, lies under it, or folder is the container root (empty path).
    /// The "/" suffix keeps "a/bc" from counting as inside "a/b".
    /// </summary>
    static bool Covers(IStorableObject folder, IStorableObject obj)
    {
      return folder.RelativePath == obj.RelativePath || folder.RelativePath == string.Empty ||
        obj.RelativePath.StartsWith(folder.RelativePath + "/");
    }

    /// <summary>
    /// Add an object to the pending list of its container, then trigger a synchronization
    /// after msBeforeFlush ms (0: now, negative: queue only).
    /// </summary>
    public void QueueSynchronization(IStorableObject obj, int msBeforeFlush)
    {
      lock (_pendingSynchronizations) {
        List<IStorableObject> pending;
        if (!_pendingSynchronizations.TryGetValue(obj.IContainer.Name, out pending))
          _pendingSynchronizations[obj.IContainer.Name] = pending = new List<IStorableObject>();
        // Keeps the pending list free of nesting. An object already covered is dropped, and
        // entries the new object covers are removed before it is added.
        if (!pending.Any(p => Covers(p, obj))) {
          pending.RemoveAll(p => Covers(obj, p));
          pending.Add(obj);
        }
      }
      if (msBeforeFlush >= 0)
        TriggerSynchronization(msBeforeFlush);
    }
  }
}
