/*
 * Wires a producer, a Synchronizer and a consumer around one shared ChangeBuffer and
 * ManualResetEvent, with the consumer running on its own background thread. Start builds fresh
 * instances each time; Stop disposes the synchronizer, waits up to a second for the consumer
 * thread before aborting it, and releases the buffer and event. The queueing, blacklist and status
 * methods call into these instances, so they need Start first and throw NullReferenceException
 * after Stop has cleared the fields.
 */
using System;
using System.Threading;
using Telmeria.Sysatia.Sync.Library.Interface;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Sysatia.Interface;
using Telmeria.Utility;
using Telmeria.WS.SysatiaType;
using Telmeria.WS;
using System.Linq;
using System.Diagnostics;

namespace Telmeria.Sysatia.Sync.AI
{
    /// <summary>
    /// Represent sysatia public api as a file system
    /// </summary>
    public sealed class SysatiaApiProxy : IDisposable, IStopable
    {
        private SysatiaApiProducer _producer;
        private SysatiaApiConsumer _consumer;
        private Synchronizer _fileSynchronizer;

        private readonly IAccount _webservice;
        private Thread _consumerThread;
        private ManualResetEvent _prodConsMutex;
        private ChangeBuffer _changeBuffer;

        public SysatiaApiProxy(IAccount webservice)
        {
            _webservice = webservice;
        }

        public void Start()
        {
            // Created in the signaled state and passed to both the Synchronizer and the consumer.
            _prodConsMutex = new ManualResetEvent(true);
            _changeBuffer = new ChangeBuffer();

            _producer = new SysatiaApiProducer(_changeBuffer);
            _fileSynchronizer = new Synchronizer(_prodConsMutex, _producer, Model.Instance.LoginCancelToken);
            _consumer = new SysatiaApiConsumer(_changeBuffer, _webservice, _prodConsMutex, Model.Instance.LoginCancelToken);

            _consumerThread = new Thread(_consumer.Run) { Name = "Task consumer", IsBackground = true };
            _consumerThread.Start();
        }

        public void Stop()
        {
            if (_fileSynchronizer != null)
            {
                _fileSynchronizer.Dispose();
                _fileSynchronizer = null;
            }

            if (_consumerThread != null)
            {
                // Waits up to 1000 ms for the consumer to end on its own before aborting the
                // thread.
                if (!_consumerThread.Join(1000))
                {
                    _consumerThread.Abort();
                }
            }

            _producer = null;
            _consumer = null;
            _fileSynchronizer = null;
            if (_changeBuffer != null) { _changeBuffer.Dispose(); _changeBuffer = null; }
            if (_prodConsMutex != null) { _prodConsMutex.Dispose(); _prodConsMutex = null; }
        }

        public void TemporaryBlackList(string absolutePath, bool isDir)
        {
            // A directory becomes a wildcard pattern over its contents, while a file is matched by
            // its normalized path.
            absolutePath = isDir ? RootPathController.Combine(absolutePath, "*") : RootPathController.NormalizedPath(absolutePath);
            Log.Main.Debug("Black list {0} for this sync.", absolutePath);
            // The filter goes on the current producer's TempFilter, so it lasts until the next
            // Start creates a new producer.
            _producer.TempFilter.SystemFilters.Add(new AbsolutePathFilter(absolutePath));
        }

        /// <summary>
        /// Push a file to the syncer. The syncer will produce events accordingly to this
        /// information.
        /// </summary>
        public void QueueSynchronization(IStorableObject file, int msBeforeFlush = 5000)
        {
            _fileSynchronizer.QueueSynchronization(file, msBeforeFlush);
        }

        public void SynchronizeNow()
        {
            // A flush delay of 0 queues everything with no wait.
            _fileSynchronizer.QueueEveything(0);
        }

        public void QueueEverything(int msBeforeFlush = 5000)
        {
            _fileSynchronizer.QueueEveything(msBeforeFlush);
        }

        public SynchronizationStatus GetSynchronizationStatus() { return _consumer.CurrentStatus; }

        /// <summary>
        /// Unlike Stop, the consumer thread is aborted at once with no join.
        /// </summary>
        public void Dispose()
        {
            if (_fileSynchronizer != null) { _fileSynchronizer.Dispose(); _fileSynchronizer = null; }
            if (_consumerThread != null) { _consumerThread.Abort(); _consumerThread = null; }
            if (_changeBuffer != null) { _changeBuffer.Dispose(); _changeBuffer = null; }
            if (_prodConsMutex != null) { _prodConsMutex.Dispose(); _prodConsMutex = null; }
        }
    }
}
