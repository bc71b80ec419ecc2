using System;
using System.Drawing;
using lorriRo.Alerting;

namespace lorriRo.Application
{
	/// <summary>
	/// The state objects the settings menus build their items from (the click point, the back
	/// action and the settings), and the actions the menus queue for later.
	/// </summary>
	public partial class MainMenuController
	{
		/// <summary>
		/// The account and subscription page (StatusForm), queued under the same name as the
		/// subscription reminder's.
		/// </summary>
		static void ResetDriver()
		{
			AppServices.AppSettings.OpenSubscriptionPage();
		}

		/// <summary>
		/// The list of recorded flights (FlightHistoryForm).
		/// </summary>
		static void ShowDriverDialog()
		{
			new FlightHistoryForm(AppState.MainForm).Show();
		}

		/// <summary>
		/// Reopens the volume menu where it was last opened, once the test sounds have played.
		/// </summary>
		sealed class LastClickMenuHandler
		{
			public Coordinate Location;

			public void OpenMenuAtLastClick()
			{
				ShowVolumeMenu(Location, PopupMenu.LastClickPoint, null);
			}
		}

		sealed class CachedDelegates
		{
			public static readonly CachedDelegates Instance = new CachedDelegates();

			public void PlayNewAlertSound()
			{
				AlertSounds.Instance.PlaySound(AlertSounds.SoundID.NewAlert);
			}
		}

		/// <summary>
		/// The attitude alert menu's pitch and roll submenus. A threshold of 1000 turns the alert
		/// off (GyroController alerts only below 1000); FormatDegreesLabel shows it as "Off".
		/// </summary>
		sealed class AhrsAlertMenuState
		{
			static readonly int[] PitchOptions = { 10, 15, 20, 25, 30, 1000 };
			static readonly int[] RollOptions = { 20, 30, 40, 45, 60, 1000 };

			public Point ClickPoint;
			public Action<Point> ReturnAction;
			public Settings SettingsStore;
			public Func<int, Action<Coordinate, Point, object>> PitchActionSelector;
			public Func<int, Action<Coordinate, Point, object>> RollActionSelector;

			public Action<Coordinate, Point, object> CreatePitchAction(int degrees)
			{
				return (coord, point, tag) =>
				{
					SettingsStore.AHRSPitchAlertThreshold = degrees;
					SettingsStore.Save();
					SettingsMenu_AHRSAlerts(ClickPoint, ReturnAction);
				};
			}

			public Action<Coordinate, Point, object> CreateRollAction(int degrees)
			{
				return (coord, point, tag) =>
				{
					SettingsStore.AHRSRollAlertThreshold = degrees;
					SettingsStore.Save();
					SettingsMenu_AHRSAlerts(ClickPoint, ReturnAction);
				};
			}

			public void ShowPitchMenu(Coordinate coord, Point point, object current)
			{
				PopupMenu m = new PopupMenu("Pitch Alert Threshold", Coordinate.Null, ClickPoint, AppContext.MainForm);
				AddValueRadioItems(m, SettingsStore.AHRSPitchAlertThreshold, PitchActionSelector, PitchOptions);
				m.Show(BackToAttitudeMenu);
			}

			public void ShowRollMenu(Coordinate coord, Point point, object current)
			{
				PopupMenu m = new PopupMenu("Roll Alert Threshold", Coordinate.Null, ClickPoint, AppContext.MainForm);
				AddValueRadioItems(m, SettingsStore.AHRSRollAlertThreshold, RollActionSelector, RollOptions);
				m.Show(BackToAttitudeMenu);
			}

			void BackToAttitudeMenu(Point point)
			{
				SettingsMenu_AHRSAlerts(point, ReturnAction);
			}
		}

		/// <summary>
		/// The airspace alert menu: one item per airspace type, each opening the choice of its
		/// warning mode (AppSettings' per-type warning settings).
		/// </summary>
		sealed class AirspaceAlertClosure
		{
			public Point ClickPoint;
			public bool ShowAtClick;
			public Settings SettingsStore;
			public Func<WarningMode, string> ModeLabelSelector;
			public Func<AirspaceType, Action<Coordinate, Point, WarningMode>> ModeActionSelector;

			public string GetModeLabel(WarningMode mode)
			{
				return mode.ToString();
			}

			public string GetCurrentModeLabel(AirspaceType type)
			{
				return "(" + GetModeLabel(SettingsStore.GetWarningModeForAirspaceType(type)) + ")";
			}

			public Action<Coordinate, Point, WarningMode> CreateModeAction(AirspaceType type)
			{
				return (coord, point, mode) =>
				{
					SettingsStore.SetWarningModeForAirspaceType(type, mode);
					SettingsStore.Save();
					BuildAirspaceAlertsMenu(ClickPoint, ShowAtClick);
				};
			}

			public void ShowWarningMenu(Coordinate coord, Point point, AirspaceType type)
			{
				WarningMode current = SettingsStore.GetWarningModeForAirspaceType(type);
				PopupMenu m = new PopupMenu(type.ToString(), Coordinate.Null, ShowAtClick ? ClickPoint : point, AppContext.MainForm);
				foreach (WarningMode mode in (WarningMode[])Enum.GetValues(typeof(WarningMode)))
				{
					m.AddItem<WarningMode>(ModeLabelSelector(mode), RadioImage(mode == current), mode, ModeActionSelector(type));
					if (mode == current)
						m.HighlightLastItem();
				}
				m.Show(BackToAlertsMenu);
			}

			void BackToAlertsMenu(Point point)
			{
				BuildAirspaceAlertsMenu(ClickPoint, ShowAtClick);
			}
		}

		/// <summary>
		/// Radio marks of the airspace caution distance menu: a time is marked while time-based
		/// alerting is on, a distance while it is off.
		/// </summary>
		sealed class AirspaceDistanceMenuState
		{
			public Settings SettingsStore;

			public string GetTimeLabel(TimeSpan time)
			{
				return RadioImage(SettingsStore.UseTimeForAirspaceDistanceAlert && SettingsStore.AirspaceAlertDistanceTime == time);
			}

			public string GetDistanceLabel(int nauticalMiles)
			{
				return RadioImage(!SettingsStore.UseTimeForAirspaceDistanceAlert && SettingsStore.AirspaceAlertDistanceNauticalMiles == nauticalMiles);
			}
		}

		sealed class AltitudeBufferMenuState
		{
			public Settings SettingsStore;

			public string GetBufferLabel(int feet)
			{
				return RadioImage(SettingsStore.AirspaceAlertAltititudeBufferFeet == feet);
			}
		}
	}
}
