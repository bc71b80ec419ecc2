/*
 * Holds the altitude optimizer's route model and helpers, plus small flight-plan types and GPX
 * loading. BuildOptimizationNodes walks the route and picks node waypoints by spacing and
 * procedure altitude constraints. It may split long legs with inserted waypoints, and it records
 * terrain extremes for each node, chaining nodes through PreviousNode in route order.
 * CalculateRouteTime applies a trial altitude from one node onward, clamped to later nodes'
 * bounds, and reads the refreshed route time. TryAdvanceAltitudeWithLimit accepts a candidate only
 * when it saves enough time for the size of the change. ChangeEvent, LoadedProcInfo and
 * GpxProcessor stand apart from the optimizer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using static lorriRo.Charts;
using lorriRo.Data;
using static lorriRo.Weather;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using OpenTK.Platform.Windows;

namespace lorriRo;

public partial class FlightPlan
{
	public partial class AltitudeOptimizer
	{
		internal class OptimizerNode
		{
			public Waypoint RouteWaypoint;

			/// <summary>
			/// Starts at the opposite extreme so the first comparison replaces it; it ends as the
			/// highest terrain from this node's waypoint up to the next node. LowestElevation works
			/// the same way downward.
			/// </summary>
			public Altitude HighestElevation = Altitude.MinimumAltitude;

			public Altitude LowestElevation = Altitude.MaximumAltitude;

			public bool IsFixed;

			public bool IsBounded;

			/// <summary>
			/// CalculateRouteTime clamps the trial altitude to these once its walk reaches this
			/// node; the defaults leave it unconstrained.
			/// </summary>
			public Altitude UpperBound = Altitude.MaximumAltitude;

			public Altitude LowerBound = Altitude.MinimumAltitude;

			/// <summary>
			/// BuildOptimizationNodes points this at the node that follows in route order, and
			/// CalculateRouteTime follows it forward; the last node keeps null.
			/// </summary>
			public OptimizerNode PreviousNode;

			public override string ToString()
			{
				return RouteWaypoint.ToString();
			}
		}

		internal sealed class OptimizationRun
		{
			public bool Succeeded;

			public bool Dirty;

			public bool Forced;

			public AltitudeOptimizer Optimizer;

			/// <summary>
			/// Dirty is passed by ref so the optimizer can report route changes; the finished
			/// message is logged even when optimization throws.
			/// </summary>
			internal void RunOptimization()
			{
				try
				{
					Logit("Optimizing flight plan altitudes");
					Succeeded = Optimizer.TryOptimizeAltitudes(ref Dirty, Forced);
				}
				finally
				{
					Logit("Finished optimizing flight plan altitudes");
				}
			}
		}

		internal struct AltitudeAssignment
		{
			public int Index;

			public Altitude Altitude;
		}

		/// <summary>
		/// Sets the altitude on this node's waypoint and every later real waypoint, moving to the
		/// next node when its waypoint is reached and clamping to that node's bounds. Since
		/// altitude itself is changed, a clamp carries on to all later waypoints.
		/// </summary>
		private Time CalculateRouteTime(OptimizerNode node, Altitude altitude, Waypoint finalWaypoint)
		{
			Waypoint waypoint = node.RouteWaypoint;
			OptimizerNode current = node;
			while (true)
			{
				// The starting waypoint takes the altitude unclamped; bounds apply from the next
				// waypoint on.
				waypoint.SetOptimizedTargetAltitude(altitude);
				waypoint = waypoint.NextRealWaypoint;
				if (waypoint == null)
				{
					break;
				}
				if (current.PreviousNode != null && (object)waypoint == current.PreviousNode.RouteWaypoint)
				{
					current = current.PreviousNode;
				}
				if (altitude < current.LowerBound)
				{
					altitude = current.LowerBound;
				}
				if (altitude > current.UpperBound)
				{
					altitude = current.UpperBound;
				}
			}
			// These settings are made before RefreshRoute so the refresh sees them; the time
			// returned comes from that refresh.
			Plan.Route.AllowOptimization = true;
			Plan.Route.FinalWaypointToAnalyzeNextTime = finalWaypoint;
			Plan.Route.RefreshRoute(true);
			return finalWaypoint.TimeSincePreviousTakeoff;
		}

		private bool TryAdvanceAltitude(Altitude altitude, Time time, ref Altitude currentAltitude, ref Time currentTime, bool force)
		{
			return TryAdvanceAltitudeWithLimit(altitude, time, ref currentAltitude, ref currentTime, force, 2);
		}

		private bool TryAdvanceAltitudeWithLimit(Altitude altitude, Time time, ref Altitude currentAltitude, ref Time currentTime, bool force, int minimumSteps)
		{
			// Time saved by the candidate, in units of 16384 ms (about 16.4 s); negative when the
			// candidate is slower.
			int elapsed = (int)(currentTime.Milliseconds - time.Milliseconds) >> 14;
			int difference = (currentAltitude.IsValid ? Math.Abs(altitude.Feet - currentAltitude.Feet) : 0);
			// + binds before >>, so this is (256 + difference) / 512: a 1000 ft change needs 2
			// units, 2000 ft needs 4, under 256 ft needs none. For example, 5000 ft at 3600000 ms
			// against 7000 ft at 3560000 ms gives elapsed 2 and steps 4, so it is rejected.
			int steps = 256 + difference >> 9;
			// A 250 ft change would give 0 steps, so changes of 250 ft or more are raised to
			// minimumSteps.
			if (difference >= 250 && steps < minimumSteps)
			{
				steps = minimumSteps;
			}
			// Force removes the threshold, but a slower candidate still fails the check below
			// unless no altitude is held yet.
			if (force)
			{
				steps = 0;
			}
			if (!currentAltitude.IsNull && elapsed < steps)
			{
				return false;
			}
			currentTime = time;
			currentAltitude = altitude;
			return true;
		}

		private void AddOptimizationNode(Waypoint waypoint, List<OptimizerNode> nodes, ref OptimizerNode node)
		{
			// Skips the waypoint just before the last when that final leg is under 60000 ft and
			// the approach does not set its altitude; the ref node then stays as it was. The first
			// call always adds, since the list is empty.
			if (nodes.Count > 0 && (object)waypoint.NextRealWaypoint == Plan.Route.LastWaypoint)
			{
				Distance distanceFromPreviousWaypoint = waypoint.NextRealWaypoint.DistanceFromPreviousWaypoint;
				if (distanceFromPreviousWaypoint.Feet < 60000 && !waypoint.IsTargetAltitudeSpecifiedByApproachElement)
				{
					return;
				}
			}
			node = new OptimizerNode
			{
				RouteWaypoint = waypoint
			};
			nodes.Add(node);
		}

		private List<OptimizerNode> BuildOptimizationNodes()
		{
			Distance distanceSinceNode = Distance.Zero;
			// Node spacing is the distance flown in 20 minutes at cruise, with speed floored at 60
			// kt: 120 kt gives 40 NM.
			int cruiseSpeed = AircraftProfile.Current.CruiseSpeedKnots;
			if (cruiseSpeed < 60)
			{
				cruiseSpeed = 60;
			}
			Distance minimumSpacing = Distance.FromNauticalMiles(cruiseSpeed / 3);
			Distance totalDistance = Plan.Route.TotalDistance;
			// Routes of more than 20 waypoints keep nodes at least a tenth of the total apart,
			// e.g. 60 NM on a 600 NM route.
			if (totalDistance.IsValid && Plan.Route.Count > 20)
			{
				totalDistance = Plan.Route.TotalDistance;
				Distance tenthOfRoute = Distance.FromFeet(totalDistance.Feet / 10);
				if (minimumSpacing < tenthOfRoute)
				{
					minimumSpacing = tenthOfRoute;
				}
			}
			// Inserted segments aim for 45 minutes at cruise, e.g. 90 NM at 120 kt.
			Distance splitSpacing = Distance.FromNauticalMiles(3 * cruiseSpeed / 4);
			Distance splitThreshold = Distance.FromNauticalMiles(9999);
			totalDistance = Plan.Route.TotalDistance;
			if (totalDistance.InNauticalMiles > 600.0)
			{
				splitThreshold = Distance.FromNauticalMiles(9999);
			}
			// Within the last minimumSpacing of the route, spacing alone adds a node only at the
			// last waypoint.
			Distance endZoneStart = Plan.Route.TotalDistance - minimumSpacing;
			Distance distanceFromStart = Distance.Zero;
			List<OptimizerNode> nodes = new List<OptimizerNode>();
			OptimizerNode insertedNode = null;
			OptimizerNode node = null;
			AddOptimizationNode(Plan.Route.FirstWaypoint, nodes, ref node);
			bool inserted = false;
			// Holds the last procedure minimum altitude, so consecutive constraints of the same
			// value add one node.
			Altitude lastMinimumAltitude = Altitude.Null;
			string lastName = null;
			for (int index = 1; index < Plan.Route.Count; index++)
			{
				Waypoint waypoint = Plan.Route[index];
				distanceFromStart += waypoint.DistanceFromPreviousWaypoint;
				distanceSinceNode += waypoint.DistanceFromPreviousWaypoint;
				// Pseudo waypoints add their distance but never become nodes.
				if (waypoint.IsPseudoWaypoint)
				{
					continue;
				}
				// A repeat of the previous name within 3000 ft retargets the latest regular node
				// to this waypoint instead of adding another.
				if (waypoint.ObjectShortName == lastName && waypoint.DistanceFromPreviousWaypoint.Feet < 3000)
				{
					if (node != null)
					{
						node.RouteWaypoint = waypoint;
					}
					continue;
				}
				lastName = waypoint.ObjectShortName;
				bool addNode = false;
				// Node rules in order: a changed procedure minimum altitude, enough spacing
				// outside the end zone (or the last waypoint), then the takeoff location or the
				// route's end.
				if (waypoint.IsTargetAltitudeSpecifiedByPathElement && !waypoint.IsProceduralRunway && waypoint.PathElement != null && waypoint.PathElement.GetMinimumAltitude() != lastMinimumAltitude)
				{
					lastMinimumAltitude = waypoint.PathElement.GetMinimumAltitude();
					addNode = true;
				}
				else if (!(distanceSinceNode < minimumSpacing) && (!(distanceFromStart > endZoneStart) || (object)waypoint == Plan.Route.LastWaypoint))
				{
					addNode = true;
				}
				else if (waypoint.IsTakeOffLocation || waypoint.NextWaypoint == null)
				{
					addNode = true;
				}
				if (!addNode)
				{
					continue;
				}
				// segments is the leg over minimumSpacing, redone with splitSpacing when above 2.
				// With 40 NM and 90 NM spacing, a 200 NM leg gives 5, then 2, so one waypoint goes
				// in 100 NM along the leg.
				if (distanceSinceNode > splitThreshold)
				{
					int segments = waypoint.DistanceFromPreviousWaypoint.Feet / minimumSpacing.Feet;
					if (segments > 1)
					{
						if (segments > 2)
						{
							segments = waypoint.DistanceFromPreviousWaypoint.Feet / splitSpacing.Feet;
						}
						inserted = true;
						Distance segmentLength = Distance.FromFeet(waypoint.DistanceFromPreviousWaypoint.Feet / segments);
						for (int segment = 1; segment < segments; segment++)
						{
							Waypoint foundWaypoint;
							Coordinate location = Plan.FindMapLocationAtDistanceFromStart(segmentLength, waypoint.PreviousWaypoint, out foundWaypoint);
							// A point is inserted only when the lookup's found waypoint is this
							// leg's previous waypoint; otherwise that segment is skipped.
							if ((object)foundWaypoint == waypoint.PreviousWaypoint)
							{
								Waypoint splitWaypoint = new Waypoint(Plan.Route, location);
								splitWaypoint.WasInsertedForAltitudeOptimization = true;
								// Inserting at index pushes the current waypoint forward, and
								// index++ keeps the loop on it. Inserted nodes use insertedNode so
								// node stays the last regular node for name collapsing.
								Plan.Route.Insert(index, splitWaypoint);
								AddOptimizationNode(splitWaypoint, nodes, ref insertedNode);
								index++;
							}
						}
					}
				}
				AddOptimizationNode(waypoint, nodes, ref node);
				distanceSinceNode = Distance.Zero;
			}
			// Inserted waypoints change the route, so data and route are refreshed before the
			// elevation pass walks it.
			if (inserted)
			{
				WaypointList.CurrentFlightPlanRoute = Plan.Route;
				this.Data.Update(true);
				Plan.Route.RefreshRoute(true);
			}
			int nextIndex = 1;
			// nodes[0] always exists because the first waypoint's node is always added. Each
			// waypoint's terrain range is folded into the current node until the next node's
			// waypoint is met.
			node = nodes[0];
			node.HighestElevation = node.RouteWaypoint.MaxElevationToNextWaypoint;
			node.LowestElevation = node.RouteWaypoint.MinElevationToNextWaypoint;
			OptimizerNode nextNode = (nodes.Count > nextIndex) ? nodes[nextIndex] : null;
			node.PreviousNode = nextNode;
			foreach (Waypoint waypoint in Plan.Route)
			{
				if (waypoint.IsPseudoWaypoint)
				{
					continue;
				}
				if (nextNode != null && (object)waypoint == nextNode.RouteWaypoint)
				{
					node.PreviousNode = nextNode;
					node = nextNode;
					nextIndex++;
					nextNode = (nextIndex < nodes.Count) ? nodes[nextIndex] : null;
				}
				if (waypoint.MaxElevationToNextWaypoint > node.HighestElevation)
				{
					node.HighestElevation = waypoint.MaxElevationToNextWaypoint;
				}
				if (waypoint.MinElevationToNextWaypoint < node.LowestElevation)
				{
					node.LowestElevation = waypoint.MinElevationToNextWaypoint;
				}
			}
			return nodes;
		}

		private void AddCruiseLevels(List<int> levels, bool ruleFlag, bool directionFlag, int minimumFeet, Altitude maximumAltitude, Altitude baseAltitude)
		{
			// A maximum at or below the minimum yields the minimum as the only level.
			if (maximumAltitude.Feet <= minimumFeet)
			{
				levels.Add(minimumFeet);
				return;
			}
			Altitude serviceCeiling = Altitude.FromFeet(AircraftProfile.Current.ServiceCeiling);
			int highestFeet = serviceCeiling.Feet;
			// The top is the service ceiling, raised to at least 1500 ft above the minimum, then
			// capped at maximumAltitude.
			int climbFloor = minimumFeet + 1500;
			if (highestFeet < climbFloor)
			{
				highestFeet = climbFloor;
			}
			if (maximumAltitude.Feet < highestFeet)
			{
				highestFeet = maximumAltitude.Feet;
			}
			int lowestFRAltitudeFt = FlightPlan.GetLowestFRAltitudeFt(minimumFeet, ruleFlag, directionFlag);
			// Levels rise from the lowest flight-rule altitude in 2000 ft steps; with 3500 and a
			// top of 10000 that is 1 + 6500/2000 = 4 levels: 3500, 5500, 7500, 9500.
			int levelCount = 1 + (highestFeet - lowestFRAltitudeFt) / 2000;
			// When that lowest level is over 501 ft above a minimum above 900 ft, an extra level
			// is offered: the first of 1500, 2000, 2500 and so on not below the minimum, e.g. 2500
			// for 2200. It is dropped when over 3000 ft above baseAltitude.
			bool useIntermediate = lowestFRAltitudeFt > minimumFeet + 501 && minimumFeet > 900;
			int intermediateFeet = 1500;
			if (useIntermediate)
			{
				levelCount++;
				while (intermediateFeet < minimumFeet)
				{
					intermediateFeet += 500;
				}
				if (intermediateFeet - baseAltitude.Feet > 3000)
				{
					useIntermediate = false;
					levelCount--;
				}
			}
			if (useIntermediate)
			{
				levels.Add(intermediateFeet);
			}
			// levelCount was raised for the extra level, so starting at 1 keeps the flight-rule
			// level count unchanged.
			for (int k = (useIntermediate ? 1 : 0); k < levelCount; k++)
			{
				levels.Add(lowestFRAltitudeFt);
				lowestFRAltitudeFt += 2000;
			}
		}
	}

	public class ChangeEvent
	{
		private ChangeEventType changeType;

		private Waypoint changeWaypoint;

		public ChangeEventType Type
		{
			get
			{
				return changeType;
			}
			private set
			{
				changeType = value;
			}
		}

		public Waypoint Waypoint
		{
			get
			{
				return changeWaypoint;
			}
			private set
			{
				changeWaypoint = value;
			}
		}

		/// <summary>
		/// Shared instance with type None and no waypoint.
		/// </summary>
		public static readonly ChangeEvent Null = new ChangeEvent(ChangeEventType.None, null);

		public ChangeEvent(ChangeEventType type, Waypoint waypoint)
		{
			Type = type;
			Waypoint = waypoint;
		}
	}

	public class LoadedProcInfo
	{
		private string customPath = "";

		public Charts.FileSet Plate;

		public string ProcedureID;

		public string PathID;

		/// <summary>
		/// int.MinValue marks the hash as not yet computed; a computed int.MinValue is stored as -1
		/// to keep that mark distinct.
		/// </summary>
		private int hashCode = int.MinValue;

		public ArincDB.IProcedure Procedure;

		public string CustomPath
		{
			get
			{
				return customPath;
			}
			set
			{
				if (!(customPath == value))
				{
					customPath = value;
				}
			}
		}

		public override string ToString()
		{
			return "[" + Plate.UniqueID + "] " + ProcedureID + " " + PathID + " ";
		}

		/// <summary>
		/// Hashes the three fields Equals compares, so equal instances hash alike; the cached value
		/// is never recomputed, so these fields must not change once it is taken.
		/// </summary>
		private void ComputeHashCode()
		{
			string text = Plate.UniqueID + "~" + ProcedureID + "~" + PathID;
			hashCode = text.GetHashCode();
			if (hashCode == int.MinValue)
			{
				hashCode = -1;
			}
		}

		public override int GetHashCode()
		{
			if (hashCode == int.MinValue)
			{
				ComputeHashCode();
			}
			return hashCode;
		}

		public override bool Equals(object obj)
		{
			LoadedProcInfo loadedProcInfo = obj as LoadedProcInfo;
			// The hash check rejects quickly before the string comparisons; CustomPath and
			// Procedure take no part.
			if (obj != null && obj.GetHashCode() == GetHashCode() && Plate.UniqueID == loadedProcInfo.Plate.UniqueID && ProcedureID == loadedProcInfo.ProcedureID)
			{
				return PathID == loadedProcInfo.PathID;
			}
			return false;
		}
	}

	public partial class GpxProcessor
	{
		public static gpxType LoadGpxFile(string filename)
		{
			string input = Utilities.ReadTextFile(filename);
			// The lower-case copy makes the tag search case-insensitive, and its positions cut the
			// original text.
			string text = input.ToLower();
			int start = text.IndexOf("<metadata>");
			if (start > -1)
			{
				int end = text.IndexOf("</metadata>", start + 1);
				if (end > 0)
				{
					// Removes every copy of the text from the opening tag up to its closing tag;
					// leftover closing tags go on the next line.
					string value = input.Substring(start, end - start);
					input = input.Replace(value, "");
				}
			}
			input = input.Replace("</metadata>", "");
			// The root element is named gpx. The StringReader is closed in finally, and a
			// deserialization error still reaches the caller.
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(gpxType), new XmlRootAttribute("gpx"));
			StringReader stringReader = new StringReader(input);
			FlightPlan.GpxProcessor.NamespaceIgnorantXmlTextReader reader = new FlightPlan.GpxProcessor.NamespaceIgnorantXmlTextReader(stringReader);
			reader.XmlResolver = null;
			gpxType result = null;
			try
			{
				result = (gpxType)xmlSerializer.Deserialize(reader);
			}
			finally
			{
				stringReader.Close();
			}
			return result;
		}

		public static WaypointList GpxToWaypoints(gpxType gpx)
		{
			// Waypoints come before routes and routes before tracks; only the first kind present
			// is parsed, and null means none. A track array is parsed even when empty.
			if (gpx.wpt != null && gpx.wpt.Length != 0)
			{
				return ParseWaypoints(gpx.wpt);
			}
			if (gpx.rte != null && gpx.rte.Length != 0)
			{
				return ParseRoutes(gpx);
			}
			if (gpx.trk != null)
			{
				return ParseTracks(gpx);
			}
			return null;
		}
	}
}
