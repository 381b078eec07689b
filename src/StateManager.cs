/*
 * Derives one application state from login events, synchronization status events, the pause option
 * and the hourly planning in GlobalOptions. CurrentState raises StateChangedEvent only when the
 * value actually changes. A one-shot timer is re-armed for each full hour, so the planning is
 * re-checked at every hour boundary. SetCurrentIdleState applies the priority Paused, then Busy,
 * then Idle, and does nothing until the model reports a login.
 */
using Telmeria.Sysatia.Cloud;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Sync.Library.Interface;
using Telmeria.Sysatia.Sync.Miscellaneous;
using Telmeria.Sysatia.Sync.Option;
using System;
using System.Linq;
using System.Timers;
using Telmeria.Utility;

namespace Telmeria.Sysatia.Sync
{
    /// <summary>
    /// Monitor the activity of the logic engine
    /// </summary>
    public class StateManager
    {
        public enum State
        {
            NotConnected,
            Connecting,
            Paused,
            Idle,
            Busy
        }

        /// <summary>
        /// State when the application is in the tray
        /// </summary>
        private State _currentState;
        private Timer _hourlyTimer;

        /// <summary>
        /// IsPaused reads and writes this option directly, so the pause flag lives in the model's
        /// options rather than in this class.
        /// </summary>
        private Option.Option _option;
        private Model _model;

        public event EventHandler<StateChangedEventArgs> StateChangedEvent;
        // Properties
        public State CurrentState
        {
            get { return _currentState; }

            // Handlers get both the previous and the new state. Assigning the current value raises
            // nothing.
            private set
            {
                if (_currentState == value)
                    return;
                State previous = _currentState;
                _currentState = value;
                if (StateChangedEvent != null)
                {
                    StateChangedEvent(this, new StateChangedEventArgs(previous, value));
                }
            }
        }

        public bool IsIndexing
        {
            get;
            private set;
        }

        public bool IsSynchronizing
        {
            get;
            private set;
        }


        /// <summary>
        /// Set the pause or active state as well as the current state of the logic.
        /// </summary>
        public bool IsPaused
        {
            get { return _option.IsPaused; }
            set
            {
                // Recomputing right away makes pausing or resuming visible in CurrentState.
                _option.IsPaused = value;
                SetCurrentIdleState();
            }
        }

        public StateManager(Model model)
        {
            _model = model;
            _currentState = State.NotConnected;
            _option = model.Option;

            _hourlyTimer = new Timer();
            // With AutoReset off, each tick schedules the next one itself in hourlyTimer_Elapsed.
            _hourlyTimer.AutoReset = false;
            _hourlyTimer.Elapsed += hourlyTimer_Elapsed;

            model.LoginEvent += Model_LoginEvent;
            model.SynchronizationStatusEvent += Model_SynchronizationStatusEvent;
            GlobalOptions.Instance.PropertyChanged += GlobalOptions_PropertyChanged;

            // Called directly to arm the first hourly tick. State stays NotConnected because no
            // login has happened yet.
            hourlyTimer_Elapsed(null, null);
        }

        private void SetCurrentIdleState(bool raiseAllDone = false)
        {
            if (!_model.IsLogged)
                return;

            // The planning holds one flag per hour of the day, indexed by the current hour. A
            // false flag counts as paused even when the user has not paused.
            if (IsPaused || !GlobalOptions.Instance.Planning.ElementAt(DateTime.Now.Hour))
                CurrentState = State.Paused;
            else if (IsIndexing || IsSynchronizing)
                CurrentState = State.Busy;
            else
                CurrentState = State.Idle;

            // AllDone is raised only once both activities have ended. For example, IndexationEnd
            // while still synchronizing leaves the state Busy and raises nothing.
            if (raiseAllDone && !IsIndexing && !IsSynchronizing)
            {
                Log.Main.Debug("All done");
                _model.RaiseSynchronizationStatusEvent(this, new SynchonizationStatusEventArgs(SynchonizationStatusEventArgs.eStatus.AllDone, null, 0, null));
            }
        }

        private void GlobalOptions_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Planning changes are ignored while disconnected, since SetCurrentIdleState would not
            // act anyway.
            if (CurrentState != State.NotConnected && e.PropertyName == "Planning")
            {
                SetCurrentIdleState();
            }
        }

        private void Model_SynchronizationStatusEvent(object sender, SynchonizationStatusEventArgs e)
        {
            switch (e.Status)
            {
                case SynchonizationStatusEventArgs.eStatus.IndexationStart:
                    IsIndexing = true;
                    // Start events set Busy directly, without consulting pause or planning. End
                    // events go through the full recompute.
                    CurrentState = State.Busy;
                    break;
                case SynchonizationStatusEventArgs.eStatus.SynchronizationStart:
                    IsSynchronizing = true;
                    CurrentState = State.Busy;
                    break;
                case SynchonizationStatusEventArgs.eStatus.IndexationEnd:
                    IsIndexing = false;
                    SetCurrentIdleState(true);
                    break;
                case SynchonizationStatusEventArgs.eStatus.SynchronizationEnd:
                    IsSynchronizing = false;
                    SetCurrentIdleState(true);
                    break;
            }
        }

        private void Model_LoginEvent(object sender, LoginEventArgs e)
        {
            switch (e.Logged)
            {
                case LoginEventArgs.eLoginState.Progress:
                    CurrentState = State.Connecting;
                    break;
                case LoginEventArgs.eLoginState.Success:
                    // The recompute takes effect only if _model.IsLogged is already true. Any
                    // login state other than Progress or Success resets to NotConnected.
                    SetCurrentIdleState();
                    break;
                default:
                    CurrentState = State.NotConnected;
                    break;
            }
        }

        private void hourlyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SetCurrentIdleState();
            var now = DateTime.Now.TimeOfDay;
            // At 14:20, TotalHours is about 14.33 and its ceiling is 15, so the wait is 40
            // minutes. At exactly 14:00:00.000, the ceiling equals now and the wait is 0, so the
            // fallback of one hour is used.
            var nextFullHour = TimeSpan.FromHours(Math.Ceiling(now.TotalHours));
            double toWait = (nextFullHour - now).TotalMilliseconds;
            _hourlyTimer.Interval = toWait > 0 ? toWait : 3600000; // just in case, never trigger too frequently
            _hourlyTimer.Start();
        }
    }
}
