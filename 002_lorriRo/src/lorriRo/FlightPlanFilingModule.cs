/*
 * Drives a filed plan through a remote filing service. FileFlightPlan posts to "file/plan" and
 * stores the returned flight id and version; AmendFlightPlan and ActivateFlightPlan then post to
 * paths built from that flight id and send the stored version key, so a plan must be filed before
 * either of them works. After a successful call, each method records the response version and the
 * data string it sent, adds a filing event, saves the record and then syncs the record file.
 * NeedsToBeAmended compares a freshly built data string with that recorded string. Any exception
 * is logged and reported as a false result.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;

namespace lorriRo
{
	partial class FlightPlan
	{
		#region FlightPlan.Filing

		public static partial class Filing
		{
			#region Filing Items
		
			public static string BaseURL_LM;

			public static string BaseURL_APProxy;

			public static bool ProxyEnabled = false;

			#endregion

			#region Required

			private static readonly string ServiceUrl;

			private static int PendingRequestCount;

			#endregion // Required

			#region FlightPlan.Filing.NeedsToBeAmended

			/// <summary>
			/// Returns false without building a data string when the plan was never filed, is
			/// completed, or is past the amend limit. Otherwise it rebuilds the string using the
			/// departure time that was last filed, restored from stored ticks, and compares it with
			/// the string that was last sent.
			/// </summary>
			public static bool NeedsToBeAmended(
				FlightPlan.FiledPlan ffp, int leg)
			{
				return ffp.WasFiled && !ffp.IsCompleted &&
					!ffp.IsTooLateForAmends &&
					GetFiledPlanDataString(ffp,
					Time.CreateDateTime(ffp.LastFiledDepartureTimeUTCTicks,
					StringTable.Lookup(58668))) != ffp.LastDataString;
			}

			#endregion	//FlightPlan.Filing.NeedsToBeAmended

			#region File Flight Plan

			#region FlightPlan.Filing.FileFlightPlan

			public static bool FileFlightPlan(
				FlightPlan.FiledPlan ffp, FlightPlan fp, int leg)
			{
				Filing.Response response;
				try
				{
					string dataString = GetFiledPlanDataString(ffp,
						ffp.DepartureTimeUTC);
					string url;
					url = "file/plan";
					// The second argument is true on every call in this file.
					response = Filing.SubmitFiling(url, true,
						dataString);
					if (response.ReturnStatus == false)
					{
						Filing.ShowFilingError(ffp, response,
							StringTable.Lookup(58810), dataString);
						// A rejected filing marks the plan Not_Filed, so NeedsToBeAmended keeps
						// returning false for it.
						ffp.State = FiledPlanState.Not_Filed;
						return false;
					}
					response.Data.TryGetValue("flightid", out ffp.FlightID);
					response.Data.TryGetValue("version", out ffp.VersionStamp);
					ffp.FileTime = Time.UtcNow;
					ffp.State = FiledPlanState.Filed;
					ffp.HasAlertedUserToClosePlan = false;
					// These two values are the baseline that NeedsToBeAmended compares against, so
					// they are set only after the service has accepted the plan.
					ffp.LastDataString = dataString;
					ffp.LastFiledDepartureTimeUTCTicks =
						ffp.DepartureTimeUTCTicks;
					ffp.LastErrorMessage = null;
					ffp.FilingEvents.Add("File: " + Time.UtcNow.ToString()
						+ " Raw: " + dataString);
					// The record is saved before the file sync, so the sync sees the updated
					// fields.
					ffp.SaveRecord();
					Filing.SyncRecordFile(ffp);
					iMessageBox.ShowModal(null,
						"Flight plan filing needs attention. See"
						+" Information tab for details."+
						" Please call 555-010-0100 for filing assistance.",
						"FlightPlan Filing", iMessageBox.Buttons.OK);
					return true;
				}
				catch (Exception ex)
				{
					Log.Error(
"Flight plan filing failed somewhere between request and response activation.", ex);
					return false;
				}
			}

			#endregion	// FlightPlan.Filing.FileFlightPlan

			#region FlightPlan.Filing.AmendFlightPlan

			public static bool AmendFlightPlan(
				FlightPlan.FiledPlan ffp, FlightPlan fp, int leg)
			{
				Filing.Response response;
				try
				{
					string localDataString =
						GetFiledPlanDataString(ffp, ffp.DepartureTimeUTC);
					// Only localDataString is stored as LastDataString, without the version key
					// and prefix, because NeedsToBeAmended builds its string without them.
					string dataString =
						Filing.BuildVersionKey(ffp)
						+ "&lorriroEFB_version=" + localDataString;
					response = Filing.SubmitFiling(
						ffp.FlightID + "/amend", true, dataString);
					if (response.ReturnStatus == false)
					{
						// The local data is not stored on failure, so NeedsToBeAmended keeps
						// reporting this same change.
						Filing.ShowFilingError(ffp, response,
							StringTable.Lookup(58823), dataString);
						return false;
					}
					// Replaces the version stamp so the next amend or activate sends the current
					// version key.
					response.Data.TryGetValue("version", out ffp.VersionStamp);
					ffp.LastErrorMessage = null;
					ffp.LastDataString = localDataString;
					ffp.LastFiledDepartureTimeUTCTicks =
						ffp.DepartureTimeUTCTicks;
					ffp.FilingEvents.Add("Amend: " + Time.UtcNow.ToString()
						+ " Raw: " + dataString);
					ffp.SaveRecord();
					Filing.SyncRecordFile(ffp);
				}
				catch (Exception ex)
				{
					Log.Error(
"Flight plan filing failed when attempting to amend.", ex);
					return false;
				}
				return true;
			}

			#endregion  // FlightPlan.Filing.AmendFlightPlan

			#region FlightPlan.Filing.ActivateFlightPlan

			public static bool ActivateFlightPlan(
				FlightPlan.FiledPlan ffp, FlightPlan fp, int leg)
			{
				Filing.Response response;
				try
				{
					// The departure time is sent in the service's time format rather than the
					// display format.
					string departureTime =
						FiledPlan.GetFssTimeFormat(ffp.DepartureTimeUTC);
					string dataString =
						Filing.BuildVersionKey(ffp)
						+ "&estimatedTimeOfDepartureUTC=" + departureTime;
					response = Filing.SubmitFiling(ffp.FlightID
						+ "/activate", true, dataString);
					if (response.ReturnStatus == false)
					{
						Filing.ShowFilingError(ffp, response,
							StringTable.Lookup(59263), dataString);
						return false;
					}
					response.Data.TryGetValue("version", out ffp.VersionStamp);
					ffp.ActivationTime = Time.UtcNow;
					ffp.State = FiledPlanState.Activated;
					ffp.HasAlertedUserToClosePlan = false;
					ffp.FilingEvents.Add("Activate: " + Time.UtcNow.ToString()
						+ " Raw: " + dataString);
					// The data string is rebuilt from the plan after activation, so the amend
					// check starts again from the activated state.
					ffp.LastDataString = GetFiledPlanDataString(
						ffp, ffp.DepartureTimeUTC);
					ffp.LastErrorMessage = null;
					ffp.SaveRecord();
					Filing.SyncRecordFile(ffp);
					// Deadline = UTC departure + flight duration + 30 minutes; e.g. 10:00
					// departure with a 90-minute flight gives 12:00.
					DateTime departureTimeout = ffp.DepartureTimeUTC
						+ TimeSpan.FromMilliseconds(ffp.FlightDurationMsec)
						+ TimeSpan.FromMinutes(30.0);
					iMessageBox.ShowModal(null, "Be sure to activate your"
						+" flight with the VFR flight service no later than "
						+ FiledPlan.GetDisplayTimeFormat(departureTimeout)
						+ " Zulu. Please call 555-010-0100 for help if"
						+" needed.", "Flight Plan Activation",
						iMessageBox.Buttons.OK);
				}
				catch (Exception ex)
				{
					Log.Error(
"Flight plan filing failed when attempting to activate.", ex);
					return false;
				}
				return true;
			}

			#endregion	// FlightPlan.Filing.ActivateFlightPlan

			#endregion	// File Flight Plan
		}

		#endregion	// FlightPlan.Filing
	}
}
