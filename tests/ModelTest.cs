/*
 * Each test gets a new temporary Root holding Storage, with account alice, its password file and a
 * default container, and Folder, which serves as the local side. SYSATIA_STORAGE points to
 * Storage, and global options are reset for the test. Status events are recorded in order so Sync
 * can wait for a full pass begun after its call. Dispose detaches the handler, clears user
 * filters, disconnects the shared Model and deletes Root. Parallel runs are disabled because every
 * test uses the same Model.Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Telmeria.Sysatia.Sync.AI;
using Telmeria.Sysatia.Sync;
using Xunit;
using File = System.IO.File;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telmeria.Sysatia.Tests
{
    /// <summary>
    /// Each test gets its own storage (account alice, password secret, container default) and folder,
    /// and disconnects the process-wide Model at its end.
    /// </summary>
    [Collection("Model")]
    public abstract class ModelTest : IDisposable
    {
        protected readonly string Root, Storage, Folder;
        /// <summary>
        /// Every access locks the list, as the handler adds to it while WaitFor polls it.
        /// </summary>
        private readonly List<SynchonizationStatusEventArgs.eStatus> _statuses = new List<SynchonizationStatusEventArgs.eStatus>();

        static ModelTest()
        {
            // This runs once per process, so all tests share one fresh configuration folder under
            // the temp path.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "sysatia-tests-" + Guid.NewGuid()));
        }

        protected ModelTest()
        {
            Root = Path.Combine(Path.GetTempPath(), "sysatia-test-" + Guid.NewGuid());
            Storage = Path.Combine(Root, "storage");
            Folder = Path.Combine(Root, "folder");
            Directory.CreateDirectory(Path.Combine(Storage, "alice", "default"));
            // The password file holds "secret", the password Login uses.
            File.WriteAllText(Path.Combine(Storage, "alice", ".password"), "secret\n");
            Environment.SetEnvironmentVariable("SYSATIA_STORAGE", Storage);
            GlobalOptions.Instance.Planning = Enumerable.Repeat(true, 24).ToArray();
            GlobalOptions.Instance.TimeBetweenSynchronization = 10;
            GlobalOptions.Instance.UploadSpeedLimit = 0;
            // The handler is attached to a Model that outlives this instance, so Dispose must
            // detach it.
            M.SynchronizationStatusEvent += OnStatus;
        }

        protected Model M { get { return Model.Instance; } }

        public void Dispose()
        {
            M.SynchronizationStatusEvent -= OnStatus;
            // Filters are cleared only while logged in, before Disconnect ends the session.
            if (M.IsLogged)
                FilterHandler.Instance.UserFilters.Clear();
            M.Disconnect();
            // An IOException is ignored, so a leftover directory does not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private void OnStatus(object sender, SynchonizationStatusEventArgs e)
        {
            lock (_statuses) _statuses.Add(e.Status);
        }

        protected void Login(bool newFolder = true)
        {
            // Folder is passed only for a new folder. Null keeps the folder already in use.
            Assert.True(Program.Login(M, "alice", "secret", newFolder ? Folder : null));
        }

        protected string Remote(string relativePath)
        {
            return Path.Combine(Storage, "alice", "default", relativePath);
        }

        protected string Local(string relativePath)
        {
            return Path.Combine(Folder, relativePath);
        }

        protected static void Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        protected static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            // The condition is polled every 100 ms for up to the given number of seconds. It is
            // checked once more afterwards, so a timeout fails the test.
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out");
        }

        /// <summary>
        /// Synchronize now, and wait for the end of an indexation started after this call.
        /// </summary>
        protected void Sync()
        {
            int from;
            // Only statuses recorded after this count are looked at. If the list held [AllDone]
            // before the call, from is 1, and that old AllDone cannot end the wait.
            lock (_statuses) from = _statuses.Count;
            M.ApiProxy.SynchronizeNow();
            WaitFor(() =>
            {
                lock (_statuses)
                {
                    int start = _statuses.FindIndex(from, s => s == SynchonizationStatusEventArgs.eStatus.IndexationStart);
                    // The wait ends only when an AllDone follows an IndexationStart in the new
                    // part of the list.
                    return start >= 0 && _statuses.FindIndex(start, s => s == SynchonizationStatusEventArgs.eStatus.AllDone) >= 0;
                }
            });
        }
    }
}
