/*
 * Event data for a login state change that, when constructed, also raises a warning event on the
 * shared model, choosing its level and title from the state.
 */
using System;

namespace Telmeria.Sysatia.Sync
{
	public class LoginEventArgs : EventArgs
	{
		public enum eLoginState
		{
			Success,
			Failure,
			Progress,
			Disconnected,
		};

		public readonly eLoginState Logged;
		public readonly string Message;
		public readonly Exception Exception;

		public LoginEventArgs(eLoginState loginState, string message, Exception exc = null) : base()
		{
			Logged = loginState;
			Message = message;
			Exception = exc;
			// The fields are already set here, so warning handlers see a complete sender. Progress
			// and Disconnected fall through to Info under the app name title.
			if (loginState == eLoginState.Success) {
				Model.Instance.RaiseWarnEvent(this, new WarnEventArgs(WarnEventArgs.eWarnLevel.Info, Translations.AUTHENTICATION_SUCCEEDED, message));
			}
			else if (loginState == eLoginState.Failure) {
				Model.Instance.RaiseWarnEvent(this, new WarnEventArgs(WarnEventArgs.eWarnLevel.Error, Translations.AUTHENTICATION_FAILURE, message));
			}
			else {
				Model.Instance.RaiseWarnEvent(this, new WarnEventArgs(WarnEventArgs.eWarnLevel.Info, Translations.APP_NAME, message));
			}
		}
	}
}
