using System;
using System.Collections.Generic;
using System.Linq;
using Telmeria.Utility;
using Telmeria.Sysatia.Sync.Database;
using Telmeria.Sysatia.Interface;

namespace Telmeria.Sysatia.Sync.AI
{
    /// <summary>
    /// Provides static convenient method to retrieve changes between a local File, its corresponding entry in the database, and its remote counter part.
    /// It takes care of upating the database whenever a change has been 'neutralized'
    /// </summary>
    public static class ChangeChecker
    {
        private delegate IEnumerable<Change> HandleChange(File local, File db, IStorableObject remote);
        /// <summary>
        /// Keyed by (local exists, db exists, remote exists). The all-false case has no entry, and
        /// CheckChange returns NoChange for it.
        /// </summary>
        private static readonly Dictionary<Tuple<bool, bool, bool>, HandleChange> HandleChangeMap = new Dictionary<Tuple<bool, bool, bool>, HandleChange>
        {
            // nothing local, nothing in db, but remote....
            { Tuple.Create(false, false, true), Remote },
            // nothing local, nothing remote, but db...
            { Tuple.Create(false, true, false), Db },
            // nothing local, but db and remote
            { Tuple.Create(false, true, true), RemoteDb },
            // no remote, nothing in db, but local
            { Tuple.Create(true, false, false), Fs },
            // remote, but nothing in db, but local
            { Tuple.Create(true, false, true), FsRemote },
            // no remote but db and local
            { Tuple.Create(true, true, false), FsDb },
            // everything
            { Tuple.Create(true, true, true), FsRemoteDb }
        };
        private static readonly IEnumerable<Change> NoChange = Enumerable.Empty<Change>();

        /// <summary>
        /// Returns the changes between the 3 provided version number, and if possible,
        /// updates the db in consequence to the change 'neutralized' (so that next calls to this method won't raise the same change event)
        /// </summary>
        /// <param name="local">local/filesystem version of the file. Null if does not exit</param>
        /// <param name="db">database version of the file. Null if does not exit</param>
        /// <param name="remote">remote version of the file. Null if does not exit</param>
        /// <returns></returns>
        public static IEnumerable<Change> CheckChange(File local, File db, IStorableObject remote)
        {
            // The order of the tuple must match the map keys: local, db, remote.
            var actionExisted = Tuple.Create(local != null, db != null, remote != null);
            HandleChange action;
            if (HandleChangeMap.TryGetValue(actionExisted, out action))
                return action(local, db, remote);
            return NoChange;
        }

        //////// convenients methods to handle each casees /////////

        private static IEnumerable<Change> FsRemoteDb(File local, File db, IStorableObject remote)
        {
            // truly handle case where we have a local file with a entry in db
            // and a remote file with possibly a whole other different version number

            // there is some kind of conflict if local file hash doesn'match db entry has
            // and remote file hash doesn't match db entry has
            // --- but !!! only regarding the hash !!! the file have to be synchronized anyway if there is some kind of difference
            // issue a conflict event on those condition

            // special care if folders
            if (IsFolder(local) && IsFolder(db) && IsFolder(remote))
                return NoChange;
            else if (IsFolder(local) != IsFolder(remote))
                return new[] { new Change(local, Change.ActionType.ChangeConflict, string.Empty, null, false, 0) };
            else
            {
                // Past the folder checks, local and remote are the same kind. A file on both sides
                // is compared by hash.
                IHash localHash = local.Hash;
                IHash remoteHash = remote.Hash;
                IHash dbHash = db.Hash;

                if (localHash.Equals(remoteHash))
                {
                    // Same content on both sides means nothing needs transferring. The db is
                    // refreshed if its hash, size or date drifted, so the next check stays quiet.
                    if (!localHash.Equals(dbHash) || local.Size != db.Size || local.LastModifiedDate != db.LastModifiedDate)
                        Model.Instance.DBHandler.Update(local, true);
                    return NoChange;
                }
                else
                {
                    Change[] changes = new Change[1];
                    // A conflict is raised only when all three hashes differ, for example db=A,
                    // local=B, remote=C.
                    if (!dbHash.Equals(localHash) && !localHash.Equals(remoteHash) && !dbHash.Equals(remoteHash)) // normal change --> conflict
                    {
                        changes[0] = new Change(local, Change.ActionType.ChangeConflict, string.Empty, null, false, 0);
                    }
                    else if (!dbHash.Equals(localHash)) // local file last revision, upload needed
                    {
                        // For example, local 120 and remote 100 give +20.
                        long sizeDelta = local.Size - remote.Size;
                        changes[0] = new Change(local, Change.ActionType.Upload, string.Empty, null, false, sizeDelta);
                    }
                    else if (!localHash.Equals(remoteHash)) // remote file last revision, download needed
                    {
                        long sizeDelta = remote.Size - local.Size;
                        File nfile = File.FromIStorableObject(remote, false);
                        nfile.Id = db.Id; // we need to keep the db id in order to update it on remote move or rename or download
                        changes[0] = new Change(nfile, Change.ActionType.Download, string.Empty, null, false, sizeDelta);
                    }
                    return changes;
                }
            }
        }

        private static IEnumerable<Change> FsRemote(File local, File db, IStorableObject remote)
        {
            // handle case where no entry in db but file local have a remote counter part by updating db
            // and if the versin numbers match. If not, raise a conflict (one file need to be downloaded), ease syncer job

            if ((IsFolder(local) && IsFolder(remote)) || // special care if files are directories, they can't be 'conflicting'
                (!IsFolder(local) && local.Hash.Equals(remote.Hash))) // nominal case, files hash are the same
            {
                // update db (!!! don't forget that db entry have the virtual flag to true !!!)
                Model.Instance.DBHandler.Insert(local, true);
                return NoChange;
            }
            else
            {
                // opps ! we have a conflict
                return new[] {
                    new Change(local, Change.ActionType.ChangeConflict, string.Empty, null, false, 0),
                };
            }
        }

        private static IEnumerable<Change> FsDb(File local, File db, IStorableObject remote)
        {
            // handle case where we have a local file with an entry in db,
            // but no 'remote' counter part (that is to say deleted remotely)
            // raise a 'remove local file' event, or a conflict when once one has
            // been deleted

            Change[] res = new Change[1];
            // A file on one side against a folder on the other gives a conflict.
            if (IsFolder(local) != IsFolder(db))
            {
                res[0] = new Change(local, Change.ActionType.ChangeConflict, string.Empty, null, false, local.Size);
            }
            else if (IsFolder(local) && IsFolder(db) || local.Hash.Equals(db.Hash)) // files are folders or hash is the same, nominal case
            {
                res[0] = new Change(local, Change.ActionType.LocalDelete, string.Empty, null, false, -local.Size);
            }
            else
            {
                // opps, the file remote have been deleted, 
                // but a change occured to the local file once this one have been deleted remotely
                // so upload it remotely
                res[0] = new Change(local, Change.ActionType.Upload, string.Empty, null, false, local.Size);
            }
            return res;
        }

        private static IEnumerable<Change> RemoteDb(File local, File db, IStorableObject remote)
        {
            // handle case where no file in the filesystem, but a remote file and an entry still in database
            // then we should remove the remote file
            // and if remote hash doesn't match the one in db, download it instead

            Change[] res = new Change[1];
            File nfile = File.FromIStorableObject(remote, false);
            nfile.Id = db.Id; // we need to keep the db id in order to update it on remote deletion or download
            // An unchanged remote entry mirrors the local deletion. A remote entry edited since
            // the last sync is downloaded back instead.
            if (remote.Folder && db.Folder || remote.Hash.Equals(db.Hash))
            {
                res[0] = new Change(nfile, Change.ActionType.RemoteDelete, string.Empty, null, false, -remote.Size);
            }
            else
            {
                res[0] = new Change(nfile, Change.ActionType.Download, string.Empty, null, false, remote.Size);
            }
            return res;
        }

        private static IEnumerable<Change> Fs(File local, File db, IStorableObject remote)
        {
            // no remote counter part, no entry in database, only a file in the filesystem
            // just tell to the model to upload it

            return new[] { new Change(local, IsFolder(local) ? Change.ActionType.RemoteMkdir : Change.ActionType.Upload, string.Empty, null, false, local.Size) };
        }

        private static IEnumerable<Change> Remote(File local, File db, IStorableObject remote)
        {
            // no entry in database, no file locally, just a remote file.
            // raise a download event to the model

            return new[] { new Change(File.FromIStorableObject(remote, false), IsFolder(remote) ? Change.ActionType.LocalMkdir : Change.ActionType.Download, string.Empty, null, false, remote.Size) };
        }

        private static IEnumerable<Change> Db(File local, File db, IStorableObject remote)
        {
            // ok, now it's weird, no local file, no remote counter file, but still an entyr in database
            // just purge the db entry, as well as all the file inside if it was a folder (recursive delete)

            Model.Instance.DBHandler.Delete(db, true);
            return NoChange;
        }

        private static bool IsFolder(IStorableObject file)
        {
            return file.Folder;
        }
    }
}
