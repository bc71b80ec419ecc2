using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Linq;


using static lorriRo.Utilities.Geo;
using static lorriRo.NavDB;

namespace lorriRo
{
	public partial class FlightPlan
	{
		//==========================================================================================
		// NESTED TYPES
		//==========================================================================================

		// This class represents an IFR or VFR flight plan that may have been filed already.
		public partial class FiledPlan
		{
			public string FormatVersion = "5";

			public bool IsEditable = true;

			public string BaseFilename {
				get => baseFilename;
				set
				{
					// A changed name has '/' replaced by '-'. A null value is still stored.
					if (baseFilename != value)
					{
						// cannot use '/' as a filename on Winodws
						if (value != null && value.Contains("/"))
							value = value.Replace('/', '-');
					}

					baseFilename = value;
				}
			}

			public char FlightType = 'G';

			public int NumberAboard = 1;

			public List<string> FilingEvents = new List<string>();

			public List<string> SpecialHandlingList = new List<string>(4);

			// ==================================================================================
			// BRIEFING STUFF
			// ==================================================================================
			public Briefing Briefing
			{
				get => briefing;
				set => briefing = value;
			}

			// ==================================================================================
			// SPECIAL HANDLING STUFF
			// ==================================================================================
			StringBuilder specialHandlingText = new StringBuilder();

			public string SpecialHandling
			{
				get {
					if 
						(
							   SpecialHandlingList == null
							|| SpecialHandlingList.Count == 0
						)
						return "NONE";

					// The shared builder is emptied and reused. Codes are joined by single spaces,
					// and an empty list reads back as "NONE", which the setter maps back to an
					// empty list.
					specialHandlingText.Length = 0;
					foreach (string code in SpecialHandlingList)
					{
						if (specialHandlingText.Length > 0)
							specialHandlingText.Append(" ");

						specialHandlingText.Append(code);
					}

					return specialHandlingText.ToString();
				}
				set
				{
					SpecialHandlingList.Clear();

					// this is the default (when no stuff is displayed actually)
					if (value.StartsWith("NONE"))
						return;

					// if it's empty, bail!
					if (string.IsNullOrEmpty(value))
						return;

					int wsIndex, start = 0;
					// Splits on single spaces. "A B" adds "A", then "B", and the loop ends when no
					// further space is found.
					do
					{
						wsIndex = value.IndexOf(" ", start);
						string code = wsIndex >= 0 ? value.Substring(start, wsIndex - start) : value.Substring(start);
						SpecialHandlingList.Add(code);

						// handles single spaces
						start = wsIndex + 1;

					} while (wsIndex >= 0);
				}
			}

			public bool IsSpecialHandlingSelected(string code)
			{
				// A code may carry text after its first space, and only the part before that space
				// is looked up. A leading space leaves the code unchanged.
				int index = code.IndexOf(' ');
				if (index > 0)
					code = code.Substring(0, index);

				return SpecialHandlingList.Contains(code);
			}

			public void ToggleSpecialHandling(string code)
			{
				// if the NONE option is clicked, reset the list
				if (code == "NONE")
				{
					SpecialHandlingList.Clear();
					return;
				}

				if (SpecialHandlingList.Contains(code))
					SpecialHandlingList.Remove(code);
				else
					SpecialHandlingList.Add(code);
			}

			// ==================================================================================
			// BASIC PROPERTIES
			// ==================================================================================

			public bool WasFiled => FileTime.HasValue;
			public bool IsWaitingToBeActivated => State == FiledPlanState.Filed;

			public bool WasActivated => ActivationTime.HasValue;
			public bool IsActive => State == FiledPlanState.Activated;

			public bool WasClosed => State == FiledPlanState.Closed;
			public bool WasCancelled => State == FiledPlanState.Cancelled;
			/// <summary>
			/// This relies on the enum order: every state after Activated counts as completed.
			/// </summary>
			public bool IsCompleted => State > FiledPlanState.Activated;

			public bool IsOpen => State == FiledPlanState.Filed || State == FiledPlanState.Activated;


			/// <summary>
			/// Closed or cancelled plans can be filed again, and so can a plan that was never
			/// filed.
			/// </summary>
			public bool IsReadyToBeFiled => !IsOpen;	// closed or cancelled is ready to be filed again

			// Only a plan that has not been filed yet asks for a new briefing.
			public bool NeedsNewBriefing
			{
				get
				{
					// plans aren't valid unless they have a briefing
					if (this.Briefing == null)
							return true;

					// plans that were filed already keep their briefing
					if (State != FiledPlanState.Not_Filed)
						return false;

					// A completed plan skips the briefing validity check and goes straight to the
					// age test.
					if (!IsCompleted && !this.Briefing.IsValid(this))
						return true;

					// other types require a briefing that's younger than 8 hours old
					// no information the TimeSpan could be useful so we use the Hours property
					return this.Briefing.GetAge().TotalHours > 8.0 ? true : false;
				}
			}

			public FlightRulesType Type
			{
				get => flightRulesType;
				set
				{
					flightRulesType = value;
					// Keeps the associated plan's IFR flag in step with the filed rules type.
					if (AssociatedPlan != null)
						AssociatedPlan.IsIFR = flightRulesType == FlightRulesType.IFR;
				}
			}

			// sanity check the route when on-field editing it.
			public void Validate()
			{
				if (string.IsNullOrEmpty(Route))
					return;

				Route = Route.Trim();

				// Allow any COMMA for now, but always replace newlines with spaces
				if (Route.Contains("\r\n"))
					Route = Route.Replace("\r\n", " ");

				if (Route.Contains(','))
					Route = Route.Replace(',', ' ');

				// CRLF pairs are handled first so each becomes one space. Lone newlines are
				// replaced afterwards.
				while (Route.Contains("\n"))
					Route = Route.Replace("\n", " ");
			}

			public bool IsIFR => Type == FlightRulesType.IFR;
			public bool IsVFR => Type == FlightRulesType.VFR;

			// ==================================================================================
			// UPDATE STUFF
			// ==================================================================================
			public bool IsOverdue()
			{
				if (IsVFR)
					return false;
				if (!IsActive)
					return false;

				DateTime arrivalTimeUTC = GetArrivateTimeUTC();

				TimeSpan overdueness = Time.UtcNow - arrivalTimeUTC;

				// Only an active IFR plan can be overdue, and only once it is more than 30 minutes
				// past its estimated arrival.
				if (overdueness.TotalMinutes > 30.0)
					return true;

				return false;
			}

			/// <summary>
			/// A plan counts as expired 2 hours after its estimated arrival, whatever its state.
			/// </summary>
			public bool IsExpired => Time.UtcNow > GetArrivateTimeUTC() + TimeSpan.FromHours(2.0);

			public bool IsTooLateForAmends
			{
				get 
				{
					if (amendmentLocked)
						return true;

					switch (State)
					{
						case FiledPlanState.Not_Filed:
							return false;
						case FiledPlanState.Filed:
						case FiledPlanState.Activated:
							// Amendment deadline: IFR locks 25 minutes before departure (a 14:00
							// UTC departure locks at 13:35). An active VFR plan never locks here.
							// A filed VFR plan locks 2 hours after departure.
							DateTime condestime = default(DateTime);
							if (Type == FlightRulesType.IFR)
								 condestime = DepartureTimeUTC - TimeSpan.FromMinutes(25.0);
							else if (IsActive)
								return false;
							else
								condestime = DepartureTimeUTC + TimeSpan.FromHours(2.0);

							if (Time.UtcNow < condestime)
								return false;

							// The lock latches. Once the deadline passes, later reads return true
							// without checking the clock, until Initialize clears the flag.
							amendmentLocked = true;
							return true;
						default:
							return true;
					}
				}
			}

			// ==================================================================================
			// GETTER AND SETTER STUFF
			// ==================================================================================
			public TimeSpan FlightDuration => TimeSpan.FromMilliseconds(FlightDurationMsec);

			[XmlIgnore]
			public DateTime DepartureTimeUTC
			{
				get
				{
					return DateTime.SpecifyKind(Time.CreateDateTime(DepartureTimeUTCTicks, "DepartureTimeUTC"), DateTimeKind.Utc);
				}
				set
				{
					DepartureTimeUTCTicks = value.Ticks;
				}
			}

			[XmlIgnore]
			public DateTime DepartureTimeLocal
			{
				get => DepartureTimeUTC.ToLocalTime();
				set => DepartureTimeUTC = value.ToUniversalTime();
			}
			public TimeSpan GetTimeTilDeparture()
			{
				// Both values are local times, so the difference matches the UTC difference.
				return DepartureTimeLocal - Time.Now;
			}

			public TimeSpan GetTimeTilArrival()
			{
				// Time until arrival is time until departure plus the flight duration.
				var tm = GetTimeTilDeparture().TotalMilliseconds + FlightDurationMsec;
				return TimeSpan.FromMilliseconds(tm);
			}

			public DateTime GetArrivateTimeUTC()
			{
				return DepartureTimeUTC.AddMilliseconds(FlightDurationMsec);
			}

			public bool CanEditDepartureInstant()
			{
				if (IsTooLateForAmends)
					return false;

				// A departure time can only be changed before activation.
				if (State >= FiledPlanState.Activated)
					return false;

				return true;
			}
			// ==================================================================================
			// MISCELLANEOUS STUFF
			// ==================================================================================
			public bool NeedsToBeAmended()
			{
				if (IsTooLateForAmends)
					return false;

				// only a plan that was filed and is not completed yet can be amended
				if (IsCompleted || !WasFiled)
					return false;

				// Only a filed, uncompleted plan still inside its amendment window is checked for
				// changes.
				if (Filing.NeedsToBeAmended(this, 1))
					return true;

				return false;
			}

			public override string ToString()
			{
				return GetDisplayName() + " " + State + ", clearingMonkeyCount=" + sequenceNumber;
			}

			public void Initialize(lorriRo.Data.AircraftProfile prof, FlightPlan plan)
			{
				AssociatedPlan = plan;

				// start over as a plan that has not been filed yet
				amendmentLocked = false;
				// Everything tied to an earlier filing is wiped so the plan starts again as not
				// yet filed.
				State = FiledPlanState.Not_Filed;
				BaseFilename = null;
				Filepath = null;
				FileTime = null;
				ActivationTime = null;
				CompletionTime = null;
				FlightID = null;
				VersionStamp = null;
				LastDataString = null;
				LastErrorMessage = null;
				LastFiledDepartureTimeUTCTicks = 0;
				ClosingLocation = null;
				FilingEvents.Clear();

				Type = plan.IsIFR ? FlightRulesType.IFR : FlightRulesType.VFR;

				// The old destination must be captured before ApplyFlightPlan overwrites it, or
				// the alternates could never be seen as stale.
				previousDestination = Destination;
				ApplyAircraftProfile(prof);
				ApplyFlightPlan(plan);

				// if the destination changed, the alternates no longer apply
				if (Destination != previousDestination)
				{
					AlternateAirport1 = null;
					AlternateAirport2 = null;
				}

				lorriRo.Application.Settings settings = AppState.AppSettings;

				PilotAccountName = settings.PilotFssAccountName;
				PilotName = settings.PilotName;
				PilotAddress = settings.PilotAddress;
				PilotPhoneNumber = settings.PilotPhone;
				PilotHomeBase = settings.PilotHomeBase;

				// Depart at the winds query time when it lies far enough ahead, otherwise make sure
				// the departure time is not in the past.
				DateTime tooSoon = Time.UtcNow + TimeSpan.FromMinutes(10.0);
				DateTime utcQueryTime = Winds.Database.Instance.GetUtcQueryTime();
				if (Winds.Database.IsReadyForUse && State == FiledPlanState.Not_Filed && utcQueryTime >= tooSoon &&
					Winds.Database.Instance.QueryMinutesAhead < Winds.Database.MaxMinutesAhead)
				{
					// The winds query time is used only when it is at least 10 minutes away and
					// within the winds database's look-ahead limit.
					DepartureTimeUTC = utcQueryTime;
				}
				else if (DepartureTimeUTC < tooSoon)
				{
					// Otherwise a past or too-soon departure is moved to one hour from now. A
					// later departure is kept.
					DepartureTimeUTC = Time.UtcNow + TimeSpan.FromHours(1.0);
				}

				// cruise at the route's most common altitude, or else at the last planned one
				Altitude alt = plan.GetModalAltitude();
				if (alt.IsNull)
				{
					// This falls back to the last planned cruise altitude when the route has no
					// modal altitude.
					alt = Altitude.FromFeet(settings.LastPlannedCruiseAltitudeFeet);
				}
				CruiseAltitudeFeet = alt.Feet;

				NumberAboard = settings.LastPlannedNumberAboard;
			}

			public void ApplyAircraftProfile(lorriRo.Data.AircraftProfile prof)
			{
				// Aircraft details are frozen once the plan is activated or completed.
				if (State >= FiledPlanState.Activated)
					return;

				AircraftID = prof.AircraftID;

				// aircraft ID must be 2-7 chars only
				if (AircraftID.Length < 2)
				{
					// IDs shorter than 2 characters are padded from the front of a fixed
					// 7-character string, so the result is always 7 long: an empty ID takes all 7
					// characters, and a 1-character ID takes the last 6 plus itself.
					AircraftID = "VNB2007".Substring(AircraftID.Length) + AircraftID;
				}
				if (AircraftID.Length > 7)
				{
					AircraftID = AircraftID.Substring(0, 7);
				}

				AircraftType = prof.AircraftType;
				AircraftColor = prof.AircraftColor;
				WakeTurbulence = prof.WakeTurbulence;
				AirspeedKnots = prof.CruiseSpeedKnots;
				SurveilEquip = prof.SurveilEquip;
				SpecialEquip_PBN = prof.SpecialEquip_PBN;
				SpecialEquip = prof.SpecialEquip;

				if (FuelOnBoardMsec <= 0)
				{
					// Fuel Burn Per Hour = {GPH}
					// FuelCapacity = {Main + Aux} Tanks
					FuelOnBoardMsec = (long)(3600000.0 * ( prof.FuelCapacity / (prof.FuelBurnRate * 1.0)));
				}
			}

			public bool Matches(FlightPlan fp)
			{
				// Plans are matched only by their route data string.
				if (fp.DataString != FlightPlanDataString)
				{
					return false;
				}

				return true;
			}

			public void ApplyFlightPlan(FlightPlan plan)
			{
				AssociatedPlan = plan;

				FlightPlanName = plan.Name;
				FlightPlanDataString = plan.DataString;
				FlightPlanPlatesData = plan.PlatesData;

				// Without a takeoff point only the name and data string are updated, and the
				// route, times and endpoints keep their old values.
				Waypoint firstPoint = plan.GetTakeOffPoint(1);
				if (firstPoint == null)
					return;

				DeparturePoint = GetWaypointCode(firstPoint, true);

				// do we have a destination and perhaps an alternate?
				Waypoint lastPoint = plan.GetLandingAirport(firstPoint);
				OnlyHasDeparture = lastPoint == null;

				// With no landing airport, the destination is the departure point and the route is
				// empty.
				if (OnlyHasDeparture)
				{
					Route = "";
					Destination = GetWaypointCode(firstPoint, true);
				}
				else
				{
					Destination = GetWaypointCode(lastPoint, true);
					Route = GetIntermediateRouteDescription(plan);
				}

				// Duration is the elapsed time at the last waypoint converted to milliseconds; 1.5
				// hours gives 5400000.
				FlightDurationMsec = (long)(3600000.0 * plan.Route.LastWaypoint.TimeOffsetFromStart.ToHours());

				// Durations under 10 minutes are raised to 10 minutes (600000 ms), so a 4-minute
				// hop is filed as 10. Zero is taken as a failed timing calculation and becomes one
				// hour.
				if (FlightDurationMsec < 600000)
				{
					if (FlightDurationMsec == 0)
					{
						// the timing calculation failed, assume an hour
						FlightDurationMsec = 3600000;
					}
					else
					{
						// at least 10 minutes in the rare occurence of a very
						// quick flight between airports
						FlightDurationMsec = 600000;
					}
				}
			}

			FlightRulesType flightRulesType = FlightRulesType.VFR;

			public FiledPlan()
			{
				// Each instance gets a sequence number, which ToString shows.
				sequenceNumber = instanceCounter++;
			}
		}
	}
}
