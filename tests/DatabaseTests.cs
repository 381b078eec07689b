/*
 * These tests store Sync.File records through DBHandler and read them back through their
 * SynchronizedDir. Every field survives the round trip, dates come back as UTC, and a recursive
 * delete removes only the folder and the paths under it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Telmeria.Sysatia.Sync;
using Xunit;

namespace Telmeria.Sysatia.Tests
{
    public class DatabaseTests : ModelTest
    {
        [Fact]
        public void AFileComesBackAsItWasSaved()
        {
            Login();
            var sync = M.PathController.GetSynchronizedDirByName();
            var hash = M.CurrentAccount.ComputeHash(null, new MemoryStream(new byte[] { 4, 2 }), CancellationToken.None);
            var modified = new DateTime(2021, 3, 4, 5, 6, 7, 8, DateTimeKind.Utc);
            // The date is handed over in local time. It comes back equal to the UTC value with
            // Kind Utc, so it is stored as UTC.
            var file = new Sync.File("dir/name.txt", sync, modified.ToLocalTime(), 2, hash, false) { LastUploadDate = modified };
            M.DBHandler.Insert(file);
            M.DBHandler.Insert(new Sync.File("dir", sync, modified, 0, null, true));

            var read = sync.GetFile("dir/name.txt");
            Assert.Equal(file.Id, read.Id);
            Assert.Equal(modified, read.LastModifiedDate);
            Assert.Equal(DateTimeKind.Utc, read.LastModifiedDate.Kind);
            Assert.Equal(modified, read.LastUploadDate);
            Assert.Equal(hash, read.Hash);
            Assert.False(read.Folder);
            // The record comes back bound to the same SynchronizedDir instance, not to a copy.
            Assert.Same(sync, read.Container);
            Assert.True(sync.GetFile("dir").Folder);
            Assert.Null(sync.GetFile("dir").Hash);
        }

        [Fact]
        public void ARecursiveDeleteTakesWhatIsBelowTheFolderOnly()
        {
            Login();
            var sync = M.PathController.GetSynchronizedDirByName();
            // "a_bc" shares the prefix "a_b" without being under it. "axb" differs from "a_b" only
            // where the underscore stands.
            foreach (var path in new[] { "a_b", "a_b/c", "a_b/d/e", "axb", "axb/c", "a_bc" })
                M.DBHandler.Insert(new Sync.File(path, sync, DateTime.UtcNow, 0, null, true));

            M.DBHandler.Delete(sync.GetFile("a_b"), true);
            // Only "a_b" and the two paths below it are gone.
            Assert.Equal(new[] { "a_bc", "axb", "axb/c" }, sync.ContainedFiles().ConvertAll(f => f.RelativePath).OrderBy(p => p));
        }
    }
}
