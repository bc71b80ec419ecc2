/*
 * Shows a pale red banner naming the current orientation mode, with buttons to open orientation
 * instructions or close. It closes itself after a countdown of half-second ticks, blinking its
 * background and showing the remaining seconds on the close button. Each showing adds 1 to
 * AppServices.OrientationPromptCount, and either button adds 2 more. CurrentForm tracks the shown
 * instance, and the tick chain stops once it no longer points here.
 */
using System;
using System.Drawing;
using lorriRo;

internal class OrientationInstructionsForm : FormBase
{
	private static OrientationInstructionsForm currentForm;

	public static bool suppressInstructions;

	private LabelLayer titleLabel;

	private PushButton instructionsButton;

	private PushButton closeButton;

	private DisplayOrientationMode instructionsType;

	private string modeName;

	/// <summary>
	/// Eleven ticks of 500 ms: ticks decrement 10, 9, …, 0, so the form closes about 5.5 s after it
	/// is shown.
	/// </summary>
	private int countdown = 11;

	public static OrientationInstructionsForm CurrentForm
	{
		get
		{
			return currentForm;
		}
		private set
		{
			currentForm = value;
		}
	}

	public OrientationInstructionsForm(IForm mainForm, DisplayOrientationMode instructionsType)
		: base(mainForm, doNotShowLeftTopLogoPane: false)
	{
		this.instructionsType = instructionsType;
		modeName = this.instructionsType.ToString();
		// Keeps only the part of the enum name before the first underscore; a name starting with
		// an underscore is left whole.
		int underscoreIndex = modeName.IndexOf('_');
		if (underscoreIndex > 0)
		{
			modeName = modeName.Substring(0, underscoreIndex);
		}
		BuildLayout();
	}

	private void BuildLayout()
	{
		int formX = 80;
		int formY = 200;
		int formWidth = 320;
		// The extra 25 pixels leave room for the buttons, which are made 13 pixels taller than the
		// default.
		int formHeight = PushButton.DefaultSize + 25;
		AddFormBase(formX, formY, formWidth, formHeight);
		ContentCanvas.BackColor = iColors.Red_Pale;
		int xn = 5;
		int y = 5;
		titleLabel = AddChild2(new LabelLayer(StringTable.Lookup(234785) + modeName, new Rectangle(xn, y - 4, base.Width - 190, PushButton.DefaultSize + 21), 0, Constants.IsCompactLayout ? FontScaling.Font14Bold : FontScaling.Font16Bold, null, null));
		xn = titleLabel.Right + 3;
		instructionsButton = AddButton(StringTable.Lookup(163923), xn, y, 70, OnInstructionsClicked);
		instructionsButton.Height += 13;
		xn = instructionsButton.Right + 5;
		closeButton = AddButton(StringTable.Lookup(158423), xn, y, 100, OnCloseClicked);
		closeButton.Height += 13;
		ControlBase.EqualizeFontSizes(new ControlBase[] { instructionsButton, closeButton });
		FinishLayout();
	}

	protected override void OnShown()
	{
		AppServices.OrientationPromptCount++;
		CurrentForm = this;
		base.OnShown();
		Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(500L), OnCountdownTick);
	}

	protected override void OnFormClosing()
	{
		if (CurrentForm == this)
		{
			CurrentForm = null;
		}
		base.OnFormClosing();
	}

	private void OnCountdownTick()
	{
		try
		{
			// A closed or replaced form does not reschedule, which ends its tick chain.
			if (CurrentForm == this)
			{
				countdown--;
				if (countdown <= 0)
				{
					Close();
				}
				else
				{
					// Odd and even counts alternate colours to make the banner blink.
					ContentCanvas.BackColor = ((countdown % 2 == 0) ? iColors.Red_Pale : iColors.Red_Paler);
					// Integer division shows seconds: counts 10 and 9 both display 5 and 4
					// respectively, then 8 and 7 show 4 and 3.
					closeButton.Text = StringTable.Lookup(234813) + countdown / 2 + StringTable.Lookup(36853);
					ContentCanvas.RequestRender(StringTable.Lookup(234796));
					Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(500L), OnCountdownTick);
				}
			}
		}
		catch (Exception ex)
		{
			// An exception ends the chain, because the next tick is never scheduled.
			Log.Warn(StringTable.Lookup(234757), new object[1] { ex });
		}
	}

	private void OnCloseClicked(ControlBase bg, Point xy)
	{
		AppServices.OrientationPromptCount += 2;
		Close();
	}

	private void OnInstructionsClicked(ControlBase bg, Point xy)
	{
		AppServices.OrientationPromptCount += 2;
		Close();
		try
		{
			// The flag is raised only for the duration of the synchronous menu call, and finally
			// clears it even if that call throws.
			suppressInstructions = true;
			lorriRo.Application.MainMenuController.SettingsMenu_ScreenOrientationInstructions();
		}
		finally
		{
			suppressInstructions = false;
		}
	}
}
