/*
 * Draws a speed tape from indicated airspeed when it is supported and reported, and from ground
 * speed otherwise, converting knots to the unit chosen in settings. The chosen source sets the
 * image prefix and the upper label, the unit sets the lower label, and LabelText alternates
 * between the two.
 */
using System;
using System.Drawing;

namespace lorriRo.MapControls
{
	public class SpeedTape : BaseTapeInstr
	{
		const int cnBarHeight = 50;
		/// <summary>
		/// Nine bar sizes, all 50 wide, with heights from 84 to 344.
		/// </summary>
		static Size[] msBarSizes = { new Size(cnBarHeight, cnBarHeight + 34), new Size(cnBarHeight, cnBarHeight + 54), new Size(cnBarHeight, cnBarHeight + 84), new Size(cnBarHeight, cnBarHeight + 94), new Size(cnBarHeight, cnBarHeight + 134), 
																 new Size(cnBarHeight, cnBarHeight + 174), new Size(cnBarHeight, cnBarHeight + 214), new Size(cnBarHeight, cnBarHeight + 254), new Size(cnBarHeight, cnBarHeight + 294), };


		string _LowerText = "";
		string _UpperText = "";

		protected override string ImageNamePrefix => Globals.Settings.SupportAirspeed && Globals.Flight.IndicatedAirspeed != null ? "police_speed_line" : "police_plane_line";


		public override Size[] BarSizes => msBarSizes;

		public override void InitializeControl()
		{
			_usesBug = false;
			_isRightSide = false;

			base.InitializeControl();
		}

		protected override bool OnRender()
		{
			Speed? speed;
			int nUnrounded;
			int nRounded;

			_minDigits = MapOverlayManager.IsDemoMode ? 3 : 2;

			if (Globals.Settings.SupportAirspeed && Globals.Flight.IndicatedAirspeed != null)
			{
				speed = Globals.Flight.IndicatedAirspeed;
				_UpperText = "Indicated Airspeed";
			}
			else
			{
				speed = Globals.Flight.Speed;
				_UpperText = "Ground Speed";
			}

			// A missing speed renders as 0, with false passed as the second _Render argument.
			nUnrounded = (speed != null ? speed.Value.Knots : 0);

			switch (Globals.Settings.DistanceDisplayMode)
			{
				case Distance.DisplayModeEnum.NauticalMiles:
						_LowerText = "Knots";
						return (_Render(nUnrounded, speed != null));
				case Distance.DisplayModeEnum.Miles:
						_LowerText = "MPH";
						// The rounding happens after conversion: 100 knots gives 115.08 mph, shown
						// as 115, or 185.2 kph, shown as 185.
						nRounded = (int)Math.Round(nUnrounded * 1.15077945); // knots to mph
						return (_Render(nRounded, speed != null));
				default:
						_LowerText = "KPH";
						nRounded = (int)Math.Round(nUnrounded * 1.852); // knots to kph
						return (_Render(nRounded, speed != null));
			}
		}

		public override string InstrumentName => "Indicated Airspeed";

		/// <summary>
		/// Integer seconds / 3 % 2 flips every three seconds: seconds 0 to 2 show the unit and 3 to
		/// 5 show the speed source.
		/// </summary>
		public override string LabelText => Time.Now.Second / 3 % 2 == 0 ? _LowerText : _UpperText;
	}
}
