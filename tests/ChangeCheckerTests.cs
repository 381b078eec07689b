/*
 * Tests call ChangeChecker.CheckChange with the local file, the database record and the remote
 * descriptor for one path, any of them null, and check the single change it returns or, when none
 * is returned, what it did to the database. Known, Remote and Saved build the three sides from
 * text content. Hashes come from the logged-in account, so equal content gives equal hashes on
 * every side. Saved also inserts the record, and InDb reads the stored state back after the call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync;
using Telmeria.Sysatia.Sync.AI;
using Xunit;

namespace Telmeria.Sysatia.Tests
{
    /// <summary>
    /// Which change, or which database update, each of the seven cases of local / database / remote gives.
    /// </summary>
    public class ChangeCheckerTests : ModelTest
    {
        private readonly SynchronizedDir _sync;

        public ChangeCheckerTests()
        {
            Login();
            _sync = M.PathController.GetSynchronizedDirByName();
        }

        /// <summary>
        /// The hash is taken over the UTF-8 bytes, with a null first argument and no cancellation.
        /// </summary>
        private IHash Hash(string content)
        {
            return M.CurrentAccount.ComputeHash(null, new MemoryStream(Encoding.UTF8.GetBytes(content)), CancellationToken.None);
        }

        /// <summary>
        /// The size is the content length. Folders carry a null hash, so only files can match by
        /// hash.
        /// </summary>
        private Sync.File Known(string path, string content, bool folder = false)
        {
            return new Sync.File(path, _sync, DateTime.UtcNow, content.Length, folder ? null : Hash(content), folder);
        }

        private IStorableObject Remote(string path, string content, bool folder = false)
        {
            return new StorableObjectDescriptor(_sync, path, folder, folder ? null : Hash(content), content.Length);
        }

        /// <summary>
        /// The record is inserted before it is returned, so the returned object carries the Id the
        /// database gave it.
        /// </summary>
        private Sync.File Saved(string path, string content, bool folder = false)
        {
            var file = Known(path, content, folder);
            M.DBHandler.Insert(file);
            return file;
        }

        private Sync.File InDb(string path)
        {
            return _sync.GetFile(path);
        }

        /// <summary>
        /// Single() throws unless there is exactly one change, so this also asserts the count.
        /// </summary>
        private static Change.ActionType Single(System.Collections.Generic.IEnumerable<Change> changes)
        {
            return changes.Single().Action;
        }

        [Fact]
        public void OnlyOnOneSide()
        {
            // A path present on only one side is sent to the other side: files are transferred and
            // folders are created.
            Assert.Equal(Change.ActionType.Download, Single(ChangeChecker.CheckChange(null, null, Remote("r.txt", "r"))));
            Assert.Equal(Change.ActionType.LocalMkdir, Single(ChangeChecker.CheckChange(null, null, Remote("rd", "", true))));
            Assert.Equal(Change.ActionType.Upload, Single(ChangeChecker.CheckChange(Known("l.txt", "l"), null, null)));
            Assert.Equal(Change.ActionType.RemoteMkdir, Single(ChangeChecker.CheckChange(Known("ld", "", true), null, null)));

            Saved("old", "", true);
            Saved("old/inside.txt", "x");
            // A path present only in the database gives no change. Its record is dropped together
            // with the records below it.
            Assert.Empty(ChangeChecker.CheckChange(null, InDb("old"), null));
            Assert.Null(InDb("old"));
            Assert.Null(InDb("old/inside.txt"));
        }

        [Fact]
        public void GoneLocally()
        {
            // With the local file gone, a remote copy matching the database is deleted. A remote
            // copy that changed since ("b2" against "b") is downloaded instead.
            Assert.Equal(Change.ActionType.RemoteDelete, Single(ChangeChecker.CheckChange(null, Saved("a.txt", "a"), Remote("a.txt", "a"))));
            Assert.Equal(Change.ActionType.Download, Single(ChangeChecker.CheckChange(null, Saved("b.txt", "b"), Remote("b.txt", "b2"))));
        }

        [Fact]
        public void GoneRemotely()
        {
            // Remote gone: unchanged local content is deleted, changed content is uploaded, and a
            // local folder where the database held a file is a conflict.
            Assert.Equal(Change.ActionType.LocalDelete, Single(ChangeChecker.CheckChange(Known("a.txt", "a"), Saved("a.txt", "a"), null)));
            Assert.Equal(Change.ActionType.Upload, Single(ChangeChecker.CheckChange(Known("b.txt", "b2"), Saved("b.txt", "b"), null)));
            Assert.Equal(Change.ActionType.ChangeConflict, Single(ChangeChecker.CheckChange(Known("c", "", true), Saved("c", "c"), null)));
        }

        [Fact]
        public void OnBothSidesButNotInTheDatabase()
        {
            // Equal content on both sides with no record gives no change, and a record is written.
            // Different content is a conflict and writes nothing.
            Assert.Empty(ChangeChecker.CheckChange(Known("same.txt", "s"), null, Remote("same.txt", "s")));
            Assert.NotNull(InDb("same.txt"));
            Assert.Equal(Change.ActionType.ChangeConflict, Single(ChangeChecker.CheckChange(Known("other.txt", "1"), null, Remote("other.txt", "2"))));
            Assert.Null(InDb("other.txt"));
            Assert.Equal(Change.ActionType.ChangeConflict, Single(ChangeChecker.CheckChange(Known("thing", "", true), null, Remote("thing", "remote"))));
        }

        [Fact]
        public void Everywhere()
        {
            var db = Saved("same.txt", "s");
            var local = Known("same.txt", "s");
            // The local file takes the record's Id, and its date is one minute newer, while hash
            // and remote stay the same.
            local.Id = db.Id;
            local.LastModifiedDate = db.LastModifiedDate.AddMinutes(1);
            Assert.Empty(ChangeChecker.CheckChange(local, db, Remote("same.txt", "s")));
            // No transfer happens, but the database takes the newer local date.
            Assert.Equal(local.LastModifiedDate, InDb("same.txt").LastModifiedDate);

            Assert.Equal(Change.ActionType.Upload, Single(ChangeChecker.CheckChange(Known("up.txt", "new"), Saved("up.txt", "old"), Remote("up.txt", "old"))));
            // Remote changed, local unchanged: the download refers to the existing record by its
            // Id.
            var download = ChangeChecker.CheckChange(Known("down.txt", "old"), Saved("down.txt", "old"), Remote("down.txt", "new")).Single();
            Assert.Equal(Change.ActionType.Download, download.Action);
            Assert.Equal(InDb("down.txt").Id, download.File.Id);
            Assert.Equal(Change.ActionType.ChangeConflict, Single(ChangeChecker.CheckChange(Known("both.txt", "mine"), Saved("both.txt", "old"), Remote("both.txt", "theirs"))));
            // A folder on all three sides needs nothing.
            Assert.Empty(ChangeChecker.CheckChange(Known("d", "", true), Saved("d", "", true), Remote("d", "", true)));
        }
    }
}
