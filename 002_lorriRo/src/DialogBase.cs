/*
 * Provides a shared base for dialogs built around two text fields and a selected button: the first
 * field is checked as an email, the second as a password, and both go to AccountApi for login. On
 * validation the first field is refilled from the current profile or the last stored path, and on
 * load the entered values are kept in static fields for the next instance. Selection either closes
 * with OK or, for a button whose text starts with a looked-up prefix, closes and queues another
 * form for the next map tick. TrySelectRecord logs in, installs the returned owner as current
 * profile and restores the previous one if switching fails.
 */
using System;
using System.Drawing;
using System.Threading;
using lorriRo;

internal abstract class DialogBase : FormBase
{
	public static bool IsBusy = false;

	public static bool IsReady = false;

	protected bool AllowOverwrite;

	public static bool IsRunning = false;

	protected PushButton currentItem;

	protected TextField CurrentRecord;

	protected TextField CompareRecord;

	protected TextField PendingRecord;

	internal static SessionInfo lookupResult;

	/// <summary>
	/// Static so text typed in one dialog instance carries into the next; written in LoadValues and
	/// read back in ValidateEntries.
	/// </summary>
	protected static string CurrentPath = null;

	protected static string ComparePath = null;

	/// <summary>
	/// Holds one pending form factory; a second SwitchTo before the tick runs replaces the first.
	/// </summary>
	private static Func<FormBase> pendingFormFactory;

	/// <summary>
	/// Milliseconds to wait before reporting a pending login, shared by all instances and raised by
	/// 500 each time, so 1000, then 1500, then 2000.
	/// </summary>
	protected static int RetryDelay = 1000;

	protected abstract void InitializeComponents();

	protected override string Caption
	{
		get
		{
			return StringTable.Lookup(32649);
		}
	}

	protected DialogBase(lorriRo.IForm owner)
		: base(owner, true)
	{
		// Runs before any derived constructor body, so subclasses must create their fields here
		// rather than in their own constructor.
		InitializeComponents();
	}

	protected override bool ValidateEntries()
	{
		if (CurrentRecord != null)
		{
			string text = CurrentPath;
			SessionRecord currentProfile = SubscriptionManager.Instance.CurrentProfile;
			// A placeholder profile does not override the stored path, so the field keeps
			// CurrentPath in that case.
			if (currentProfile != null && !SubscriptionManager.Instance.CurrentProfile.IsPlaceholder)
			{
				text = SubscriptionManager.Instance.ProfileLabel;
			}
			if (text != null)
			{
				CurrentRecord.Text = text;
				// Keeps the keypad's copy in step when it is editing this same field.
				if (Keypad != null && Keypad.CurrentEntry == CurrentRecord)
				{
					Keypad.Text = text;
				}
			}
		}
		return base.ValidateEntries();
	}

	protected override void OnAfterLoad()
	{
		base.OnAfterLoad();
		SubscriptionManager.StopEvaluationTimer();
	}

	protected override void LoadValues()
	{
		// An empty first field leaves the previously stored CurrentPath unchanged.
		if (CurrentRecord != null && !string.IsNullOrEmpty(CurrentRecord.Text))
		{
			CurrentPath = CurrentRecord.Text;
		}
		if (CompareRecord != null)
		{
			ComparePath = CompareRecord.Text;
		}
		base.LoadValues();
		// Paired with the StopEvaluationTimer call in OnAfterLoad.
		SubscriptionManager.ApplyEvaluationTimer(false, 0);
	}

	protected bool AreRecordsEqual()
	{
		return CurrentRecord != null && CompareRecord != null && AccountApi.IsValidAccount(CurrentRecord.Text, CompareRecord.Text);
	}

	protected bool IsSecondRecordValid()
	{
		return CompareRecord != null && AccountApi.IsValidPassword(CompareRecord.Text);
	}

	protected bool IsFirstRecordValid()
	{
		return CurrentRecord != null && AccountApi.IsValidEmail(CurrentRecord.Text);
	}

	public override bool TryClose()
	{
		// Closing always goes through the selection logic and reports the close as accepted.
		ConfirmSelection();
		return true;
	}

	protected void OnItemClick(ControlBase control, Point location)
	{
		ConfirmSelection();
	}

	protected virtual void ConfirmSelection()
	{
		if (currentItem != null && currentItem.Text.StartsWith(StringTable.Lookup(183721)))
		{
			if (SubscriptionManager.Instance.IsLicensedProfile)
			{
				SwitchTo(StatusForm.CreateHiddenInstance);
			}
			else
			{
				SwitchTo(PlanEditorForm.CreateIfNotVisible);
			}
			return;
		}
		DialogResult = lorriRo.iDialogResult.OK;
		Close();
	}

	protected virtual void OnItemDoubleClick(ControlBase control, Point location)
	{
		ShowDetailsDialog();
	}

	protected void ShowDetailsDialog()
	{
		NavaidPickerForm.Create().ShowDialog();
	}

	protected void Reset()
	{
	}

	protected void SwitchTo(Func<FormBase> factory)
	{
		pendingFormFactory = factory;
		// Deferring to the next tick lets the new form open after this dialog has closed instead
		// of nested inside it.
		AppState.Map.ExecuteOnNextTick(ShowPendingForm);
		Close();
	}

	private static void ShowPendingForm()
	{
		if (pendingFormFactory == null)
		{
			return;
		}
		FormBase form = pendingFormFactory();
		// Cleared before ShowDialog, so a SwitchTo made while the new form is open is not wiped
		// afterwards.
		pendingFormFactory = null;
		if (form != null)
		{
			form.ShowDialog();
		}
	}

	protected bool CanProceed()
	{
		SubscriptionManager manager = SubscriptionManager.Instance;
		// True when the licensed profile already matches the entered name and the encoded second
		// field equals its non-empty stored key, so no new login is needed.
		return manager.IsLicensedProfile
			&& CurrentRecord != null
			&& CurrentRecord.Text == manager.CurrentProfile.DisplayName
			&& manager.CurrentProfile.Key != ""
			&& CompareRecord != null
			&& SessionRecord.EncodeKey(CompareRecord.Text) == manager.CurrentProfile.Key;
	}

	protected bool TrySelectRecord(bool interactive)
	{
		SessionRecord previous = SubscriptionManager.Instance.CurrentProfile;
		if (!TryLogin(interactive))
		{
			return false;
		}
		// On a refused switch the cached lookup is dropped and the previous profile restored,
		// leaving state as before the call.
		if (SubscriptionManager.Instance.SwitchProfile(previous, SubscriptionManager.Instance.CurrentProfile))
		{
			return true;
		}
		lookupResult = null;
		SubscriptionManager.Instance.CurrentProfile = previous;
		return false;
	}

	private bool TryLogin(bool interactive)
	{
		if (CanProceed())
		{
			return true;
		}
		string account = CurrentRecord.Text;
		if (!AreRecordsEqual())
		{
			return false;
		}
		lookupResult = AccountApi.Login(CurrentRecord.Text, SessionRecord.EncodeKey(CompareRecord.Text), "");
		// An operable result ends the attempt with false, with a message only when interactive.
		if (lookupResult.IsOperable)
		{
			if (interactive)
			{
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(145702), StringTable.Lookup(145754), lorriRo.iMessageBox.Buttons.OK);
			}
			return false;
		}
		if (lookupResult.Owner == null)
		{
			// Pending with no owner: non-interactive calls return silently, a dirty result shows a
			// message, otherwise the call waits RetryDelay and points the keypad at the second
			// field with empty text before reporting.
			if (lookupResult.IsPending)
			{
				if (!interactive)
				{
					return false;
				}
				if (lookupResult.IsDirty)
				{
					lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(145831), StringTable.Lookup(145507), lorriRo.iMessageBox.Buttons.OK);
					return false;
				}
				Thread.Sleep(RetryDelay);
				RetryDelay += 500;
				Keypad.CurrentEntry = CompareRecord;
				Keypad.Text = "";
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(145526), StringTable.Lookup(145754), lorriRo.iMessageBox.Buttons.OK);
				return false;
			}
			// Not pending and no owner: AllowOverwrite only shows a message, otherwise an
			// interactive Yes queues the route editor.
			if (AllowOverwrite)
			{
				lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(146239), StringTable.Lookup(146283), lorriRo.iMessageBox.Buttons.OK);
			}
			else if (interactive && lorriRo.iMessageBox.ShowModal(null, StringTable.Lookup(146300) + account + StringTable.Lookup(146354), StringTable.Lookup(145754), lorriRo.iMessageBox.Buttons.YesNo, StringTable.Lookup(145959), StringTable.Lookup(95668)) == lorriRo.iDialogResult.Yes)
			{
				SwitchTo(RouteEditorForm.Create);
			}
			return false;
		}
		SubscriptionManager.Instance.CurrentProfile = lookupResult.Owner;
		SubscriptionManager.Instance.SaveDefault();
		if (!AllowOverwrite && interactive)
		{
			// Stays set until ShowStatusWhenReady runs, whose finally clears it even if SwitchTo
			// throws.
			SubscriptionManager.isRunning = true;
			AppState.Map.ExecuteOnNextTick(ShowStatusWhenReady);
		}
		return true;
	}

	private void ShowStatusWhenReady()
	{
		// Re-checks every 0.4 seconds while a message box is the modal form, so the status form
		// opens only after it is dismissed.
		if (FormBase.ModalForm is MessageBoxForm)
		{
			lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromSeconds(0.4), ShowStatusWhenReady);
			return;
		}
		try
		{
			SwitchTo(StatusForm.CreateHiddenInstance);
		}
		finally
		{
			SubscriptionManager.isRunning = false;
		}
	}
}
