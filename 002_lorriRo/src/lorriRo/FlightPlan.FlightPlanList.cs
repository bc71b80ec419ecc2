/*
 * Persists flight plans as one serialized list file, converts older storage into it, and tracks
 * the filed plan that records the current flight. Load returns cachedList when it is set;
 * otherwise it prepares the directory once, converts a tilde-separated legacy file, deserializes
 * the list and marks every entry as saved. SavePlan reruns itself on the background thread,
 * rereads the list, moves the plan to the front and writes the whole list back. FiledPlan keeps
 * the active filed plan in a static cache that ActivePlan fills lazily, and landing arms a delayed
 * prompt that polls until the aircraft stops before asking to close the plan.
 */
using lorriRo.Data;
using System;
using System.IO;
using System.Xml.Serialization;
using static lorriRo.Utilities;

namespace lorriRo
{
	public partial class FlightPlan
	{
		public partial class FlightPlanList
		{
			/// <summary>
			/// Built by plain concatenation, so the path is only correct when StatusText2 ends in a
			/// directory separator.
			/// </summary>
			public static string OldSavePath = MapOverlayManager.StatusText2 + "flightplan.glz";

			// Flight plans stored on the hard drive as a list
			public static FlightPlanList Load(bool initialize)
			{
				// A cached list comes back as is, so the initialize flag has no effect on this
				// path.
				if (cachedList != null)
					return cachedList;

				// The flag is set before the work, so directory creation and legacy conversion run
				// at most once, even if they throw.
				if (!directoryEnsured)
				{
					directoryEnsured = true;
					Paths.EnsureDirectoryExists(MapOverlayManager.StatusText2);
					// Conversion runs before the read below, so a list built from the legacy file
					// is returned by this same call.
					MigrateLegacyFile();
				}

				FlightPlanList result = null;
				FileStream stream = null;
				try
				{
					if (Paths.FileExists(OldSavePath))
					{
						// FileShare.None makes the open fail if another handle has the file; the
						// exception is logged and an empty list is returned.
						stream = new FileStream(OldSavePath, FileMode.Open, FileAccess.Read, FileShare.None);
						result = (FlightPlanList)Serializer.Deserialize(stream);
					}
				}
				catch (Exception ex)
				{
					Log.Error("Error opening {0}: {1}", OldSavePath, ex);
				}
				finally
				{
					if (stream != null)
					{
						stream.Close();
						stream.Dispose();
					}
				}

				// A missing file, an unreadable file and a failed deserialize all end here with an
				// empty list.
				if (result == null)
				{
					// no plans on the hard drive
					result = new FlightPlanList();
				}

				// mark them all to having been previously saved to the list
				foreach (FlightPlan fp in result.FlightPlans)
				{
					fp.IsSavedToList = true;
					fp.IsInitialized = false; // re-initialze the plan in case the startup data has changed... just to be safe
					if (initialize)
						fp.ApplyDataString(false, false);
					// Recording the loaded name lets SavePlan detect a later rename by comparing
					// LastSavedName with Name.
					fp.LastSavedName = fp.Name;
				}

				return result;
			}

			public static void SavePlan(FlightPlan fp)
			{
				// Off the background thread the save is deferred to the next tick, so the file is
				// not yet updated when this call returns.
				if (!AppState.IsBackgroundThread)
				{
					Platform.Instance.ExecuteOnNextTick(() => SavePlan(fp));
					return;
				}

				try
				{
					// Captured before LastSavedName is overwritten below, so the old name is still
					// available to remove the stale entry.
					var name = fp.LastSavedName;
					// A rename clears the cache, so the list is re-read; the entry is still stored
					// under the old name, and is removed by it below.
					if (name != null && fp.LastSavedName != fp.Name)
						cachedList = null; // clear the cache if the plan was renamed

					var savedPlans = Load(false);
					savedPlans.Remove(fp);
					// Rename example: a plan saved as "A" and renamed "B" is looked up by
					// reference, then by "B", neither of which matches the reloaded entry, so
					// entries named "A" are removed here before the plan is inserted.
					if (!string.IsNullOrEmpty(name) && name != fp.Name)
						savedPlans.FlightPlans.RemoveAll(p => p.Name == name);
					savedPlans.FlightPlans.Insert(0, fp); // new plans go at the top of the list
					fp.IsSavedToList = true;
					// Save logs its own errors and does not throw, so LastSavedName and SaveActive
					// still run after a failed write.
					savedPlans.Save();
					fp.LastSavedName = fp.Name;

					fp.SaveActive();
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("COULD NOT SAVE PLAN: {0}", ex);
				}
			}

			public void Save()
			{
				FileStream stream = null;
				try
				{
					// FileMode.Create replaces the contents of any existing list file.
					stream = new FileStream(OldSavePath, FileMode.Create);
					Serializer.Serialize(stream, this);
				}
				catch (Exception ex)
				{
					Log.Error("Error saving {0}: {1}", OldSavePath, ex);
				}
				if (stream != null)
				{
					stream.Close();
					stream.Dispose();
				}
			}

			#region Migration
			/// <summary>
			/// Runs only when the list file is absent, so an existing list is never overwritten by
			/// the legacy file.
			/// </summary>
			private static void MigrateLegacyFile()
			{
				if (Paths.FileExists(OldSavePath))
					return;

				var oldPath = MapOverlayManager.StatusText2 + @"flightplan.xml";
				if (Paths.FileExists(oldPath))
				{
					var oldPlans = new FlightPlanList();
					oldPlans.LoadFromOldFile(oldPath);
					oldPlans.Save();
				}
			}

			/// <summary>
			/// Splits the list file into one file per plan; plans with an empty route are not
			/// written, and the list file is deleted afterwards.
			/// </summary>
			public static void MigrateFromOldFormat()
			{
				if (!Paths.FileExists(OldSavePath))
					return;

				Log.Warn("Upgrading to new format for filed plan records: {0}", OldSavePath);

				// Load all the old records and resave them, each to its own file only (Save would
				// also write each over the active plan, which is read right after this)
				foreach (var record in Load(true).FlightPlans)
				{
					if (record.Route.Count > 0)
						record.WriteToFile(GetSavePath(record.Name));
				}

				// Deletion comes after every record is written, and on the next start the missing
				// file makes this method return at once.
				Paths.TryDeleteFile(OldSavePath);
			}
			#endregion Migration

			public bool Remove(FlightPlan fp)
			{
				var i = IndexOf(fp);
				if (i >= 0)
				{
					FlightPlans.RemoveAt(i);
					return true;
				}

				return false;
			}

			/// <summary>
			/// Tries List.IndexOf first, which uses Equals, then falls back to the last entry with
			/// the same Name.
			/// </summary>
			public int IndexOf(FlightPlan fp)
			{
				if (fp == null)
					return -1;


				var result = FlightPlans.IndexOf(fp);
				if (result < 0)
				{
					var name = fp.Name;
					var i = FlightPlans.Count - 1;
					// Scanning from the end returns the last match: for names [X, Y, X] and an
					// unlisted plan named X, the result is 2.
					while (i >= 0 && FlightPlans[i].Name != name)
						i--;

					if (i >= 0)
						result = i;
				}
				return result;
			}

			public void LoadFromOldFile(string oldFilepath)
			{
				try
				{
					if (File.Exists(oldFilepath))
					{
						var inputStream = File.OpenText(oldFilepath);

						// parse out the string
						var parts = inputStream.ReadToEnd().Split('~');
						for (var i = 0; i < parts.Length; ++i)
						{
							var s = parts[i];
							var fp = new FlightPlan();
							fp.ProcessInstructionString(null, s, null, false);
							if (fp.Route.Count > 0)
								FlightPlans.Add(fp);
						}
						inputStream.Close();
					}
				}
				catch (Exception ex)
				{
					// Errors here are shown to the user in a modal box rather than logged.
					iMessageBox.ShowModal(AppState.MainForm,
							   "Error Loading Flight Plan: " + ex.Message,
							   "Error", iMessageBox.Buttons.OK);
				}
			}

		}

		[XmlRoot]
		public partial class FiledPlan
		{
#region Filed Plan

			/// <summary>
			/// Set when leaving Landing and cleared on reaching OnGround, so each landing allows
			/// one close-plan check.
			/// </summary>
			private static bool closeReminderArmed;
			/// <summary>
			/// Countdown of stopped polls left before PromptToClosePlan asks the user.
			/// </summary>
			private static int InitialStage;
			/// <summary>
			/// Holds the origin airport code of the last pair warning, so the same origin is not
			/// warned about twice in a row.
			/// </summary>
			private static string LastFilepath;
			private static FiledPlan activePlanCache;
			private static XmlSerializer serializer;
			public string Filepath;
			public bool OnlyHasDeparture;
			private FiledPlanState currentState;
			private string baseFilename;
			public string FlightID;
			public string VersionStamp;
			public DateTime? FileTime;
			public DateTime? ActivationTime;
			public DateTime? CompletionTime;
			public string AircraftID;
			public string AircraftColor;
			public string AircraftType;
			public string SpecialEquip;
			public string SpecialEquip_PBN;
			public string SurveilEquip;
			public int AirspeedKnots;
			public string DeparturePoint;
			public long DepartureTimeUTCTicks;
			public int CruiseAltitudeFeet;
			public string Route;
			public string Destination;
			public long FlightDurationMsec;
			public string Remarks;
			public long FuelOnBoardMsec;
			public string AlternateAirport1;
			public string AlternateAirport2;
			public string PilotAccountName;
			public string PilotName;
			public string PilotAddress;
			public string PilotPhoneNumber;
			public string PilotHomeBase;
			public string WakeTurbulence;
			public string ClosingLocation;
			public string LastErrorMessage;
			public string LastDataString;
			public long LastFiledDepartureTimeUTCTicks;
			public string FlightPlanName;
			public string FlightPlanDataString;
			public string FlightPlanPlatesData;
			public bool HasAlertedUserToClosePlan;
			private FlightPlan.Briefing briefing;
			private bool amendmentLocked;
			private int revisionCount;
			private static int instanceCounter;
			private string previousDestination;
			public FlightPlan AssociatedPlan;
			public static string ActiveFilepath;
			private static string cachedBaseFilepath;
			public static readonly string[] SpecialEquipOptions_PBN;
			public static readonly string[] SpecialEquipOptions;
			public static readonly string[] SurveilEquipOptions;
			public static readonly string[] SurveilAdsbOptions;
			public static readonly string[] FlightTypeOptions;
			public static readonly string[] SpecialHandlingOptions;
			public static readonly string[] WakeTurbulenceOptions;

			internal static void OnFlightPhaseChanged(FlightPhase prev, FlightPhase current)
			{
				try
				{
					if (prev == FlightPhase.Landing)
						closeReminderArmed = true;

					// Returns before touching ActivePlan, whose getter would load or create and
					// save a plan, and the reminder stays armed.
					if (!HasActivePlanBeenLoaded && prev == FlightPhase.OnGround && current <= FlightPhase.PreTakeoff)
						return;
					var p = ActivePlan;
					if (p == null)
						return;

					if (!p.IsVFR && p.WasFiled && !p.IsCompleted && !p.HasAlertedUserToClosePlan
						&& closeReminderArmed && current == FlightPhase.OnGround)
					{
						var arrival = p.GetArrivateTimeUTC();
						// Window of 240 minutes either side of arrival: an arrival at 14:00 allows
						// the prompt only strictly between 10:00 and 18:00.
						var min = arrival - TimeSpan.FromMinutes(240);
						var max = arrival + TimeSpan.FromMinutes(240);
						var now = Time.UtcNow;
						if (now > min && now < max)
						{
							// The flag is saved before scheduling, so later phase changes do not
							// schedule a second prompt.
							p.HasAlertedUserToClosePlan = true;
							p.SaveRecord();
							InitialStage = 5;
							// Give the sim clock time to sort itself out before asking.
							Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(40), PromptToClosePlan);
						}
					}

					if (current == FlightPhase.OnGround)
						closeReminderArmed = false;
				}
				catch (Exception ex)
				{
					Log.Error("Error handling flight phase change {0} -> {1}: {2}", prev, current, ex);
				}
			}

			/// <summary>
			/// Polls every 4 seconds: movement above 2 knots resets the count to 5; once stopped,
			/// the count falls 5 to -1 over six calls, about 20 seconds, before the question is
			/// asked.
			/// </summary>
			private static void PromptToClosePlan()
			{
				// Only ask once the flight is over
				if (FlightPhaseManager.Instance.IsInFlight)
					return;

				// Wait until the aircraft has come to a stop
				if (AppState.AircraftStatus.Speed.Knots > 2)
				{
					// reschedule function
					InitialStage = 5;
					Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(4), PromptToClosePlan);
					return;
				}

				InitialStage--;
				if (InitialStage >= 0)
				{
					Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(4), PromptToClosePlan);
					return;
				}

				var plan = ActivePlan;
				if (plan == null)
					return;

				var hasBeenActive = plan.IsActive;
				plan.HasAlertedUserToClosePlan = true;
				iMessageBox.HighlightButtonIndex = 2;

				// ask the user if they want to cap it
				iDialogResult result = iDialogResult.None;
				if (hasBeenActive)
				{
					result = iMessageBox.ShowModal(null,
											   "Your flight seems to have ended.\n" +
											   "Do you wish to cap your flight plan? If not you will be reminded later.",
											   "Flight plan cap",
											   iMessageBox.Buttons.OKCancel,
											   "Yes. cap it",
											   "No, remind me later");
				}
				else
				{
					result = iMessageBox.ShowModal(null,
											   "It looks like you didn't cap your flight.\n" +
											   "Do you wish to cap your flight plan? If not you will be reminded later.",
											   "Flight plan cap",
											   iMessageBox.Buttons.OKCancel,
											   "Yes. cap it",
											   "No, remind me later");
				}
				// signal to hold off and ask the user again in the next 2 mins
				if (result == iDialogResult.Cancel)
				{
					// InitialStage is already -1 here, so the retry asks again on its first
					// stopped poll instead of counting down.
					Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(120), PromptToClosePlan);
					return;
				}

				// When an editor is already open, nothing is shown and no retry is scheduled.
				if (PlanEditorPage.Active == null)
				{
					var filedPlan = GetOrCreate(AppState.ActiveFlightPlan);
					// synch online time to get accurate sim time
					Time.TrySynchOnlineUtcTime(2);
					var editor = new PlanEditorPage(null, filedPlan);
					editor.ShowDialog();
				}
			}

			/// <summary>
			/// Drops the cached plan when it is completed, expired, or fails Matches while fp
			/// points to a different record file; a fresh plan is loaded and stored through
			/// ActivePlan, and an uninitialized plan is initialized from fp.
			/// </summary>
			public static FiledPlan GetOrCreate(FlightPlan fp)
			{
				var plan = ActivePlan;
				if (plan != null)
				{
					if (!plan.Matches(fp) && fp.FiledRecordPath != null && fp.FiledRecordPath != plan.Filepath)
						plan = null;
					else if (plan.IsCompleted || plan.IsExpired)
						plan = null;
				}

				if (plan == null)
				{
					plan = LoadOrCreateFromPlan(fp);
					ActivePlan = plan;
					return plan;
				}

				if (plan.State == FiledPlanState.NONE)
				{
					plan.Initialize(AircraftProfile.Current, fp);
					return plan;
				}

				var point = fp.GetTakeOffPoint(1);
				// The airport-pair warning needs both airports to resolve and differ, and is
				// queued for the next tick.
				if (point == null || !point.IsAirportLanding)
					return plan;

				var pair = new AirportPair();
				pair.Destination = point.GetAssociatedAirport(false);
				pair.Origin = NavDB.Find.AirportByCode(plan.DeparturePoint);
				if (!pair.Destination.IsValid || !pair.Origin.IsValid)
					return plan;

				if (pair.Destination.AirportCode.StringValue == pair.Origin.AirportCode.StringValue)
					return plan;

				if (pair.Origin.AirportCode.StringValue == LastFilepath)
					return plan;

				LastFilepath = pair.Origin.AirportCode.StringValue;
				Platform.Instance.ExecuteOnNextTick(pair.ShowAirportPairWarning);
				return plan;
			}

			/// <summary>
			/// Falls back to a new plan when fp has no record path or the record cannot be loaded;
			/// either way it is initialized from fp.
			/// </summary>
			private static FiledPlan LoadOrCreateFromPlan(FlightPlan fp)
			{
				FiledPlan result = null;
				if (fp.FiledRecordPath != null)
					result = LoadRecord(fp.FiledRecordPath);
				if (result == null)
					result = new FiledPlan();
				result.Initialize(AircraftProfile.Current, fp);
				return result;
			}

			public static bool HasActivePlanBeenLoaded
			{
				get { return activePlanCache != null; }
			}

			/// <summary>
			/// The getter loads the most recent record, or creates one from the active flight plan
			/// and saves it; the setter saves only editable plans.
			/// </summary>
			public static FiledPlan ActivePlan
			{
				get
				{
					if (activePlanCache == null)
					{
						activePlanCache = LoadMostRecent();
						if (activePlanCache == null)
						{
							activePlanCache = LoadOrCreateFromPlan(AppState.ActiveFlightPlan);
							activePlanCache.SaveActive();
						}
						else
						{
							activePlanCache.AssociatedPlan = AppState.ActiveFlightPlan;
						}
					}
					return activePlanCache;
				}
				set
				{
					activePlanCache = value;
					if (activePlanCache != null && activePlanCache.IsEditable)
						activePlanCache.SaveActive();
				}
			}

			/// <summary>
			/// Created once and reused, since building an XmlSerializer for a type is costly.
			/// </summary>
			public static XmlSerializer Serializer
			{
				get
				{
					if (serializer == null)
						serializer = new XmlSerializer(typeof(FiledPlan));
					return serializer;
				}
			}

			public FiledPlanState State
			{
				get { return currentState; }
				set { currentState = value; }
			}
#endregion Filed Plan
		}
	}
}
