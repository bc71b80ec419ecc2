using System;
using System.Drawing;
using lorriRo;

/// <summary>
/// The simulation window the simulation map control opens: steers the demo flight of the GPS
/// emulator. The arrows set the turn rate (degrees per emulator step) and the climb or descent
/// rate, the plus and minus keys the ground speed; the line on top shows the values in force.
/// </summary>
internal class SimulationForm : FormBase
{
	const int MaxTurnRate = 6;
	const int ClimbStepFpm = 500;
	const int MaxClimbFpm = 3000;
	const int SpeedStepKnots = 10;

	LabelLayer stateLabel;

	public SimulationForm(IForm owner) : base(owner, true)
	{
		BuildControls();
	}

	void BuildControls()
	{
		int margin = 5;
		int buttonWidth = 60;
		int width = 3 * buttonWidth + 4 * margin;
		int height = HeaderHeight + 30 + 3 * (PushButton.DefaultSize + margin) + margin;
		InitializeForm(margin, Constants.Height - height - margin, width, height, "GPS");

		int y = TitleBar.Bottom + 2;
		stateLabel = AddControl(new LabelLayer("", new Rectangle(margin, y, width - 2 * margin, 26), 0, FontScaling.Font13Bold, null, null));
		y = stateLabel.Bottom + margin;

		int left = margin, middle = margin * 2 + buttonWidth, right = margin * 3 + 2 * buttonWidth;
		AddButton("+", middle, y, buttonWidth, (c, p) => ChangeSpeed(SpeedStepKnots));
		AddButton("\u25B2", right, y, buttonWidth, (c, p) => ChangeClimb(ClimbStepFpm));
		y += PushButton.DefaultSize + margin;
		AddButton("\u25C0", left, y, buttonWidth, (c, p) => ChangeTurn(-1));
		AddButton("0", middle, y, buttonWidth, (c, p) => Level());
		AddButton("\u25B6", right, y, buttonWidth, (c, p) => ChangeTurn(1));
		y += PushButton.DefaultSize + margin;
		AddButton("-", middle, y, buttonWidth, (c, p) => ChangeSpeed(-SpeedStepKnots));
		AddButton("\u25BC", right, y, buttonWidth, (c, p) => ChangeClimb(-ClimbStepFpm));

		ShowState();
		FinishLayout();
	}

	static GPS Gps { get { return GPS.Instance; } }

	void ChangeTurn(int step)
	{
		Gps.DemoTurnRateTarget = MathUtil.Clamp((int)Math.Round(Gps.DemoTurnRateTarget) + step, -MaxTurnRate, MaxTurnRate);
		ShowState();
	}

	void ChangeClimb(int stepFpm)
	{
		// A set climb angle would override the rate, so it is cleared first.
		Gps.DemoClimbAngleTarget = null;
		Gps.SimControlsAltitudeFPM = MathUtil.Clamp((int)Gps.SimControlsAltitudeFPM + stepFpm, -MaxClimbFpm, MaxClimbFpm);
		ShowState();
	}

	void ChangeSpeed(int stepKnots)
	{
		Gps.DemoSpeed = Speed.FromKnots(Math.Max(0, Gps.DemoSpeed.Knots + stepKnots));
		ShowState();
	}

	/// <summary>Stops turning, climbing and descending.</summary>
	void Level()
	{
		Gps.DemoTurnRateTarget = 0;
		Gps.DemoClimbAngleTarget = null;
		Gps.SimControlsAltitudeFPM = 0;
		ShowState();
	}

	void ShowState()
	{
		stateLabel.Text = Gps.DemoSpeed.Knots + " kt  " + (int)Math.Round(Gps.DemoTurnRateTarget) + "\u00B0  " + (int)Gps.SimControlsAltitudeFPM + " fpm";
		Refresh();
	}
}
