/*
 * Runs an unattended soak test: it loads an XML-serialized config (or built-in defaults), starts
 * GPS demo mode at a start coordinate, and then drives everything from a one-second timer. Each
 * tick adds one to a cycle counter, and each action (course, zoom, EFIS, map mode, airport and
 * text searches) fires when the counter is a multiple of its configured interval, so intervals
 * count ticks. Once the counter passes NumMinutes × 60 the timer stops, demo mode ends, the map is
 * reset and saved, and summary dialogs appear. ExecuteBurnInTestInternal must set config and
 * runTime before the timer is enabled, because the handler reads both.
 */
using System;
using System.Collections.Generic;
using OpenTK;
using lorriRo.Forms;
using static lorriRo.Platform;
using System.IO;
using System.Xml.Serialization;
using static lorriRo.NavDB;

namespace lorriRo.Application
{
	public class BurninTester
	{
		/// <summary>
		/// Serialized through its public properties. Field initializers supply any value the XML
		/// omits, but a plain new instance has an empty ModeIndexes, and only BurninConfigDefault
		/// fills it.
		/// </summary>
		public class BurninConfig
		{
			private int numMinutes = 240;
			private int demoLoopSleepMills = 1000;
			private Speed demoSpeed = Speed.FromKnots(5000);
			private int changeCourseSeconds = 3;
			private int changeZoomSeconds = 30;
			private int changeModeSeconds = 60;
			List<int> modeIndexes = new List<int>();
			private int airportGeosearchSeconds = 600;
			private int airportTextSearchSeconds = 850;
			private int efisToggleSeconds = 80;
			private double startLat = 35.11;
			private double startLon = -96.48;
			private bool popErrors = false;

			public double StartLat
			{
				get { return startLat; }
				set { startLat = value; }
			}

			public double StartLon
			{
				get { return startLon; }
				set { startLon = value; }
			}

			public bool PopErrors
			{
				get { return popErrors; }
				set { popErrors = value; }
			}

			public int NumMinutes
			{
				get { return numMinutes; }
				set { numMinutes = value; }
			}

			public int DemoLoopSleepMills
			{
				get { return demoLoopSleepMills; }
				set { demoLoopSleepMills = value; }
			}

			public Speed DemoSpeed
			{
				get { return demoSpeed; }
				set { demoSpeed = value; }
			}

			public int EfisToggleSeconds
			{
				get { return efisToggleSeconds; }
				set { efisToggleSeconds = value; }
			}

			public int ChangeCourseSeconds
			{
				get { return changeCourseSeconds; }
				set { changeCourseSeconds = value; }
			}

			public int ChangeZoomSeconds
			{
				get { return changeZoomSeconds; }
				set { changeZoomSeconds = value; }
			}

			public int ChangeModeSeconds
			{
				get { return changeModeSeconds; }
				set { changeModeSeconds = value; }
			}

			public List<int> ModeIndexes
			{
				get { return modeIndexes; }
				set { modeIndexes = value; }
			}

			public int AirportGeosearchSeconds
			{
				get { return airportGeosearchSeconds; }
				set { airportGeosearchSeconds = value; }
			}

			public int AirportTextSearchSeconds
			{
				get { return airportTextSearchSeconds; }
				set { airportTextSearchSeconds = value; }
			}

			/// <summary>
			/// A missing file or any deserialization exception yields the defaults, and the failure
			/// is logged, so the caller never sees an exception.
			/// </summary>
			public static BurninConfig Load(string filename)
			{
				if (!File.Exists(filename))
					return BurninConfigDefault();

				try
				{
					XmlSerializer ser = new XmlSerializer(typeof(BurninConfig));
					FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
					BurninConfig config = (BurninConfig)ser.Deserialize(stream);
					stream.Close();
					return config;
				}
				catch (Exception e)
				{
					Log.Exceptions.Log("Failed to load the burnin configuration", e);
					return BurninConfigDefault();
				}
			}

			public static BurninConfig BurninConfigDefault()
			{
				BurninConfig config = new BurninConfig();
				config.ModeIndexes = new List<int>(new int[] { 0, 1, 2, 3 });
				return config;
			}

			/// <summary>
			/// Writes to the same DataDir path that ExecuteBurnInTestInternal loads from,
			/// overwriting it through FileMode.Create. Failures show a modal box instead of
			/// propagating.
			/// </summary>
			public void Save()
			{
				string filename = Constants.DataDir + "BurnIn.xml";

				try
				{
					XmlSerializer ser = new XmlSerializer(typeof(BurninConfig));
					FileStream stream = new FileStream(filename, FileMode.Create);
					ser.Serialize(stream, this);
					stream.Close();
				}
				catch (Exception)
				{
					iMessageBox.ShowModal(AppState.MainForm, "Failed to save the burnin config", "Error", iMessageBox.Buttons.OK);
				}
			}
		}

		/// <summary>
		/// cycles counts elapsed timer ticks, and runTime is the tick count at which the test ends.
		/// </summary>
		private int cycles = 0;
		private int runTime = 0;
		private BurninConfig config = null;
		private int modeIndex = 0;
		private ITimer timer = null;
		private static BurninTester instance = null;
		public static bool ExecutingBurninTest = false;
		/// <summary>
		/// Guard against re-entering the tick handler.
		/// </summary>
		private bool bInSendKeyTimer = false;

		/// <summary>
		/// The test starts only if the user answers Yes.
		/// </summary>
		public static void ConfigureForBurnin()
		{
			if (iMessageBox.ShowModal(null, "Are you sure?  The burnin test will erase your flight plan", "Confirm", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
				BurninTester.ExecuteBurninTest();
		}

		public static void ExecuteBurninTest()
		{
			// Each call replaces the static instance with a fresh tester that has zero cycles.
			instance = new BurninTester();
			instance.ExecuteBurnInTestInternal();
		}

		public void ExecuteBurnInTestInternal()
		{
			AppServices.AppSettings.GetPositionForm(AppState.MainForm).Show();

			//Load the config...defaults if one doesn't exist
			config = BurninConfig.Load(Constants.DataDir + "BurnIn.xml");

			//get our timeout.
			runTime = config.NumMinutes * 60;

			// For example, the default 240 minutes gives runTime = 14400 ticks at one tick per
			// second.
			Log.Exceptions.ShowMessage = config.PopErrors;

			//Set our doloop sleep time
			AppState.Gps.DemoLoopSleepTime = config.DemoLoopSleepMills;

			//setup the demo mode speed
			AppState.Gps.DemoSpeed = config.DemoSpeed;

			//set a demo mode heading
			AppState.Gps.DemoCourse = Angle.FromDegrees(90);

			//turn on demo mode
			AppState.Gps.BeginDemoMode(Coordinate.FromDegrees(config.StartLat, config.StartLon));

			//start a timer to always change heading.
			timer = new Timer("burninCourseChanger", 1000, new EventHandler(testTimer_Elapsed));
			// Enabled last so the first tick finds config and runTime already set.
			timer.Enabled = true;

			ExecutingBurninTest = true;
		}

		private void testTimer_Elapsed(Object sender, EventArgs args)
		{
			// Drops a tick while the previous one is still running, such as one blocked in the
			// final modal dialogs.
			if (bInSendKeyTimer)
				return;

			try
			{
				bInSendKeyTimer = true;

				++cycles;

				//did we change direction.
				if (cycles % config.ChangeCourseSeconds == 0)
				{
					// One degree every ChangeCourseSeconds ticks. With the default of 3, that
					// turns 20 degrees per minute. Normalize follows the subtraction so the course
					// stays in its normal range when it goes below 0.
					Angle course = AppState.Gps.DemoCourse - Angle.FromDegrees(1);
					course.Normalize();
					AppState.Gps.DemoCourse = course;
				}

				//change zoom lvl
				if (cycles % config.ChangeZoomSeconds == 0)
				{
					// Zoom steps in until level 23, then wraps to 1, so it keeps cycling.
					if (AppState.StateStore.ZoomLevel == 23)
						AppState.StateStore.ZoomLevel = 1;
					else
						AppState.MapEventRouter.ZoomInOrCenter(null);

					AppState.Map.TrackingAirplane = true;
				}

				//toggle EFIS should be reasonably staggared with other things too
				if (cycles % config.EfisToggleSeconds == 0)
				{
					if (!EFIS.Instance.IsActive)
						EFIS.Instance.Activate(true);
					else
						EFIS.Instance.Deactivate();
				}

				//change maps
				if (cycles % config.ChangeModeSeconds == 0)
				{
					// Advances before use and wraps past the last entry. With four entries the
					// index runs 1, 2, 3, 0, so the first change selects the second entry.
					++modeIndex;
					if (modeIndex > config.ModeIndexes.Count - 1)
						modeIndex = 0;

					MapModeController.SetMode((AviationMap.ModeType)config.ModeIndexes[modeIndex]);
				}

				//do an airport search
				if (cycles % config.AirportGeosearchSeconds == 0)
					Find.AirportsByLocation(AppState.StateStore.CurrentLocation, Distance.FromNauticalMiles(50), 26, false, false);

				//do a random text seach
				if (cycles % config.AirportTextSearchSeconds == 0)
				{
					String txt = "";
					// A new Random is built for each search.
					Random rand = new Random();
					for(int j=1; j<4; j++)
					{
						// Three characters (j = 1..3), each from 26 × NextDouble() + 65, rounded
						// by Convert.ToInt32.
						char ch = Convert.ToChar(Convert.ToInt32(26 * rand.NextDouble() + 65));
						txt += ch.ToString();
					}
					Find.AirportsByText(txt, true);
					Find.NavaidsByText(txt, true);
				}


				//did we expire
				if (cycles > runTime)
				{
					// Stops ticking and clears the flag before the blocking dialogs below.
					timer.Enabled = false;
					ExecutingBurninTest = false;
					AppState.Gps.EndDemoMode();

					iMessageBox.ShowModal(AppState.MainForm, "Burnin test summary: " + GetDeviceSummaryText() + ".", Constants.DialogCaption, iMessageBox.Buttons.OK, iMessageBox.Location.Center);

					//Go back to beginning
					MapModeController.SetMode(AviationMap.ModeType.VFR);
					// Restores zoom 16 and the start coordinate, then SaveIfNeeded(true) persists
					// that state.
					AppState.StateStore.ZoomLevel = 16;
					AppState.StateStore.CurrentLocation = Coordinate.FromDegrees(config.StartLat, config.StartLon);

					AppState.StateStore.SaveIfNeeded(true);

					iMessageBox.ShowModal(AppState.MainForm, "Automated testing completed.  Check lorriRo log for errors", Constants.DialogCaption, iMessageBox.Buttons.OK, iMessageBox.Location.Center);
				}

			}
			finally
			{
				// Runs even when an action throws, so one failure doesn't block every later tick.
				bInSendKeyTimer = false;
			}
		}

		public static string GetDeviceSummaryText()
		{
			return "Please describe any anomalies you see with a specific local/city search";
		}

		/// <summary>
		/// Blocks the calling thread in one-second sleeps. Zero or a negative value returns at
		/// once.
		/// </summary>
		public void wait(int seconds)
		{
			for (int i = 1; i <= seconds; ++i)
				System.Threading.Thread.Sleep(1000);
		}
	}
}
