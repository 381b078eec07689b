/*
 * Keeps a local map from container/relative-path identifiers to publish-URL records and keeps it
 * in step with the web service. Start only subscribes to the model's initialization event; when
 * that fires, one fetch is queued on the thread pool, and each fetch stops the timer, replaces the
 * map and restarts the timer unless Stop has run, so refreshes repeat every Interval measured from
 * the end of the previous fetch. Publish and Unpublish call the service, update the map and report
 * each outcome through PublicationEvent, and some error statuses trigger an immediate refresh.
 * Every read or write of the map, and of the stopped flag, happens under the same lock object.
 */
using System;
using Telmeria.Sysatia.Interface;
using Telmeria.Utility;
using Telmeria.WS;
using Telmeria.WS.SysatiaType;
using System.Linq;
using System.Collections.Generic;
using System.Timers;
using System.Threading;

namespace Telmeria.Sysatia.Sync.AI
{
    public class Publication : IDisposable, IStopable
    {
        public enum PublicationEventKind
        {
            Published,
            Unpublished,
            AlreadyPublished,
            NotPublished,
            NotAvailable,
            UnknwonError
        }

        public class PublicationEventArgs : EventArgs
        {
            public readonly PublicationEventKind Kind;
            public readonly IStorableObject Target;

            public PublicationEventArgs(PublicationEventKind kind, IStorableObject target)
            {
                this.Kind = kind;
                this.Target = target;
            }
        }

        /// <summary>
        /// Raised synchronously on whichever thread does the work: the caller's thread for Publish
        /// and Unpublish, and a thread-pool or timer thread for refreshes.
        /// </summary>
        public event EventHandler<PublicationEventArgs> PublicationEvent;

        /// <summary>
        /// Exposes the same object that guards the map and the stopped flag, so outside code that
        /// locks on it also blocks lookups and refreshes.
        /// </summary>
        public object Lockable
        {
            get
            {
                return _lockable;
            }
            private set
            {
                if (_lockable != value)
                {
                    _lockable = value;
                }
            }
        }

        /// <summary>
        /// In the constructor _timer is still null here, so only the field is set and the timer is
        /// then built from it; later changes reach the running timer at once.
        /// </summary>
        public TimeSpan Interval
        {
            get
            {
                return _interval;
            }
            set
            {
                if (_interval != value)
                {
                    _interval = value;

                    if (_timer != null)
                    {
                        _timer.Interval = _interval.TotalMilliseconds;
                    }
                }
            }
        }

        private IAccount _webservice;
        private System.Timers.Timer _timer;
        private object _lockable;
        private TimeSpan _interval;
        private Dictionary<string, IPublishUrl> _publishedFiles;
        private bool _stopped;

        /// <summary>
        /// A null interval means 10 minutes. The timer is created but not started; AutoReset is
        /// set, but each elapsed handler stops the timer first and restarts it only after the fetch
        /// finishes.
        /// </summary>
        public Publication(IAccount webservice, TimeSpan? interval = null)
        {
            _lockable = new object();
            _webservice = webservice;
            _publishedFiles = new Dictionary<string, IPublishUrl>();
            if (interval == null)
            {
                this.Interval = new TimeSpan(0, 10, 0);
            }
            else
            {
                this.Interval = interval.Value;
            }
            _timer = new System.Timers.Timer(Interval.TotalMilliseconds);
            _timer.AutoReset = true;
            _timer.Elapsed += GetPublicationList;
        }

        public void RaisePublicationEvent(IStorableObject target, PublicationEventKind kind)
        {
            if (this.PublicationEvent != null)
            {
                this.PublicationEvent(this, new PublicationEventArgs(kind, target));
            }
        }

        public void Start()
        {
            _stopped = false;
            Model.Instance.InitializationDoneEvent += Model_InitializationDoneEvent;
        }

        /// <summary>
        /// Unsubscribing first means one initial fetch per Start. Null arguments mark the call as
        /// not timer-driven, which decides whether a FORBIDDEN status raises an event.
        /// </summary>
        private void Model_InitializationDoneEvent(object sender, InitializationDoneEventArgs e)
        {
            Model.Instance.InitializationDoneEvent -= Model_InitializationDoneEvent;
            ThreadPool.QueueUserWorkItem(
                _ =>
                {
                    GetPublicationList(null, null);
                }
            );
        }

        /// <summary>
        /// Swapping in an empty map makes IsPublished false and GetPublishUrl empty until the next
        /// fetch. The flag is set under the lock that GetPublicationList takes before restarting
        /// the timer, so a fetch already running will not restart it.
        /// </summary>
        public void Stop()
        {
            lock (_lockable)
            {
                if (_publishedFiles != null)
                {
                    _publishedFiles = new Dictionary<string, IPublishUrl>();
                }

                _stopped = true;
                _timer.Stop();
            }
        }

        /// <summary>
        /// The same Combine of container name and path is used for keys built from the service list
        /// in GetPublicationList, so local objects and service records map to the same key.
        /// </summary>
        private static string MakeIdentifier(IStorableObject obj)
        {
            return RootPathController.Combine(obj.IContainer.Name, obj.RelativePath);
        }

        public bool IsPublished(IStorableObject file)
        {
            lock (_lockable)
            {
                return _publishedFiles.ContainsKey(MakeIdentifier(file));
            }
        }

        public void Publish(IStorableObject file)
        {
            try
            {
                IPublishUrl result = _webservice.Publish(file, string.Empty);
                // A null result changes nothing and raises no event.
                if (result != null)
                {
                    lock (_lockable)
                    {
                        // The indexer overwrites any existing entry for the same identifier.
                        _publishedFiles[MakeIdentifier(file)] = result;
                    }
                    RaisePublicationEvent(file, PublicationEventKind.Published);
                }
            }
            catch (WebServiceException e)
            {
                switch (e.Status)
                {
                    case WebserviceStatus.FILE_ALREADY_PUBLISHED:
                        RaisePublicationEvent(file, PublicationEventKind.AlreadyPublished);
                        // Refreshing synchronously lets the map pick up the existing publication
                        // and its URL.
                        GetPublicationList(null, null);
                        break;
                    case WebserviceStatus.FORBIDDEN:
                        RaisePublicationEvent(file, PublicationEventKind.NotAvailable);
                        break;
                    default:
                        RaisePublicationEvent(file, PublicationEventKind.UnknwonError);
                        Log.Main.Error("When publishing {0}: {1}", file.GetFullPath(), e);
                        break;
                }
            }
        }

        public void Unpublish(IStorableObject file)
        {
            try
            {
                // The map entry is removed only once the service call returns without throwing.
                _webservice.Unpublish(file);
                lock (_lockable)
                {
                    _publishedFiles.Remove(MakeIdentifier(file));
                }
                RaisePublicationEvent(file, PublicationEventKind.Unpublished);
            }
            catch (WebServiceException e)
            {
                switch (e.Status)
                {
                    case WebserviceStatus.FILE_NOT_PUBLISHED:
                        RaisePublicationEvent(file, PublicationEventKind.NotPublished);
                        // The refresh drops the stale local entry that led to this call.
                        GetPublicationList(null, null);
                        break;

                    default:
                        RaisePublicationEvent(file, PublicationEventKind.UnknwonError);
                        Log.Main.Error("When unpublishing {0}: {1}", file.GetFullPath(), e);
                        break;
                }
            }
        }

        /// <summary>
        /// Files with no map entry yield an empty string instead of null.
        /// </summary>
        public string GetPublishUrl(IStorableObject file)
        {
            IPublishUrl publication = null;
            lock (_lockable)
            {
                _publishedFiles.TryGetValue(MakeIdentifier(file), out publication);
            }
            return publication == null ? string.Empty : publication.IndirectUrl;
        }

        private void GetPublicationList(object sender, ElapsedEventArgs ev)
        {
            // Stopping first keeps timer ticks from piling up during a slow fetch, including when
            // this runs directly from Publish or Unpublish.
            _timer.Stop();
            try
            {
                var result = _webservice.GetAllPublications();

                lock (_lockable)
                {
                    if (result != null)
                    {
                        // A null result keeps the previous map. ToDictionary throws on duplicate
                        // keys, which the general catch below logs, so the old map stays in place.
                        _publishedFiles = result.ToDictionary(p => RootPathController.Combine(p.ContainerName, p.FileResource), p => p);
                    }
                }
            }
            catch (WebServiceException e)
            {
                switch (e.Status)
                {
                    case WebserviceStatus.FORBIDDEN:
                        // ev is null only for direct calls (startup and the Publish/Unpublish
                        // recovery), so a timer-driven refresh that gets FORBIDDEN raises nothing;
                        // the event names the "default" synchronized directory's File as its
                        // target.
                        if (ev == null)
                        {
                            RaisePublicationEvent(Model.Instance.PathController.GetSynchronizedDirByName("default").File, PublicationEventKind.NotAvailable);
                        }
                        break;

                    default:
                        Log.Main.Error("When getting publication list: {0}", e.Status);
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Main.Error("Got exception: {0}", e);
            }
            // Checked under the lock so the restart is ordered with Stop setting the flag.
            lock (_lockable)
            {
                if (!_stopped)
                    _timer.Start();
            }
        }

        /// <summary>
        /// Only the timer is released; the map, the stopped flag and event subscribers are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }
    }
}
