/*
 * Tests that moves, copies and edits on either side become remote moves, remote copies, local
 * moves or a conflict rename. Two tests attach an upload counter only after the first sync has
 * finished, so the counter holds just the bytes sent for the later step, and zero shows the
 * content was not sent again. The conflict test pauses the state manager between the two edits, so
 * both sides have changed before the next sync looks at either.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync;
using Xunit;
using File = System.IO.File;

namespace Telmeria.Sysatia.Tests
{
    public class MoveAndConflictTests : ModelTest
    {
        /// <summary>
        /// Bytes reported on the upload channel since CountUploads was called; it stays 0 if
        /// nothing is uploaded.
        /// </summary>
        private long _uploaded;

        /// <summary>
        /// Called after the first sync has completed, so the initial upload of the file is not
        /// counted.
        /// </summary>
        private void CountUploads()
        {
            M.CurrentAccount.BandwidthConsumed += (s, e) => { if (e.Channel == Channel.Upload) _uploaded += e.Bytes; };
        }

        [Fact]
        public void ALocalMoveIsARemoteMove()
        {
            Write(Local("old.txt"), "moving content");
            Login();
            Sync();
            WaitFor(() => File.Exists(Remote("old.txt")));
            CountUploads();

            // File.Move needs the destination folder to exist, so it is created before the move.
            Directory.CreateDirectory(Local("dir"));
            File.Move(Local("old.txt"), Local("dir/new.txt"));
            Sync();
            WaitFor(() => File.Exists(Remote("dir/new.txt")) && !File.Exists(Remote("old.txt")));
            // No bytes uploaded shows the move was done remotely instead of by sending the content
            // again.
            Assert.Equal(0, _uploaded);
        }

        [Fact]
        public void ARemoteMoveEndsUpMovedLocally()
        {
            Write(Remote("old.txt"), "moving content");
            Login();
            Sync();
            WaitFor(() => File.Exists(Local("old.txt")));

            Directory.CreateDirectory(Remote("dir"));
            File.Move(Remote("old.txt"), Remote("dir/new.txt"));
            Sync();
            WaitFor(() => File.Exists(Local("dir/new.txt")) && !File.Exists(Local("old.txt")));
            // Content must be unchanged after the move, not just the file present.
            Assert.Equal("moving content", File.ReadAllText(Local("dir/new.txt")));
        }

        [Fact]
        public void ANewFileWhoseContentIsAlreadyThereIsARemoteCopy()
        {
            Write(Remote("original.txt"), "shared content");
            Login();
            Sync();
            WaitFor(() => File.Exists(Local("original.txt")));
            CountUploads();

            // The copy has the same content as a file that is already remote.
            File.Copy(Local("original.txt"), Local("copy.txt"));
            Sync();
            WaitFor(() => File.Exists(Remote("copy.txt")));
            Assert.Equal("shared content", File.ReadAllText(Remote("copy.txt")));
            // Zero upload bytes means the remote copy was made from the existing remote content.
            Assert.Equal(0, _uploaded);
        }

        [Fact]
        public void AFileChangedOnBothSidesKeepsBothVersionsOnBothSides()
        {
            var conflicts = new List<ConflictEventArgs>();
            M.ConflictEvent += (s, e) => conflicts.Add(e);
            Write(Local("doc.txt"), "original");
            Login();
            Sync();
            WaitFor(() => File.Exists(Remote("doc.txt")));
            // While paused, the local edit cannot be synced before the remote edit is written, so
            // both versions differ from the last synced one.
            M.StateManager.IsPaused = true;

            Write(Local("doc.txt"), "mine");
            Write(Remote("doc.txt"), "theirs!");
            M.StateManager.IsPaused = false;
            Sync();
            // Two files on each side: the remote version keeps doc.txt and the local one is
            // renamed.
            WaitFor(() => Directory.GetFiles(Folder).Length == 2 && Directory.GetFiles(Remote("")).Length == 2
                && File.ReadAllText(Local("doc.txt")) == "theirs!");
            var renamed = Path.GetFileName(Directory.GetFiles(Folder).Single(f => !f.EndsWith("/doc.txt")));
            // Expected name shape is "doc (" + the change label + " ...).txt".
            Assert.StartsWith("doc (" + Translations.CONFLICT_KIND_CHANGE + " ", renamed);
            Assert.EndsWith(").txt", renamed);
            Assert.Equal("mine", File.ReadAllText(Local(renamed)));
            WaitFor(() => File.Exists(Remote(renamed)) && File.ReadAllText(Remote(renamed)) == "mine");
            // Exactly one conflict is raised, and it is a modification conflict.
            Assert.Equal(ConflictEventArgs.ConflictKind.ModificationConflict, conflicts.Single().Kind);
        }
    }
}
