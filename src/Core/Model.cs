/*
 * Runs a single shared object that logs an account in and out and starts and stops the
 * synchronization parts around that session. Login checks the server greetings, connects through
 * the account backend and then calls Start. Start wires the path controller, file system handler,
 * API proxy, publication and an hourly quota timer, then raises InitializationDoneEvent. Stop
 * tears all of these down and disposes the two cancellation sources only after the API proxy has
 * stopped. IsLogged, NewLogin, CurrentAccount and the token sources are shared between these
 * methods, and the Raise methods pass events on to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Interface.Exceptions;
using Telmeria.Sysatia.Sync.AI;
using Telmeria.Sysatia.Sync.Database;
using Telmeria.Sysatia.Sync.FileSystem;
using Telmeria.Sysatia.Sync.Library.Interface.PlatformSpecific;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Sysatia.Sync.Option;
using Telmeria.Utility;

namespace Telmeria.Sysatia.Sync
{
    /// <summary>
    /// The constructor is private, so the only instance is the one returned by Instance; Dispose
    /// runs Stop and then disposes the file system and database handlers.
    /// </summary>
    public class Model : IDisposable, IStopable
    {
        public StateManager StateManager { get; private set; }

        public DirtyObjectManager DirtyObjects { get; private set; }

        public TimeSpan SynchronizationDelay { get; set; }

        /// <summary>
        /// Starts true and is changed only by GetGreetings from the greeting's CanContinue flag;
        /// while false, Login throws VERSION_ERROR before any connection attempt.
        /// </summary>
        public bool CanLogIn { get; private set; }

        public bool IsLogged { get; private set; }

        internal Telmeria.Sysatia.Sync.FileSystem.FSHandler FSHandler { get; set; }

        internal Telmeria.Sysatia.Sync.Database.DBHandler DBHandler { get; set; }

        public IAccountHandler AccountHandler { get; private set; }

        public IAccount CurrentAccount { get; private set; }

        public Publication Publication { get; private set; }

        public SysatiaApiProxy ApiProxy { get; private set; }

        public QuotaEventArgs CurrentQuota { get; private set; }

        public Option.Option Option { get; set; }

        /// <summary>
        /// When true, Login raises no Progress or Success event, Start wipes the local File and
        /// SynchronizedDir tables and skips the default folder check, and folder changes create or
        /// remove links; FinishNewLogin clears it.
        /// </summary>
        public bool NewLogin { get; set; }

        public RootPathController PathController { get; private set; }

        private CancellationTokenSource _loginCancelTokenSrc;
        /// <summary>
        /// Valid only between Start and Stop, because the source is null before Start and after
        /// Stop, and reading the token then throws.
        /// </summary>
        internal CancellationToken LoginCancelToken
        {
            get { return _loginCancelTokenSrc.Token; }
        }
        private CancellationTokenSource _activityCancelTokenSrc;
        /// <summary>
        /// Holds sources replaced by AbortActivities until Stop disposes them; both places touch
        /// the list only under its own lock.
        /// </summary>
        private readonly List<CancellationTokenSource> _abortedActivityTokenSrcs = new List<CancellationTokenSource>();
        /// <summary>
        /// AbortActivities replaces the source, so code that read the token earlier keeps the
        /// cancelled one while later reads get a fresh, uncancelled token.
        /// </summary>
        internal CancellationToken ActivityCancelToken
        {
            get { return _activityCancelTokenSrc.Token; }
        }

        /// <summary>
        /// Created in Start with an interval of 1000*60*60 = 3,600,000 ms, and disposed and nulled
        /// in Stop.
        /// </summary>
        private System.Timers.Timer _hourlyTimer;

        public event EventHandler<InitializationDoneEventArgs> InitializationDoneEvent;
        public event EventHandler<SynchonizationStatusEventArgs> SynchronizationStatusEvent;
        public event EventHandler<WarnEventArgs> WarnEvent;
        public event EventHandler<LoginEventArgs> LoginEvent;
        public event EventHandler<QuotaEventArgs> QuotaEvent;
        public event EventHandler<ConflictEventArgs> ConflictEvent;
        public event EventHandler<GreetingEventArgs> GreetingEvent;
        private void RaiseGreetingEvent(string message, string updateLink, bool isCritical)
        {
            if (GreetingEvent != null) GreetingEvent(this, new GreetingEventArgs(message, updateLink, isCritical));
        }
        /// <summary>
        /// Reads CurrentAccount without a check, so it needs a logged-in session; WebAppUrl instead
        /// falls back to a fixed address when not logged in.
        /// </summary>
        public string UpgradeUrl { get { return CurrentAccount.UpgradeUrl; } }
        public string WebAppUrl { get { return (IsLogged) ? CurrentAccount.WebAppUrl : "http://webapp.example"; } }
        public event EventHandler ConnectionRequested;
        private void RaiseConnectionRequested()
        {
            if (ConnectionRequested != null) ConnectionRequested(this, new EventArgs());
        }

        /// <summary>
        /// Created on the first read of Instance and kept for the rest of the process.
        /// </summary>
        private static Model model = null;

        public static Model Instance
        {
            get
            {
                if (model == null)
                {
                    model = new Model();
                }
                return model;
            }
        }

        private Model()
        {
            // Allows two HTTP connections per parallel task, for example 8 connections when
            // ParallelTasks is 4.
            ServicePointManager.DefaultConnectionLimit = (int)GlobalOptions.Instance.ParallelTasks * 2;

            IsLogged = false;
            NewLogin = false;
            CanLogIn = true;

            Option = new Option.Option();
            StateManager = new StateManager(this);
            FSHandler = new FSHandler();
            DBHandler = new DBHandler();
            AccountHandler = PlatformManager.Instance.MakeBackend();
            DirtyObjects = new DirtyObjectManager();
            PathController = new RootPathController();

            // Subscribing to its own event makes every AllDone status run DirtyObjects.Cleanup,
            // whoever raised it.
            this.SynchronizationStatusEvent += Model_SynchronizationStatusEvent;
        }

        void Model_SynchronizationStatusEvent(object sender, SynchonizationStatusEventArgs e)
        {
            if (e.Status == SynchonizationStatusEventArgs.eStatus.AllDone)
            {
                DirtyObjects.Cleanup();
            }
        }

        /// <summary>
        /// Returns IsLogged. An existing session is first disconnected, which also resets Option.
        /// Every failure ends in a Failure login event followed by Stop.
        /// </summary>
        public bool Login(Telmeria.Sysatia.Sync.Miscellaneous.Identifiers identifiers)
        {
            if (IsLogged)
            {
                Disconnect();
            }

            if (!NewLogin) RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Progress, Translations.AUTHENTICATING));

            try
            {
                // May set CanLogIn to false; the ApplicationException thrown next is caught below
                // and logged only as a warning.
                GetGreetings();
                if (!CanLogIn)
                    throw new ApplicationException(Translations.VERSION_ERROR);
                
                // The decrypted SecureString is disposed at the end of the using block, and the
                // BSTR copy is freed in the finally block even when Connect throws.
                using (var unsecureData = identifiers.DecryptedPassword)
                {
                    IntPtr unmanagedString = IntPtr.Zero;
                    try                             // every unamanaged string MUST BE freed
                    {
                        unmanagedString = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(unsecureData);
                        if (unmanagedString == IntPtr.Zero)
                        {
                            // ArgumentNullException is not an ApplicationException, so this case
                            // reaches the general Exception handler and is logged as an error.
                            throw new ArgumentNullException("bstr");
                        }
                        string password = System.Runtime.InteropServices.Marshal.PtrToStringBSTR( unmanagedString );
                        CurrentAccount = AccountHandler.Connect(identifiers.Login, password);
                        CurrentAccount.CacheHelper = new DBCacheHelper<RemoteCacheEntry>(CurrentAccount);
                        CurrentAccount.UploadBandwidth = GlobalOptions.Instance.UploadSpeedLimit;
                        CurrentAccount.DownloadBandwidth = GlobalOptions.Instance.DownloadSpeedLimit;
                        // Set before Start, so if Start throws, the Stop in the catch sees
                        // IsLogged true and raises a Disconnected event right after the Failure
                        // event.
                        IsLogged = true;

                        Start();

                        if (!NewLogin) RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Success, String.Format(Translations.WELCOME, identifiers.Login)));

                        // The identifiers are stored, and the option marked connected, only once
                        // Start has finished without throwing.
                        Option.Identifiers = identifiers;
                        Option.IsConnected = true;
                    }
                    finally
                    {
                        if (unmanagedString != IntPtr.Zero)
                        {
                            System.Runtime.InteropServices.Marshal.FreeBSTR(unmanagedString);
                        }
                    }
                }
            }
            catch (SysatiaException ex)
            {
                // Uses the localized message when the exception provides one, else the plain
                // message.
                RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Failure, ex.LocalizedMessage ?? ex.Message, ex));
                Stop();
            }
            catch (ApplicationException ex)
            {
                Log.Main.Warn("Can't connect: {0}", ex);
                RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Failure, ex.Message, ex));
                Stop();
            }
            catch (FormatException)
            {
                // Unlike the other handlers, this one neither logs nor attaches the exception to
                // the event.
                RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Failure, Translations.IDENT_READ_ERROR));
                Stop();
            }
            catch (Exception ex )
            {
                Log.Main.Error("Can't connect: {0}", ex);
                RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Failure, ex.Message, ex));
                Stop();
            }
            return IsLogged;
        }

        /// <summary>
        /// Requires both a pending new login and an active session, then raises the Success event
        /// that Login held back.
        /// </summary>
        public void FinishNewLogin()
        {
            if (!NewLogin)
                throw new InvalidOperationException("Not on a new login.");
            if (!IsLogged)
                throw new InvalidOperationException("Not yet logged.");

            NewLogin = false;
            RaiseLoginEvent(this, new LoginEventArgs(LoginEventArgs.eLoginState.Success, Translations.FIRST_LOGIN));
        }

        private void GetGreetings()
        {
            // Provider our greetings
            var greetings = AccountHandler.GetGreetings(CultureInfo.CurrentCulture);
            // Greetings are applied only when they carry a flash message or an upgrade link;
            // otherwise CanLogIn keeps whatever value it had before.
            if (greetings != null && (!string.IsNullOrEmpty(greetings.FlashMessage)
                || !string.IsNullOrEmpty(greetings.UpgradeLink)))
            {
                CanLogIn = greetings.CanContinue;
                RaiseGreetingEvent(greetings.FlashMessage, greetings.UpgradeLink, !greetings.CanContinue);
                // Within this class GetGreetings is called only from Login, after the earlier
                // Disconnect has cleared IsLogged.
                if (!CanLogIn && IsLogged)
                {
                    // Stop application if user couldn't log in anymore.
                    Stop();
                }
            }
        }

        /// <summary>
        /// Builds one RegionInfo per specific culture, keeps one per display name and drops the
        /// codes KP and IR; the query runs again on each enumeration.
        /// </summary>
        public IEnumerable<RegionInfo> AvailableCountries
        {
            get
            {
                // Hide Iran and North Korea
                return CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                    .Select(ci => new RegionInfo(ci.LCID))
                    .Distinct(new RegionComparer())
                    .Where(ri => ri.Name != "KP" && ri.Name != "IR");
            }
        }
        /// <summary>
        /// Treats two regions as equal when their display names compare equal under the current
        /// culture; the hash comes from the display name string.
        /// </summary>
        private class RegionComparer : IEqualityComparer<RegionInfo>
        {
            public bool Equals(RegionInfo r1, RegionInfo r2)
            {
                return StringComparer.CurrentCulture.Compare(r1.DisplayName, r2.DisplayName) == 0;
            }

            public int GetHashCode(RegionInfo r)
            {
                return r.DisplayName.GetHashCode();
            }
        }

        /// <summary>
        /// A quota of zero or more marks the account as Limited, and a negative one as Unlimited;
        /// for example Quota = -1 gives Unlimited with -1.0 passed as the quota. Errors are only
        /// logged, so CurrentQuota keeps its previous value.
        /// </summary>
        private void RefreshQuota()
        {
            try
            {
                var stats = CurrentAccount.GetAccountStatistics(ActivityCancelToken);
                RaiseQuotaEvent(
                    this,
                    new QuotaEventArgs(
                        (stats.Quota >= 0) ? QuotaEventArgs.AccountType.Limited : QuotaEventArgs.AccountType.Unlimited,
                        Convert.ToDouble(stats.BytesUsed),
                        Convert.ToDouble(stats.Quota)));
            }
            catch (Exception ex)
            {
                Log.Main.Error(ex.ToString());
            }
        }

        /// <summary>
        /// States compare by order, and anything at or above Paused counts as available. It returns
        /// true when the state allows opening, even if the folder does not exist. Otherwise it may
        /// request a connection and can register a retry on state changes.
        /// </summary>
        public bool ShowSynchronizedDir(bool showWhenAvailable = true)
        {
            if (this.StateManager.CurrentState >= StateManager.State.Paused)
            {
                var sync = PathController.GetSynchronizedDirByName("default");
                if (Directory.Exists(sync.LocalPath))
                {
                    try
                    {
                        System.Diagnostics.Process.Start("file://" + sync.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Main.Error("Failed to start sync dir: {0}", ex);
                    }
                }
                return true;
            }
            else
            {
                if (this.StateManager.CurrentState == StateManager.State.NotConnected)
                {
                    RaiseConnectionRequested();
                }

                if (showWhenAvailable)
                {
                    // Each failed call with showWhenAvailable true adds one more subscription, so
                    // every pending request is retried on each state change.
                    this.StateManager.StateChangedEvent += ShowSynchronizedDirWhenAvailable;
                }
            }
            return false;
        }
        /// <summary>
        /// Retries with showWhenAvailable false so the retry adds no new subscription, and removes
        /// itself once the folder could be shown.
        /// </summary>
        private void ShowSynchronizedDirWhenAvailable(object sender, StateChangedEventArgs e)
        {
            if (ShowSynchronizedDir(false))
            {
                
                this.StateManager.StateChangedEvent -= ShowSynchronizedDirWhenAvailable;
            }
        }

        /// <summary>
        /// Called by Login after CurrentAccount is set, because the API proxy, publication and
        /// quota refresh all use it. The folder-change handler is subscribed before
        /// PathController.Start so link events raised during initialization are seen.
        /// </summary>
        public void Start()
        {
            DirtyObjects.Clear();
            PathController.SynchronizedDirChanged += PathController_SynchronizedDirChanged;

            _loginCancelTokenSrc = new CancellationTokenSource();
            _activityCancelTokenSrc = new CancellationTokenSource();
            this.StateManager.StateChangedEvent += StateManager_StateChangedEvent;

            // A new login starts from an empty local database, so stale file and folder records
            // are removed before the folders are initialized.
            if (NewLogin)
            {
                // Clean local db.
                DBHandler.Clean<File>();
                DBHandler.Clean<SynchronizedDir>();
            }

            PathController.Start();
            FSHandler.Start();
            // The three lists returned here are passed unchanged to the InitializationDoneEvent
            // arguments.
            var ret = PathController.InitializeSynchronizedDirs(LoginCancelToken);
            var args = new InitializationDoneEventArgs(ret.Item1, ret.Item2, ret.Item3);

            // With a single container on an existing login, the default folder must exist or Login
            // fails with SYNCFOLDER_NOT_FOUND. It is then activated and reported with three empty
            // lists, all one shared instance.
            if (!PathController.HasMultipleContaniers && !NewLogin)
            {
                var sync = PathController.GetSynchronizedDirByName("default");
                if (!Directory.Exists(sync.LocalPath))
                    throw new ApplicationException(Translations.SYNCFOLDER_NOT_FOUND);

                sync.IsActive = true;
                var e = new List<SynchronizedDir>(0);
                args = new InitializationDoneEventArgs(e, e, e);
            }

            ApiProxy = new SysatiaApiProxy(CurrentAccount);
            ApiProxy.Start();

            _hourlyTimer = new System.Timers.Timer(1000 * 60 * 60);
            _hourlyTimer.Elapsed += _hourlyTimer_Elapsed;
            _hourlyTimer.Start();

            Publication = new Publication(CurrentAccount, null);
            Publication.Start();

            // The first quota is fetched synchronously during Start; the timer repeats the fetch
            // every hour after that.
            RefreshQuota();

            if (InitializationDoneEvent != null) InitializationDoneEvent(this, args);
        }

        /// <summary>
        /// Cancels only running activity work; the login token is untouched, and later work picks
        /// up the new source.
        /// </summary>
        internal void AbortActivities()
        {
            _activityCancelTokenSrc.Cancel();
            // disposed by Stop, once the threads that may still hold its token have ended
            lock (_abortedActivityTokenSrcs) _abortedActivityTokenSrcs.Add(_activityCancelTokenSrc);
            _activityCancelTokenSrc = new CancellationTokenSource();
        }

        void _hourlyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            RefreshQuota();
        }

        void StateManager_StateChangedEvent(object sender, StateChangedEventArgs e)
        {
            // Aborts only when moving from above Paused to Paused or below; for example
            // NotConnected to Paused does not abort.
            if (e.OldState > StateManager.State.Paused && e.NewState <= StateManager.State.Paused)
            {
                AbortActivities();
            }
        }

        /// <summary>
        /// Unlike a plain Stop, which Login uses on failure, this also resets Option.
        /// </summary>
        public void Disconnect()
        {
            Stop();
            Option.Reset();
        }

        /// <summary>
        /// Every resource is checked for null and then nulled, so a second call skips those, while
        /// the dirty objects, file system handler and path controller are still stopped each time.
        /// </summary>
        public void Stop()
        {
            PathController.SynchronizedDirChanged -= PathController_SynchronizedDirChanged;

            DirtyObjects.Clear();
            this.StateManager.StateChangedEvent -= StateManager_StateChangedEvent;

            // Local copies are kept so the fields can be nulled at once while disposal waits until
            // after ApiProxy.Stop.
            var activityCancelTokenSrc = _activityCancelTokenSrc;
            var loginCancelTokenSrc = _loginCancelTokenSrc;
            if (_activityCancelTokenSrc != null)
            {
                _activityCancelTokenSrc.Cancel();
                _activityCancelTokenSrc = null;
            }

            if (_loginCancelTokenSrc != null)
            {
                _loginCancelTokenSrc.Cancel();
                _loginCancelTokenSrc = null;
            }
            
            FSHandler.Stop();

            if (ApiProxy != null)
            {
                ApiProxy.Stop();
                ApiProxy = null;
            }
            // only now: the consumer and synchronizer threads that ApiProxy.Stop ended waited on their tokens
            activityCancelTokenSrc?.Dispose();
            loginCancelTokenSrc?.Dispose();
            lock (_abortedActivityTokenSrcs)
            {
                _abortedActivityTokenSrcs.ForEach(src => src.Dispose());
                _abortedActivityTokenSrcs.Clear();
            }
            if (Publication != null)
            {
                Publication.Stop();
                Publication = null;
            }

            PathController.Stop();

            if (_hourlyTimer != null)
            {
                _hourlyTimer.Dispose();
                _hourlyTimer = null;
            }

            if (CurrentAccount != null)
            {
                CurrentAccount.Dispose();
                CurrentAccount = null;
            }

            // The Disconnected event is raised only when a session was active, so stopping after a
            // failed connect before IsLogged was set stays silent.
            if (IsLogged)
            {
                IsLogged = false;
                RaiseLoginEvent(
                    this,
                    new LoginEventArgs(LoginEventArgs.eLoginState.Disconnected, Translations.DISCONNECTED));
            }       
        }

        public void Dispose()
        {
            Stop();
            FSHandler.Dispose();
            DBHandler.Dispose();
        }

        /// <summary>
        /// Picks the base folder by platform, then prefers an existing APP_NAME folder, then the
        /// legacy folder name, and otherwise returns the APP_NAME path even if it does not exist.
        /// </summary>
        public string DefaultSynchronizationFolder
        {
            get
            {
                var os = Environment.OSVersion;
                Environment.SpecialFolder sf;
                switch (os.Platform)
                {
                    case PlatformID.Win32S:
                    case PlatformID.Win32Windows:
                    case PlatformID.WinCE:
                        sf = Environment.SpecialFolder.Personal;
                        break;
                    case PlatformID.Win32NT:
                        // For example, Windows NT major version 5 uses MyDocuments, and version 6
                        // or later uses the user profile.
                        sf = (os.Version.Major < 6) ? Environment.SpecialFolder.MyDocuments : Environment.SpecialFolder.UserProfile;
                        break;
                    case PlatformID.Unix:
                    case PlatformID.MacOSX:
                    default:
                        sf = Environment.SpecialFolder.UserProfile;
                        break;
                }
                var location = Environment.GetFolderPath(sf);
                // If such a folder already exists, use it, else use the today standard.
                if (Directory.Exists(Path.Combine(location, Translations.APP_NAME)))
                    return Path.Combine(location, Translations.APP_NAME);
                else if (Directory.Exists(Path.Combine(location, "Mon sysaTia"))) //LEGACY: would not work with another translation than default (French)!
                    return Path.Combine(location, "Mon sysaTia");
                else
                    return Path.Combine(location, Translations.APP_NAME);
            }
        }

        public void RaiseSynchronizationStatusEvent(object sender, SynchonizationStatusEventArgs e)
        {
            if (SynchronizationStatusEvent != null) SynchronizationStatusEvent(sender, e);
        }

        public void RaiseWarnEvent(object sender, WarnEventArgs e)
        {
            if (WarnEvent != null) WarnEvent(sender, e);
        }

        public void RaiseLoginEvent(object sender, LoginEventArgs e)
        {
            if (LoginEvent != null) LoginEvent(sender, e);
        }
        /// <summary>
        /// The last quota is stored before notifying, so CurrentQuota is up to date even when
        /// nothing is subscribed.
        /// </summary>
        public void RaiseQuotaEvent(object sender, QuotaEventArgs e)
        {
            CurrentQuota = e;
            if (QuotaEvent != null) QuotaEvent(sender, e);
        }
        public void RaiseConflictEvent(object sender, ConflictEventArgs e)
        {
            if (ConflictEvent != null) ConflictEvent(sender, e);
        }

        /// <summary>
        /// Acts only during a new login and for the folder named "default": it creates links when
        /// the folder was not removed and exists on disk, and removes them otherwise.
        /// </summary>
        private void PathController_SynchronizedDirChanged(object sender, SynchronizedDirChangedEventArgs args)
        {
            if (NewLogin && args.Sync.SyncName == "default")
            {
                try
                {
                    var link = PlatformManager.Instance.Link;
                    if (link != null)
                    {
                        if (args.Kind != SynchronizedDirChangedEventArgs.EventKind.Removed
                            && Directory.Exists(args.Sync.LocalPath))
                        {
                            link.CreateLinks(args.Sync.LocalPath);
                        }
                        else
                        {
                            link.RemoveLinks();
                        }
                    }
                }
                catch (NotImplementedException)
                {
                    // Nothing, linking is not implemented for this platform.
                }
            }
        }
    }
}
