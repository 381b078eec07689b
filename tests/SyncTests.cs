/*
 * End-to-end two-way sync tests covering new files and folders in each direction with their dates
 * carried in metadata, deletions, edits, pickup of local changes without a Sync call, the periodic
 * full sync, and a consumer that gives up on a permanently failing change and still processes the
 * next one. RemoteMetadata reads a stored object's metadata by passing a dictionary to the
 * account's Exists call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync;
using Telmeria.Sysatia.Sync.AI;
using Xunit;
using File = System.IO.File;

namespace Telmeria.Sysatia.Tests
{
    /// <summary>
    /// Two-way sync of new, changed and deleted files and folders.
    /// </summary>
    public class SyncTests : ModelTest
    {
        /// <summary>
        /// Returns whatever Exists put into the dictionary; indexing a missing key in the tests
        /// throws KeyNotFoundException.
        /// </summary>
        private IDictionary<string, string> RemoteMetadata(string relativePath)
        {
            var metadata = new Dictionary<string, string>();
            M.CurrentAccount.Exists(new StorableObjectDescriptor(M.PathController.GetSynchronizedDirByName(), relativePath, false), CancellationToken.None, metadata);
            return metadata;
        }

        [Fact]
        public void NewLocalFilesAndFoldersAreUploadedWithTheirDates()
        {
            Write(Local("a.txt"), "alpha");
            Write(Local("dir/b.txt"), "beta");
            // A fixed UTC time lets the stored metadata be compared as an exact string.
            File.SetLastWriteTimeUtc(Local("a.txt"), new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc));
            Login();
            Sync();
            WaitFor(() => File.Exists(Remote("dir/b.txt")) && File.Exists(Remote("a.txt")));
            Assert.Equal("beta", File.ReadAllText(Remote("dir/b.txt")));
            // Dates are stored in UTC using the sortable "s" format with no offset: 2020-05-06
            // 07:08:09 UTC becomes "2020-05-06T07:08:09".
            Assert.Equal("2020-05-06T07:08:09", RemoteMetadata("a.txt")["hubiclocallastmodified"]);
            Assert.Equal(File.GetCreationTimeUtc(Local("a.txt")).ToString("s"), RemoteMetadata("a.txt")["hubiclocalcreationdate"]);
        }

        [Fact]
        public void NewRemoteFilesAndFoldersAreDownloadedWithTheirDates()
        {
            Login();
            var sync = M.PathController.GetSynchronizedDirByName();
            // The folder and file are created through the account directly, carrying the same two
            // date keys that an upload writes.
            M.CurrentAccount.Mkdir(new StorableObjectDescriptor(sync, "dir", true), CancellationToken.None);
            using (var content = new MemoryStream(new byte[] { 1, 2, 3 }))
                M.CurrentAccount.Put(content, new StorableObjectDescriptor(sync, "dir/c.bin", false), CancellationToken.None, null,
                    new Dictionary<string, string> { { "hubiclocalcreationdate", "2019-01-02T03:04:05" }, { "hubiclocallastmodified", "2019-02-03T04:05:06" } });
            Sync();
            WaitFor(() => File.Exists(Local("dir/c.bin")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Local("dir/c.bin")));
            // The local modification time must come from hubiclocallastmodified, with
            // 2019-02-03T04:05:06 read as UTC.
            WaitFor(() => File.GetLastWriteTimeUtc(Local("dir/c.bin")) == new DateTime(2019, 2, 3, 4, 5, 6, DateTimeKind.Utc));
        }

        [Fact]
        public void DeletionsGoBothWaysForFilesAndFolders()
        {
            Write(Local("gone-here.txt"), "1");
            Write(Local("dir-here/x.txt"), "2");
            Write(Remote("gone-there.txt"), "3");
            Write(Remote("dir-there/y/z.txt"), "4");
            Login();
            Sync();
            // All four objects must exist on both sides before anything is deleted, so the
            // deletions apply to synced objects.
            WaitFor(() => File.Exists(Local("dir-there/y/z.txt")) && File.Exists(Remote("dir-here/x.txt")) && File.Exists(Remote("gone-here.txt")) && File.Exists(Local("gone-there.txt")));

            File.Delete(Local("gone-here.txt"));
            Directory.Delete(Local("dir-here"), true);
            File.Delete(Remote("gone-there.txt"));
            Directory.Delete(Remote("dir-there"), true);
            Sync();
            // Removals must reach the other side in both directions, including the nested folder
            // dir-there/y.
            WaitFor(() => !File.Exists(Remote("gone-here.txt")) && !Directory.Exists(Remote("dir-here"))
                && !File.Exists(Local("gone-there.txt")) && !Directory.Exists(Local("dir-there")));
        }

        [Fact]
        public void ChangedFilesAreSentAgainBothWays()
        {
            Write(Local("mine.txt"), "first");
            Write(Local("theirs.txt"), "first");
            Login();
            Sync();
            WaitFor(() => File.Exists(Remote("mine.txt")) && File.Exists(Remote("theirs.txt")));
            // Waiting over a second gives the rewritten files a modification time at least a
            // second later than the synced ones.
            Thread.Sleep(1100);

            Write(Local("mine.txt"), "second version");
            // "FIRST" has the same length as "first", so the remote edit must be seen without any
            // change in size.
            Write(Remote("theirs.txt"), "FIRST");
            Sync();
            WaitFor(() => File.ReadAllText(Remote("mine.txt")) == "second version" && File.ReadAllText(Local("theirs.txt")) == "FIRST");
        }

        [Fact]
        public void LocalChangesArePickedUpWithoutACommand()
        {
            Login();
            Sync();
            Write(Local("live/new.txt"), "watched");
            // No Sync follows the write, so only a local change watcher can upload it; a longer
            // wait is passed.
            WaitFor(() => File.Exists(Remote("live/new.txt")), 20);
        }

        [Fact]
        public void AFolderDeletedWhileRunningTakesAllBelowItAlong()
        {
            Write(Local("dirdel/x.txt"), "x");
            Write(Local("dirdel/sub/y.txt"), "y");
            Login();
            Sync();
            WaitFor(() => File.Exists(Remote("dirdel/x.txt")) && File.Exists(Remote("dirdel/sub/y.txt")));
            // Only the local tree is deleted, with no Sync call, and every file below it must go
            // remotely as well.
            Directory.Delete(Local("dirdel"), true);
            WaitFor(() => !Directory.Exists(Remote("dirdel")), 20);
        }

        [Fact]
        public void TheFullSynchronizationComesBackAfterTheChosenTime()
        {
            // With zero time between full synchronizations, a file added remotely after login
            // arrives without a Sync call.
            GlobalOptions.Instance.TimeBetweenSynchronization = 0;
            Login();
            Write(Remote("later.txt"), "from the web");
            WaitFor(() => File.Exists(Local("later.txt")), 20);
        }

        [Fact]
        public void AChangeThatFailsForGoodIsGivenUpAtOnceAndTheOthersGoOn()
        {
            Login();
            var sync = M.PathController.GetSynchronizedDirByName();
            Write(Local("grew.txt"), "longer than indexed");
            Write(Local("fine.txt"), "fine");
            // A consumer is built on its own buffer over the current account, with its event
            // starting signaled.
            var consumer = new SysatiaApiConsumer(new ChangeBuffer(), M.CurrentAccount, new ManualResetEvent(true), CancellationToken.None);
            var watch = Stopwatch.StartNew();

            // The change records a size of 3, but the file holds 19 bytes ("longer than indexed"),
            // so the upload must fail for good.
            var grew = new Change(new Sync.File("grew.txt", sync, DateTime.UtcNow, 3, null, false), Change.ActionType.Upload, string.Empty, null);
            Assert.False(consumer.ProcessChange(Tuple.Create(grew, CancellationToken.None)));
            // Finishing under four seconds shows the change was given up without a long retry.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));

            // "fine" is 4 bytes, which matches the recorded size.
            var fine = new Change(new Sync.File("fine.txt", sync, DateTime.UtcNow, 4, null, false), Change.ActionType.Upload, string.Empty, null);
            Assert.True(consumer.ProcessChange(Tuple.Create(fine, CancellationToken.None)));
            // The failed file was never sent, and the later change still went through.
            Assert.False(File.Exists(Remote("grew.txt")));
            Assert.Equal("fine", File.ReadAllText(Remote("fine.txt")));
        }
    }
}
