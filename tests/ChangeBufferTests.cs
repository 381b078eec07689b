/*
 * Each test fills a new ChangeBuffer through Put and reads back what GetNextChange hands out,
 * checking the order the buffer enforces between related changes. A change on a folder's content
 * waits until the folder's own change is marked Done. Deletes are held until FlushPending, and
 * child deletes come out before their folder's delete. A delete and a copy of the same file come
 * out as one rename, and PathComparer puts a folder's content right after the folder.
 */
using System;
using System.Linq;
using Telmeria.Sysatia.Sync;
using Telmeria.Sysatia.Sync.AI;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Xunit;

namespace Telmeria.Sysatia.Tests
{
    /// <summary>
    /// The order the buffer lets changes go in, and the moves it finds.
    /// </summary>
    public class ChangeBufferTests : ModelTest
    {
        /// <summary>
        /// A value outside the named actions. It is passed to every GetNextChange call here, and
        /// mkdir, upload, delete and rename changes all come back with it.
        /// </summary>
        private const Change.ActionType ANY = (Change.ActionType)(-1);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty buffer.
        /// </summary>
        private readonly ChangeBuffer _buffer = new ChangeBuffer();
        private readonly SynchronizedDir _sync;

        public ChangeBufferTests()
        {
            Login();
            _sync = M.PathController.GetSynchronizedDirByName();
        }

        /// <summary>
        /// Folders get size 0 and files size 10, with no hash. A rename target stays in the same
        /// synchronized folder. The change is returned so tests can compare identity with
        /// Assert.Same and call Done on it.
        /// </summary>
        private Change Put(string path, Change.ActionType action, bool folder = false, string renamed = null)
        {
            var change = new Change(new Sync.File(path, _sync, DateTime.UtcNow, folder ? 0 : 10, null, folder), action, renamed, renamed == null ? null : _sync);
            _buffer.Put(change);
            return change;
        }

        [Fact]
        public void AnUploadWaitsForItsParentsMkdir()
        {
            var mkdir = Put("dir", Change.ActionType.RemoteMkdir, true);
            var upload = Put("dir/file.txt", Change.ActionType.Upload);
            Assert.False(upload.CanBeProcessed);
            Assert.Same(mkdir, _buffer.GetNextChange(ANY));
            // The upload is already in the buffer, but it is not released while the mkdir is
            // handed out and not yet Done.
            Assert.Null(_buffer.GetNextChange(ANY));
            mkdir.Done();
            Assert.Same(upload, _buffer.GetNextChange(ANY));
        }

        [Fact]
        public void AFolderDeleteWaitsForItsChildrensDeletes()
        {
            var folder = Put("dir", Change.ActionType.LocalDelete, true);
            var child = Put("dir/file.txt", Change.ActionType.LocalDelete);
            // Deletes are not handed out at all before FlushPending.
            Assert.Null(_buffer.GetNextChange(ANY));
            _buffer.FlushPending();
            Assert.Same(child, _buffer.GetNextChange(ANY));
            Assert.Null(_buffer.GetNextChange(ANY));
            child.Done();
            Assert.Same(folder, _buffer.GetNextChange(ANY));
        }

        [Fact]
        public void ADeleteAndACopyOfOneFileMakeAMove()
        {
            Put("old.txt", Change.ActionType.RemoteDelete);
            Put("old.txt", Change.ActionType.RemoteCopy, renamed: "new.txt");
            _buffer.FlushPending();
            var move = _buffer.GetNextChange(ANY);
            Assert.Equal(Change.ActionType.RemoteRename, move.Action);
            Assert.Equal("old.txt", move.File.RelativePath);
            Assert.Equal("new.txt", move.RenamedFilePath);
            // The two buffered changes were merged, so nothing else is left to hand out.
            Assert.Null(_buffer.GetNextChange(ANY));
        }

        [Fact]
        public void PathsAreOrderedFolderContentFirst()
        {
            var paths = new[] { "a.txt", "a/b", "a", "a-b", "a/a" };
            // Ordinal order would put '-' and '.' before '/'. This comparer instead ranks the
            // separator first, so "a/a" and "a/b" follow "a" before "a-b" and "a.txt".
            Assert.Equal(new[] { "a", "a/a", "a/b", "a-b", "a.txt" }, paths.OrderBy(p => p, new PathComparer()).ToArray());
        }
    }
}
