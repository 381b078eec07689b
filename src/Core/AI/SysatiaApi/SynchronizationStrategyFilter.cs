/*
 * Pipeline element that passes a change through only if the container's strategy for that kind of
 * action is Allow. Downloads and local creations are governed by the download strategy, uploads
 * and remote creations by the upload strategy, deletions by the matching delete strategy, and
 * renames need both the transfer and the delete strategy on their side. Actions not listed in the
 * switch always pass.
 */
using System.Collections.Generic;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync.Miscellaneous;

namespace Telmeria.Sysatia.Sync.AI
{
    class SynchronizationStrategyFilter : IPipelineElement
    {
        public SynchronizationStrategyFilter() { }

        /// <summary>
        /// Returns true to drop. Example: a LocalRename whose container allows downloads but not
        /// local deletes is dropped.
        /// </summary>
        private static bool DropChange(Change change)
        {
            bool result = false;

            switch (change.Action)
            {
                case Change.ActionType.LocalMkdir:
                case Change.ActionType.LocalCopy:
                case Change.ActionType.Download:
                    result = (change.File.Container.DownloadStrategy != SynchronizedDir.ActionStrategy.Allow);
                    break;
                case Change.ActionType.RemoteMkdir:
                case Change.ActionType.RemoteCopy:
                case Change.ActionType.Upload:
                    result = (change.File.Container.UploadStrategy != SynchronizedDir.ActionStrategy.Allow);
                    break;
                case Change.ActionType.LocalDelete:
                    result = (change.File.Container.LocalDeleteStrategy != SynchronizedDir.ActionStrategy.Allow);
                    break;
                case Change.ActionType.RemoteDelete:
                    result = (change.File.Container.RemoteDeleteStrategy != SynchronizedDir.ActionStrategy.Allow);
                    break;
                case Change.ActionType.LocalRename:
                    result = (change.File.Container.DownloadStrategy != SynchronizedDir.ActionStrategy.Allow)
                        || (change.File.Container.LocalDeleteStrategy != SynchronizedDir.ActionStrategy.Allow);
                    break;
                case Change.ActionType.RemoteRename:
                    result = (change.File.Container.UploadStrategy != SynchronizedDir.ActionStrategy.Allow)
                        || (change.File.Container.RemoteDeleteStrategy != SynchronizedDir.ActionStrategy.Allow);
                    break;
            }

            return result;
        }

        /// <summary>
        /// An iterator yielding zero or one change; the check runs only when the result is
        /// enumerated.
        /// </summary>
        public IEnumerable<Change> ProcessChange(Change ch)
        {
            if (!DropChange(ch))
            {
                yield return ch;
            }
        }
    }
}
