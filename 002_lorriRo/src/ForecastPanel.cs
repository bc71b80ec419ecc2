/*
 * Shows a small window whose slider picks a forecast hour and writes it to the shared
 * Weather.ForecastTimeUTC. Create first leaves non-georeferenced plate view and clamps the map
 * zoom into 17..23, then shows a new panel. OnOpen closes any other open panel and makes this one
 * the static Instance. OnClose resets the forecast time, keeps the window position for the next
 * panel and marks the map changed. Dragging the slider previews the chosen local time in the
 * title, and releasing it restores the plain title.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo;
using lorriRo.MapLayers;

internal partial class ForecastPanel : FormBase
{
	private static ForecastPanel _instance;

	private ItemScrollBar<int> _slider;

	/// <summary>
	/// Static, so the position saved in OnClose outlives this instance and places the next panel.
	/// </summary>
	private static Point? _lastLocation;

	private readonly string _title = StringTable.Lookup(235266);

	private static ThemeBrush _sliderBrush = ThemeBrush.GetOrCreateFromIColor(new iColor(iColors.Gray_Light, iColors.Gray_Dark));

	public static ForecastPanel Instance
	{
		get
		{
			return ForecastPanel._instance;
		}
		private set
		{
			ForecastPanel._instance = value;
		}
	}

	public static ForecastPanel Create()
	{
		if (lorriRo.AviationMap.Instance.MapModeType == lorriRo.AviationMap.ModeType.NonGeorefPlates)
		{
			AppState.MapEventRouter.LeaveChartView(lorriRo.Charts.Controller.ActiveLayer, false);
		}
		if (lorriRo.AviationMap.Instance.ZoomLevel < 17)
		{
			lorriRo.AviationMap.Instance.ZoomLevel = 17;
		}
		else if (lorriRo.AviationMap.Instance.ZoomLevel > 23)
		{
			lorriRo.AviationMap.Instance.ZoomLevel = 23;
		}
		ForecastPanel forecastPanel = new ForecastPanel();
		forecastPanel.Show();
		return forecastPanel;
	}

	private ForecastPanel()
	{
		this.CreateControls();
	}

	private void CreateControls()
	{
		int width = 270;
		// Read before HeaderHeight is reduced by 12 below, so the window is 36 pixels taller than
		// the unreduced header.
		int height = this.HeaderHeight + 48 - 12;
		int margin = 3;
		// The default is the bottom-right screen corner, and a position saved from an earlier
		// panel replaces it.
		int top = Constants.Height - height;
		int left = Constants.Width - width;
		if (ForecastPanel._lastLocation.HasValue)
		{
			left = ForecastPanel._lastLocation.Value.X;
			top = ForecastPanel._lastLocation.Value.Y;
		}
		this.HeaderHeight -= 12;
		this.InitializeWindow(left, top, width, height, this._title);
		this.TitleLabel.ClipText = true;
		this.TitleLabel.AutoFit = true;
		this.TitleLabel.Font = FontScaling.Font14Bold;
		int labelWidth = 58;
		int rowHeight = 46;
		// With a width of 270 this is 270 - 6 - 59 = 205, so the slider spans x 61 to 266, right
		// after the label.
		int sliderWidth = width - margin * 2 - (labelWidth + 1);
		int rowTop = this.TitleLabel.Bottom;
		int sliderLeft = margin + labelWidth;
		LabelLayer label = this.AddControl(new LabelLayer(StringTable.Lookup(235288), new Rectangle(margin, rowTop, labelWidth, rowHeight), 0, FontScaling.Font13Bold, null, null));
		label.BackgroundBrush = null;
		label.CenterText = true;
		int[] hourOffsets = this.BuildHourOffsets();
		this._slider = this.AddControl(new ItemScrollBar<int>(new Rectangle(sliderLeft, rowTop, sliderWidth, rowHeight), ForecastPanel._sliderBrush, ColorPalette.Blue, 0, new Func<int, string>(this.FormatHourOffset), hourOffsets));
		this._slider.ValueChanged += new Action<int>(this.OnSliderValueChanged);
		this._slider.Scrolling += new Action<ControlBase, Point>(this.OnSliderScrolling);
		this._slider.ScrollEnded += new Action<ControlBase, Point>(this.OnSliderReleased);
		this._slider.Theme = FontScaling.Font13Bold;
		this.AddLayers(new ControlBase[]
		{
			label
		});
		ContentCanvas.KeepSize = true;
		this.FinishLayout();
	}

	protected override bool OnOpen()
	{
		// Only one panel stays open: a different existing instance is closed before this one takes
		// its place.
		if (ForecastPanel._instance != null && ForecastPanel._instance != this)
		{
			ForecastPanel._instance.Close();
		}
		ForecastPanel._instance = this;
		bool opened = base.OnOpen();
		// The slider already exists from the constructor, so its selected item gives a valid time
		// here.
		lorriRo.Weather.ForecastTimeUTC = this.SelectedForecastTime();
		return opened;
	}

	protected override void OnClose()
	{
		if (ForecastPanel._instance == this)
		{
			ForecastPanel._instance = null;
		}
		ForecastPanel._lastLocation = new Point?(this.Location);
		// Clears the forecast time to a zero-tick DateTime and zeroes the weather layer's next
		// query time.
		lorriRo.Weather.ForecastTimeUTC = new DateTime(0L);
		WeatherLayer.Instance.TimeForNextQuery = Time.Zero;
		lorriRo.AviationMap.Instance.SetMapChanged(StringTable.Lookup(235293));
		base.OnClose();
	}

	protected override void OnLayoutChanged()
	{
		base.OnLayoutChanged();
		WeatherLayer.InvalidateTafs();
	}

	private void OnSliderScrolling(ControlBase sender, Point location)
	{
		// While dragging, only the title is redrawn; the forecast time itself changes in
		// OnSliderValueChanged.
		this.TitleText = this.FormatForecastTime();
		ContentCanvas.DrawItems(new ControlBase[]
		{
			this.TitleLabel
		});
	}

	private void OnSliderReleased(ControlBase sender, Point location)
	{
		this.ResetTitle();
		ContentCanvas.RequestRender(StringTable.Lookup(235379));
	}

	private void ResetTitle()
	{
		this.TitleText = this._title;
		this.TitleLabel.TextColor = (iColor)(AppState.IsNightMode ? iColors.Gray_Lighter : iColors.White);
	}

	private void OnSliderValueChanged(int value)
	{
		lorriRo.Weather.ForecastTimeUTC = this.SelectedForecastTime();
		lorriRo.AviationMap.Instance.SetMapChanged(StringTable.Lookup(235329));
		this.TitleText = this.FormatForecastTime();
		// Uses the same colour rule as ResetTitle, so the title matches night mode.
		this.TitleLabel.TextColor = (iColor)(AppState.IsNightMode ? iColors.Gray_Lighter : iColors.White);
		ContentCanvas.DrawItems(new ControlBase[]
		{
			this.TitleLabel,
			this._slider
		});
	}

	/// <summary>
	/// Gives 21 entries: every hour from +1 to +16, then every second hour from +18 to +26.
	/// </summary>
	private int[] BuildHourOffsets()
	{
		List<int> hours = new List<int>(40);
		for (int hour = 1; hour <= 16; hour++)
		{
			hours.Add(hour);
		}
		for (int hour = 18; hour <= 26; hour += 2)
		{
			hours.Add(hour);
		}
		return hours.ToArray();
	}

	/// <summary>
	/// Slider label of one entry: the hours ahead of the current hour, e.g. "+3".
	/// </summary>
	private string FormatHourOffset(int hourOffset)
	{
		return "+" + hourOffset.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	private string FormatForecastTime()
	{
		// The built time has an unspecified kind, which ToLocalTime converts as if it were UTC.
		DateTime local = this.SelectedForecastTime().ToLocalTime();
		return local.ToString(StringTable.Lookup(235352)) + StringTable.Lookup(47022) + Time.TimeZoneName(local);
	}

	private DateTime SelectedForecastTime()
	{
		// Cuts the current UTC time down to the whole hour and adds the offset: at 14:37 UTC with
		// +3 selected the result is 17:00 UTC.
		int hourOffset = this._slider.SelectedItem;
		DateTime now = Time.UtcNow;
		return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0) + TimeSpan.FromHours((double)hourOffset);
	}
}
