/*
 * Logs each message box request and hands it to Globals.AppSettings, which does the actual
 * display. The modal calls return its iDialogResult, or iDialogResult.None when it throws; the
 * Show calls swallow any exception. Only the four-argument ShowModal checks AppContext.IsReady.
 * When the app is not ready, that method stores its arguments in a MessageBoxState and schedules
 * ShowModalDelayed three seconds later. It then returns None at once, so in that case the caller
 * never gets the user's answer. The delayed call runs the same method again, so it keeps
 * rescheduling every three seconds until the app is ready.
 */
using System;

namespace lorriRo
{
	public class iMessageBox
	{
		[Serializable]
		public enum Buttons
		{
			OK,
			OKCancel,
			YesNo
		}

		[Serializable]
		public enum Location
		{
			Center,
			TopLeft
		}

		/// <summary>
		/// Keeps the arguments so a parameterless Action can repeat the call later.
		/// </summary>
		private sealed class MessageBoxState
		{
			public IForm Parent;

			public string Message;

			public string Caption;

			public iMessageBox.Buttons ButtonOptions;

			internal void ShowModalDelayed()
			{
				iMessageBox.ShowModal(this.Parent, this.Message, this.Caption, this.ButtonOptions);
			}
		}

		public static int HighlightButtonIndex = -1;

		public static iMessageBox.Location? NextLocation = null;

		public static iDialogResult ShowModal(IForm parent, string msg, string caption, iMessageBox.Buttons buttons)
		{
			if (!AppContext.IsReady)
			{
				Log.Warn("ShowModal x background: {0} - {1}", new object[]
				{
					caption,
					msg
				});
				Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(3.0), new Action(new iMessageBox.MessageBoxState
				{
					Parent = parent,
					Message = msg,
					Caption = caption,
					ButtonOptions = buttons
				}.ShowModalDelayed));
				// The box has not been shown yet, so this None does not mean the user dismissed
				// it.
				return iDialogResult.None;
			}
			iDialogResult result;
			try
			{
				Log.Info("ShowModal: {0} - {1}", new object[]
				{
					caption,
					msg
				});
				// This overload always places the box in the center.
				iDialogResult iDialogResult = Globals.AppSettings.ShowModalMessageBox(parent, msg, caption, buttons, iMessageBox.Location.Center);
				// The arguments map {0} to the result, {1} to the caption and {2} to the message,
				// so the second line reads message, then caption.
				Log.Info("ShowModal: {0}" + Environment.NewLine + "{2} - {1}", new object[]
				{
					iDialogResult,
					caption,
					msg
				});
				result = iDialogResult;
			}
			catch
			{
				result = iDialogResult.None;
			}
			return result;
		}

		public static iDialogResult ShowModal(IForm parent, string msg, string caption, iMessageBox.Buttons buttons, iMessageBox.Location loc)
		{
			iDialogResult result;
			try
			{
				Log.Info("ShowModal: {0} - {1}", new object[]
				{
					caption,
					msg
				});
				iDialogResult iDialogResult = Globals.AppSettings.ShowModalMessageBox(parent, msg, caption, buttons, loc);
				Log.Info("ShowModal: {0}" + Environment.NewLine + "{2} - {1}", new object[]
				{
					iDialogResult,
					caption,
					msg
				});
				result = iDialogResult;
			}
			catch
			{
				result = iDialogResult.None;
			}
			return result;
		}

		public static iDialogResult ShowModal(IForm parent, string msg, string caption, iMessageBox.Buttons buttons, string button1Text, string button2Text)
		{
			iDialogResult result;
			try
			{
				Log.Info("ShowModal: {0} - {1}", new object[]
				{
					caption,
					msg
				});
				iDialogResult iDialogResult = Globals.AppSettings.ShowModalMessageBox(parent, msg, caption, buttons, iMessageBox.Location.Center, button1Text, button2Text);
				Log.Info("ShowModal: {0}" + Environment.NewLine + "{2} - {1}", new object[]
				{
					iDialogResult,
					caption,
					msg
				});
				result = iDialogResult;
			}
			catch (Exception ex)
			{
				// Only this overload records the exception; the other ShowModal overloads return
				// None without logging it.
				Log.Error("ShowModal: {0}\n{1}", new object[]
				{
					caption,
					ex
				});
				result = iDialogResult.None;
			}
			return result;
		}

		public static void Show(string msg)
		{
			try
			{
				Log.Info("Show: {0}", new object[]
				{
					msg
				});
				// Goes through the Show path with AppContext.MainForm as parent, a fixed caption
				// and an OK button only, so no result comes back.
				iMessageBox.Show(AppContext.MainForm, msg, "Уведомление", iMessageBox.Buttons.OK);
			}
			catch
			{
			}
		}

		public static void Show(IForm parent, string msg, string caption, iMessageBox.Buttons buttons)
		{
			try
			{
				Log.Info("Show** ({0}): {1}" + Environment.NewLine + "{2} - {1}", new object[]
				{
					buttons,
					caption,
					msg
				});
				Globals.AppSettings.ShowMessageBox(parent, msg, caption, buttons);
			}
			catch
			{
			}
		}

		public static void Show(IForm parent, string msg, string caption, iMessageBox.Buttons buttons, iMessageBox.Location loc)
		{
			try
			{
				Log.Info("Show** ({0}): {1}" + Environment.NewLine + "{2} - {1}", new object[]
				{
					buttons,
					caption,
					msg
				});
				Globals.AppSettings.ShowMessageBox(parent, msg, caption, buttons, loc);
			}
			catch
			{
			}
		}
	}
}
