/*
 * Handles the dialog's input and submission. UpdateControlStates turns the OK button on or off
 * from the current field contents. ValidateAndSubmit, reached from OK or the keypad confirm, runs
 * the checks in a fixed order and then sends the entries to one of several account operations.
 * Each outcome is reported in a modal message and usually ends on the status screen. A separate
 * sign-out path detaches the device and then closes the dialog.
 */
using System;
using System.Threading;

using lorriRo;

internal partial class RouteEditorForm : DialogBase {

	protected override void UpdateControlStates() {
		base.UpdateControlStates();
		var l_bActivateOK = false;
		// The two key fields match only when the first key also passes IsSecondRecordValid.
		var l_bKeysMatch = IsSecondRecordValid() && CompareRecord.Text == PendingRecord.Text;

		// OK needs a valid record and both names filled, plus either matching keys or a valid
		// first key with a second key longer than 3 characters; for example, "abcd" in the second
		// key passes even when it differs from the first key.
		if (IsFirstRecordValid() && departureBox.Text.Length > 0 && arrivalBox.Text.Length > 0) {
			if (l_bKeysMatch)
				l_bActivateOK = true;
			else if (IsSecondRecordValid() && PendingRecord.Text.Length > 3)
				l_bActivateOK = true;
		}

		//If something changed
		if (okButton.Activated != l_bActivateOK) {
			//Change OK button state
			okButton.Activated = l_bActivateOK;

			Platform.Instance.ExecuteOnNextTick(ShowPleaseWait);
		}
	}

	protected override void OnConfirm(NumericKeypad pKeypad) {
		ValidateAndSubmit();
	}

	protected override void OnItemDoubleClick(ControlBase pTouchEventComponent, System.Drawing.Point pPoint) {
		// A touched control whose text starts with this looked-up string triggers sign-out instead
		// of the base handling.
		if (pTouchEventComponent.Text.StartsWith(StringTable.Lookup(144413))) {
			SignOut();
			return;
		}

		base.OnItemDoubleClick(pTouchEventComponent, pPoint);
	}

	private void SignOut() {
		var l_eProfile = SubscriptionManager.Instance.CurrentProfile;
		var l_bHasServer = l_eProfile.Server != null;
		var l_bIsExpired = SubscriptionManager.Instance.IsExpired;

		// Server-side cleanup runs only when the profile has a server; if the subscription has
		// expired the user is asked first, and Cancel aborts the whole sign-out before anything is
		// changed.
		if (l_bHasServer) {
			if (l_bIsExpired && iMessageBox.ShowModal(null, StringTable.Lookup(144484), StringTable.Lookup(145211),
				iMessageBox.Buttons.OKCancel, StringTable.Lookup(145173), StringTable.Lookup(56644))
				== iDialogResult.Cancel)
				return;

			AccountApi.RemoveDeviceSubscription(l_eProfile, SubscriptionManager.Instance.CurrentAccount);
			AccountApi.ValidateLogin(l_eProfile);
		}

		// Always runs: the profile is refreshed, the device token cleared and pushed to the
		// account service, and the defaults saved before the closing message.
		SubscriptionManager.Instance.RefreshProfile();
		SubscriptionManager.Instance.CurrentAccount.DeviceToken = "";
		AccountApi.UpdateDevice(SubscriptionManager.Instance.CurrentAccount);
		SubscriptionManager.Instance.SaveDefault();

		//Display message
		if (l_bHasServer && l_bIsExpired)
			iMessageBox.ShowModal(null, StringTable.Lookup(145262) + l_eProfile.DisplayName + StringTable.Lookup(145287),
				StringTable.Lookup(144955), iMessageBox.Buttons.OK);
		else
			iMessageBox.ShowModal(null, StringTable.Lookup(144925) + l_eProfile.DisplayName + StringTable.Lookup(43156),
				StringTable.Lookup(145073), iMessageBox.Buttons.OK);

		Close();
	}

	private void OnOkClick(ControlBase pTouchEventComponent, System.Drawing.Point pPoint) {
		// A record ending in SessionRecord.SuffixMarker is cleared and the dialog closes without
		// submitting anything.
		if (CurrentRecord.Text.EndsWith(SessionRecord.SuffixMarker)) {
			CurrentRecord.Text = "";
			Close();
			return;
		}

		ValidateAndSubmit();
	}

	private void ShowStatusScreen() {
		SwitchTo(StatusForm.CreateHiddenInstance);
	}

	/// <summary>
	/// Checks run in this order, and each failure stops submission: both names, then CanSubmit,
	/// then record selection, then the key confirmation, then the server lookup.
	/// </summary>
	protected void ValidateAndSubmit() {
		//Both name fields are required
		if (departureBox.Text.Length == 0 || arrivalBox.Text.Length == 0) {
			iMessageBox.ShowModal(null, StringTable.Lookup(145038), StringTable.Lookup(145107),
				iMessageBox.Buttons.OK);
			ScreenInfo.CurrentEntry = departureBox.Text.Length == 0 ? departureBox : arrivalBox;
			return;
		}

		if (!CanSubmit())
			return;

		// Captured before any account calls, so the later comparisons use the licence state and
		// profile from before this submission.
		var l_bIsLicensed = SubscriptionManager.Instance.IsLicensedProfile;
		var l_eOldRecord = SubscriptionManager.Instance.CurrentProfile;

		// When TrySelectRecord succeeds, the message depends on whether the entered record is the
		// current one; the profile is then marked active and saved.
		if (TrySelectRecord(false)) {
			if (l_eOldRecord.Name == CurrentRecord.Text)
				iMessageBox.ShowModal(null, StringTable.Lookup(143648), StringTable.Lookup(143680),
					iMessageBox.Buttons.OK);
			else
				iMessageBox.ShowModal(null, StringTable.Lookup(143776), StringTable.Lookup(143423),
					iMessageBox.Buttons.OK);

			SubscriptionManager.Instance.CurrentProfile.IsActive = true;
			SubscriptionManager.Instance.SaveDefault();
			ShowStatusScreen();
			return;
		}

		//The confirmation does not match
		if (PendingRecord != null && CompareRecord.Text != PendingRecord.Text) {
			iMessageBox.ShowModal(null, StringTable.Lookup(143388), StringTable.Lookup(143539),
				iMessageBox.Buttons.OK);

			CompareRecord.Text = "";
			PendingRecord.Text = "";
			ScreenInfo.CurrentEntry = CompareRecord;
			ScreenInfo.Text = "";
			return;
		}

		ServiceResult l_eResult = AccountApi.CheckUserExists(CurrentRecord.Text);
		if (l_eResult == ServiceResult.Success) {
			HandleExistingUser(l_eOldRecord, l_bIsLicensed);
			return;
		}

		// Any result other than Success or Rejected ends the submission without a message.
		if (l_eResult != ServiceResult.Rejected)
			return;

		// A licensed profile is updated in place; otherwise a new user is registered, and the user
		// may then be taken straight to ValidateFlightPlan.
		if (l_bIsLicensed)
			UpdateExistingUser(false, l_eOldRecord);
		else {
			if (!RegisterNewUser(l_eOldRecord, l_bIsLicensed))
				return;

			if (iMessageBox.ShowModal(this, StringTable.Lookup(143504), StringTable.Lookup(143582),
				iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
				StatusForm.ValidateFlightPlan(this);
		}

		ShowStatusScreen();
	}

	private void HandleExistingUser(SessionRecord pOldRecord, bool pIsLicensed) {
		// Counts as a key change only for a licensed profile whose display name equals the entered
		// record; an empty key, or one that encodes to the stored key, is reported as unchanged.
		if (pIsLicensed && CurrentRecord.Text == pOldRecord.DisplayName) {
			var l_eProfile = SubscriptionManager.Instance.CurrentProfile;

			if (CompareRecord.Text == "" || SessionRecord.EncodeKey(CompareRecord.Text) == l_eProfile.Key) {
				iMessageBox.ShowModal(null, StringTable.Lookup(144181), StringTable.Lookup(144155),
					iMessageBox.Buttons.OK);
				SwitchTo(StatusForm.CreateHiddenInstance);
				return;
			}

			if (AccountApi.ChangePassword(l_eProfile, SessionRecord.EncodeKey(CompareRecord.Text)) == ServiceResult.Success) {
				SubscriptionManager.Instance.SaveDefault();
				iMessageBox.ShowModal(null, StringTable.Lookup(144235), StringTable.Lookup(144216),
					iMessageBox.Buttons.OK);
				SwitchTo(StatusForm.CreateHiddenInstance);
				return;
			}

			iMessageBox.ShowModal(null, StringTable.Lookup(144306), StringTable.Lookup(144369),
				iMessageBox.Buttons.OK);
			return;
		}

		//Slow down repeated attempts
		Thread.Sleep(RetryDelay);
		RetryDelay += 500;

		iMessageBox.ShowModal(null, StringTable.Lookup(144328) + CurrentRecord.Text + StringTable.Lookup(144340),
			StringTable.Lookup(144075), iMessageBox.Buttons.OK);

		CompareRecord.Text = "";
		PendingRecord.Text = "";
		ScreenInfo.CurrentEntry = CompareRecord;
		ScreenInfo.Text = "";
	}

	private bool RegisterNewUser(SessionRecord pOldRecord, bool pIsLicensed) {
		var l_eResult = default(ServiceResult);
		var l_eRecord = new SessionRecord();

		l_eRecord.Name = CurrentRecord.Text;
		l_eRecord.Tag = departureBox.Text;
		l_eRecord.Note = arrivalBox.Text;
		l_eRecord.SetKey(CompareRecord.Text);
		// Registration uses the names and key from the form.
		l_eResult = AccountApi.RegisterUser(l_eRecord);

		// If the old profile has an unlocked server, the transfer result replaces the registration
		// result and decides what is reported.
		if (pOldRecord.Server != null && !pOldRecord.Server.Settings.IsLocked)
			l_eResult = AccountApi.TransferSubscription(pOldRecord, l_eRecord, SubscriptionManager.Instance.CurrentAccount);

		// The new record becomes the current profile and is saved even when registration or
		// transfer fails.
		SubscriptionManager.Instance.CurrentProfile = l_eRecord;
		SubscriptionManager.Instance.SaveDefault();

		// Returns true only on Success; a communications failure gets its own message, and every
		// other failure shares one message.
		if (l_eResult == ServiceResult.Success) {
			iMessageBox.ShowModal(null, StringTable.Lookup(146744) + l_eRecord.DisplayName + StringTable.Lookup(146700),
				StringTable.Lookup(146938), iMessageBox.Buttons.OK);
			return true;
		}

		if (l_eResult == ServiceResult.CommunicationsFailed)
			iMessageBox.ShowModal(null, StringTable.Lookup(146903), StringTable.Lookup(146615),
				iMessageBox.Buttons.OK);
		else
			iMessageBox.ShowModal(null, StringTable.Lookup(146579), StringTable.Lookup(146615),
				iMessageBox.Buttons.OK);

		return false;
	}

	private bool CanSubmit() {
		// The validity and licence checks apply only when AreRecordsEqual is false; otherwise
		// submission may go ahead.
		if (!AreRecordsEqual()) {
			if (!IsFirstRecordValid()) {
				iMessageBox.ShowModal(null, StringTable.Lookup(147215), StringTable.Lookup(147315), iMessageBox.Buttons.OK);
				return false;
			}

			if (!SubscriptionManager.Instance.IsLicensedProfile) {
				iMessageBox.ShowModal(null, StringTable.Lookup(147274), StringTable.Lookup(147337),
					iMessageBox.Buttons.OK);
				return false;
			}
		}

		return true;
	}

	private void UpdateExistingUser(bool pIsLicensed, SessionRecord pOldRecord) {
		var l_eProfile = SubscriptionManager.Instance.CurrentProfile;

		// The key is replaced only when the first key field passes validation; otherwise the
		// stored key is kept.
		if (IsSecondRecordValid())
			l_eProfile.SetKey(CompareRecord.Text);

		// If the change fails, the method returns before the profile is saved or the status screen
		// is shown.
		if (AccountApi.ChangeEmail(l_eProfile, CurrentRecord.Text) != ServiceResult.Success) {
			iMessageBox.ShowModal(null, StringTable.Lookup(147068), StringTable.Lookup(147193),
				iMessageBox.Buttons.OK);
			return;
		}

		SubscriptionManager.Instance.CurrentProfile = l_eProfile;
		SubscriptionManager.Instance.SaveDefault();
		iMessageBox.ShowModal(null, StringTable.Lookup(147426) + l_eProfile.DisplayName + StringTable.Lookup(146982),
			StringTable.Lookup(146969), iMessageBox.Buttons.OK);
		ShowStatusScreen();
	}

	void ShowPleaseWait() {
		// Run through ExecuteOnNextTick from UpdateControlStates, so the render request comes
		// after the current update has finished.
		ContentCanvas.RequestRender(StringTable.Lookup(147149));
	}
}
