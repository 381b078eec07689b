/*
 * Pipeline stage that takes modification conflicts out of the change stream and settles them on
 * disk. Other changes pass through unchanged. For a conflict it raises an event and renames the
 * local item aside. It then queues both the original and the renamed path for synchronization.
 */
using System;
using System.Collections.Generic;
using Telmeria.Utility;
using System.IO;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync.AI
{
	internal class ConflictHandler : IPipelineElement
	{
		public ConflictHandler ()
		{
		}

        private void HandleChangeConflict(Change ch)
        {
            Model.Instance.RaiseConflictEvent(this, new ConflictEventArgs(ConflictEventArgs.ConflictKind.ModificationConflict, ch.File, null));

            File conflicted = ch.File;

            Log.Main.Info("Conflict detectd on {0}.", conflicted.FullPath);
            try
            {
                string localPath = conflicted.LocalPath;
                string dir = Path.GetDirectoryName(localPath);
                string filename = Path.GetFileName(localPath);
                bool isDir = Directory.Exists(localPath);
                // Picks an alternative name. A candidate is accepted only when neither a file nor
                // a directory of that name exists in the same folder.
                string altName = PathUtils.FindConflictingName(Translations.CONFLICT_KIND_CHANGE, filename, isDir, (alt) =>
                {
                    return !System.IO.File.Exists(Path.Combine(dir, alt)) && !Directory.Exists(Path.Combine(dir, alt));
                });
                altName = Path.Combine(dir, altName);
                if (isDir)
                {
                    Directory.Move(conflicted.LocalPath, altName);
                    Model.Instance.ApiProxy.TemporaryBlackList(conflicted.LocalPath, true);
                }
                else
                    System.IO.File.Move(conflicted.LocalPath, altName);

                conflicted.Delete();
                Model.Instance.ApiProxy.QueueSynchronization(conflicted, 5000);
                Model.Instance.ApiProxy.QueueSynchronization(new File(altName), 5000);
            }
            catch (Exception ex)
            {
                // Any failure is only logged, and the conflicting change is still dropped from the
                // pipeline.
                Log.Main.Error("Conflict on {0} left unsolved : {1}", conflicted.FullPath, ex);
            }
        }

        public IEnumerable<Change> ProcessChange(Change ch)
        {
            // Because this is an iterator, its body, and so the conflict handling, runs only when
            // the caller enumerates the result.
            if (ch.Action == Change.ActionType.ChangeConflict)
                HandleChangeConflict(ch);
            else
                yield return ch;
        }
    }
}
