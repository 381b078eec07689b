/*
 * Event data pairing the previous and new StateManager states of one state transition.
 */
using System;

namespace Telmeria.Sysatia.Sync
{
	public class StateChangedEventArgs : EventArgs
	{
		public readonly StateManager.State OldState;
		public readonly StateManager.State NewState;

		public StateChangedEventArgs(StateManager.State oldState, StateManager.State newState)
		{
			OldState = oldState;
			NewState = newState;
		}
	}
}
