/*
 * Tests for the state manager and transfer bookkeeping: pausing, hourly planning, upload progress,
 * dirty objects, quota, and the sequence of states driven by login and sync events.
 * StartSlowUpload throttles a single 400 KiB upload to 100 KiB per second, so the tests can
 * inspect it mid-transfer, and it returns once the first bytes are counted. _uploaded is only read
 * and added to through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync;
using Xunit;
using File = System.IO.File;
using Status = Telmeria.Sysatia.Sync.SynchonizationStatusEventArgs.eStatus;

namespace Telmeria.Sysatia.Tests
{
    /// <summary>
    /// Pause, planning, progress, quota and dirty objects.
    /// </summary>
    public class StateTests : ModelTest
    {
        /// <summary>
        /// 400 × 1024 = 409,600 bytes, which takes about four seconds at the 100 KiB/s limit set
        /// below.
        /// </summary>
        private const int BIG = 400 * 1024;
        /// <summary>
        /// Unlike a per-channel counter, this adds bytes from every bandwidth event.
        /// </summary>
        private long _uploaded;

        private void StartSlowUpload()
        {
            Write(Local("dir/big.bin"), new string('x', BIG));
            GlobalOptions.Instance.UploadSpeedLimit = 100 * 1024;
            Login();
            M.CurrentAccount.BandwidthConsumed += (s, e) => Interlocked.Add(ref _uploaded, e.Bytes);
            M.ApiProxy.SynchronizeNow();
            // Returns once the transfer has started, well before the throttled upload can finish.
            WaitFor(() => Interlocked.Read(ref _uploaded) > 0);
        }

        [Fact]
        public void APauseCancelsTransfersAndTheResumeSynchronizesWhatChanged()
        {
            StartSlowUpload();
            M.StateManager.IsPaused = true;
            Assert.Equal(StateManager.State.Paused, M.StateManager.CurrentState);
            // After a second for the cancellation to settle, the counter is read. It must not move
            // over the next three seconds, even though a new file is written meanwhile.
            Thread.Sleep(1000);
            var uploaded = Interlocked.Read(ref _uploaded);
            Write(Local("while-paused.txt"), "later");
            Thread.Sleep(3000);
            Assert.Equal(uploaded, Interlocked.Read(ref _uploaded));
            // The cancelled upload must not have completed.
            Assert.False(File.Exists(Remote("dir/big.bin")));

            M.StateManager.IsPaused = false;
            // Resuming returns to Idle at once, and the file written while paused is then
            // uploaded.
            Assert.Equal(StateManager.State.Idle, M.StateManager.CurrentState);
            WaitFor(() => File.Exists(Remote("while-paused.txt")));
        }

        [Fact]
        public void AnHourOutOfThePlanningPausesAtOnce()
        {
            Login();
            // All 24 hours are allowed except the current one; setting Planning alone must switch
            // to Paused, with no Sync call.
            var planning = Enumerable.Repeat(true, 24).ToArray();
            planning[DateTime.Now.Hour] = false;
            GlobalOptions.Instance.Planning = planning;
            Assert.Equal(StateManager.State.Paused, M.StateManager.CurrentState);
            GlobalOptions.Instance.Planning = Enumerable.Repeat(true, 24).ToArray();
            Assert.Equal(StateManager.State.Idle, M.StateManager.CurrentState);
        }

        [Fact]
        public void TheProgressAndTheDirtyObjectsFollowTheTransfer()
        {
            StartSlowUpload();
            var sync = M.PathController.GetSynchronizedDirByName();
            var status = M.ApiProxy.GetSynchronizationStatus();
            // One upload is running and none is complete. Its total is BIG, and the bytes sent are
            // strictly between 0 and BIG, which proves the check happens mid-transfer.
            Assert.Equal(1, status.TotalUploads);
            Assert.Equal(0, status.CompletedUploads);
            Assert.Equal(BIG, status.TotalBytesToUpload);
            Assert.InRange(status.BytesUploaded, 1, BIG - 1);
            // The file and its parent folder are dirty. "di" is a string prefix of "dir" but not
            // its parent, so it must not be.
            Assert.True(M.DirtyObjects.IsDirty(new StorableObjectDescriptor(sync, "dir/big.bin", false)));
            Assert.True(M.DirtyObjects.IsDirty(new StorableObjectDescriptor(sync, "dir", true)));
            Assert.False(M.DirtyObjects.IsDirty(new StorableObjectDescriptor(sync, "di", true)));

            WaitFor(() => File.Exists(Remote("dir/big.bin")));
            // Once the upload ends, the synchronized folder's own entry is no longer dirty.
            WaitFor(() => !M.DirtyObjects.IsDirty(sync.File));
        }

        [Fact]
        public void UploadsStopAtTheQuotaAndDownloadsGoOn()
        {
            var quotas = new List<QuotaEventArgs>();
            var statuses = new List<Status>();
            M.QuotaEvent += (s, e) => quotas.Add(e);
            M.SynchronizationStatusEvent += (s, e) => statuses.Add(e.Status);
            // A quota file in the account's storage folder sets the total to 1000 bytes.
            File.WriteAllText(Path.Combine(Storage, "alice", ".quota"), "1000");
            // 300 bytes are already used remotely. Either local file (800 or 900) would exceed the
            // remaining 700, while the 300-byte download does not count against the upload limit.
            Write(Remote("there.txt"), new string('r', 300));
            Write(Local("big.txt"), new string('b', 800));
            Write(Local("bigger.txt"), new string('b', 900));
            Login();
            // Login alone reports the quota: limited, 300 used of 1000.
            Assert.Equal(QuotaEventArgs.AccountType.Limited, quotas.Last().Account);
            Assert.Equal(300, quotas.Last().Used);
            Assert.Equal(1000, quotas.Last().Total);

            Sync();
            WaitFor(() => File.Exists(Local("there.txt")));
            WaitFor(() => statuses.Contains(Status.QuotaExceeded));
            Assert.False(File.Exists(Remote("big.txt")));
            Assert.False(File.Exists(Remote("bigger.txt")));
            // Counts QuotaExceeded up to the first SynchronizationEnd after it. For example,
            // [Start, QuotaExceeded, End] gives 1, so two refused uploads yield a single report in
            // that sync.
            Assert.Equal(1, statuses.Take(statuses.IndexOf(Status.SynchronizationEnd, statuses.IndexOf(Status.QuotaExceeded)) + 1).Count(s => s == Status.QuotaExceeded));
        }

        [Fact]
        public void TheStateFollowsLoginIndexationAndSynchronization()
        {
            var states = new List<StateManager.State>();
            Login();
            // Subscribed after Login, so the states of the first login are not recorded.
            M.StateManager.StateChangedEvent += (s, e) => states.Add(e.NewState);
            M.StateManager.IsPaused = true;
            M.RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Progress, "again"));
            M.RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Success, "back"));
            M.StateManager.IsPaused = false;
            M.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(Status.IndexationStart));
            M.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(Status.SynchronizationStart));
            M.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(Status.IndexationEnd));
            Assert.Equal(StateManager.State.Busy, M.StateManager.CurrentState);
            M.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(Status.SynchronizationEnd));
            M.RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Failure, "lost"));
            // Trace: pause gives Paused; login progress gives Connecting even though paused;
            // success returns to Paused; resume gives Idle. Indexation and synchronization start
            // give a single Busy, and IndexationEnd keeps Busy while the sync still runs.
            // SynchronizationEnd gives Idle, and the login failure gives NotConnected.
            Assert.Equal(new List<StateManager.State> { StateManager.State.Paused, StateManager.State.Connecting, StateManager.State.Paused, StateManager.State.Idle,
                StateManager.State.Busy, StateManager.State.Idle, StateManager.State.NotConnected }, states);
        }
    }
}
