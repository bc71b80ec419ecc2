/*
 * Turns short text instructions into route waypoints and edits existing ones, loads plans from GPX
 * and KML files, and tracks which other devices' shared plans are followed or rejected. Each
 * add-instruction first strips an optional leading '+' to mark a fly-over point. It then builds a
 * Waypoint from a navigation-database lookup or parsed "lat,lon" text. Finally it appends or
 * inserts it through AppendRoutePoint or InsertRoutePoint with a change event. Altitude and fuel
 * instructions change an existing waypoint, usually LastAddedWaypoint. The file loaders show a
 * modal message and return null on failure. The shared-plan members read and write static state:
 * the source device id, the last shared plan text and a rejection list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static lorriRo.ArincDB.Approach;
using lorriRo.Data;
using static lorriRo.NavDB;
using Waypoint = lorriRo.Waypoint;

namespace lorriRo
{
	public partial class FlightPlan
	{
		#region Routing instructions

		/// <summary>
		/// Sets the altitude of the leg that follows this waypoint and raises an Edited change
		/// event. The for loop runs at most once and only guards against null, so a null waypoint
		/// is returned as is and no event is raised.
		/// </summary>
		public Waypoint ProcessLegAltitudeInstruction(Waypoint waypoint,
													  Altitude newAltitude)
		{
			for (; waypoint != null; )
			{
				waypoint.NextLegAltitude = newAltitude;

				RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));

				break;
			}

			return (waypoint);
		}

        /// <summary>
        /// The text is read as whole feet and applied to LastAddedWaypoint, e.g. "5500" becomes a
        /// 5500 ft crossing altitude. val starts at 0 and the parse result is ignored, so text that
        /// the parse leaves unset gives 0 feet.
        /// </summary>
        public Waypoint ProcessCrossingAltitudeInstruction(String additionalData)
        {
            int val = 0;
            Utilities.TryParse(additionalData, ref val);

            return ProcessCrossingAltitudeInstruction(this.LastAddedWaypoint, Altitude.FromFeet(val));
        }

        /// <summary>
        /// Uses the same single-pass null guard as the leg-altitude method, but sets the waypoint's
        /// TargetAltitude, the altitude to cross that point at.
        /// </summary>
        public Waypoint ProcessCrossingAltitudeInstruction(Waypoint waypoint,
			Altitude newAltitude)
		{
			for (; waypoint != null; )
			{
				waypoint.TargetAltitude = newAltitude;

				RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, waypoint));

				break;
			}

			return (waypoint);
		}

		/// <summary>
		/// Marks the most recently added waypoint as a fuel stop.
		/// </summary>
		public Waypoint ProcessFuelInstruction()
		{
			return ProcessFuelInstruction(LastAddedWaypoint);
		}

		/// <summary>
		/// No change event is raised here, unlike the altitude edits. The waypoint is dereferenced
		/// directly, so it must not be null.
		/// </summary>
		public Waypoint ProcessFuelInstruction(Waypoint waypoint)
		{
			waypoint.IsFuelStop = true;
			return (waypoint);
		}

        /// <summary>
        /// Adds an airport that the route only passes over, so IsTakeOffLocation is false. If the
        /// code after '+' stripping gives an invalid header, a warning is logged and null is
        /// returned. addToEnd selects append versus insert.
        /// </summary>
        public Waypoint ProcessAddAirportPassoverInstruction(string description,
			bool addToEnd)
		{
			bool isFlyOver = StripPlusPrefix(ref description);

			Airport.Header newLoc = NavDB.Find.AirportByCode(description);
			for (; (newLoc.IsValid) == true;)
			{
				Waypoint waypoint = new Waypoint(Route);
				waypoint.AssociateToAirport(newLoc);
                waypoint.IsTakeOffLocation = false;
				if (addToEnd == true)
				{
					return (AppendRoutePoint(waypoint, triggerChangedEvent: true,
											 isFlyOver: isFlyOver));
				}

				return (InsertRoutePoint(waypoint, triggerChangedEvent: true,
										 isFlyOver: isFlyOver));
			}

			Log.Warn(StringTable.Lookup(53056),
					 description);
			return (null);
		}

		/// <summary>
		/// Removes a leading '+' from the caller's string through ref and reports whether it was
		/// there. For example, "+KSFO" becomes "KSFO" and returns true. Null, empty or unprefixed
		/// text is left unchanged and returns false.
		/// </summary>
		private bool StripPlusPrefix(ref string description)
		{
			bool isPlus = (string.IsNullOrEmpty(description) == false);
			if (isPlus && description[0] == '+')
			{
				description = description.Substring(1);
				return (true);
			}

			return (false);
		}

        /// <summary>
        /// Same flow as the passover instruction, but the airport waypoint gets IsTakeOffLocation
        /// true, so it counts as a landing or take-off point.
        /// </summary>
        public Waypoint ProcessAddAirportLandingInstruction(string description, bool addToEnd)
		{
			bool isFlyOver = StripPlusPrefix(ref description);
			for (Airport.Header newLoc = NavDB.Find.AirportByCode(description);
				 (newLoc.IsValid) == true;)
			{
				Waypoint newPoint = new Waypoint(Route);
				newPoint.AssociateToAirport(newLoc);
				newPoint.IsTakeOffLocation = true;
				if (addToEnd == true)
				{
					return (AppendRoutePoint(newPoint, triggerChangedEvent: true,
											 isFlyOver: isFlyOver));
				}

				return (InsertRoutePoint(newPoint, triggerChangedEvent: true,
										 isFlyOver: isFlyOver));
			}

			Log.Warn(StringTable.Lookup(53056),
					 description);
			return (null);
		}

		/// <summary>
		/// Looks up a navaid by id after '+' stripping. A null result logs a warning and returns
		/// null. Otherwise a navaid-associated waypoint is appended or inserted.
		/// </summary>
		public Waypoint ProcessAddNavaidInstruction(string description,
													bool addToEnd)
		{
			Waypoint newPoint = default(Waypoint);
			bool isFlyOver = StripPlusPrefix(ref description);
			for (NavDB.NavaidInfo info = NavDB.Find.NavaidById(description);
				 (info != null) == true;)
			{
                newPoint = new Waypoint(Route);
                newPoint.AssociateToNavaid(info);

				if (addToEnd == true)
				{
					return (AppendRoutePoint(newPoint, triggerChangedEvent: true,
											 isFlyOver: isFlyOver));
				}

				return (InsertRoutePoint(newPoint, triggerChangedEvent: true,
										 isFlyOver: isFlyOver));
			}

			Log.Warn(StringTable.Lookup(53176),
					 description);
			return (null);
		}

		public Waypoint ProcessProcedurePointInstruction(string description)
		{
			bool isFlyOver = StripPlusPrefix(ref description);
			try
			{
					String[] items = description.Split('@');
					// The loop only serves as a condition: its body returns on the first pass, and
					// a failed condition falls through to the final null.
					for (int sequence = default(int);
						 (items.Length == 3) ==
						 true && Utilities.TryParse(items[0],
													ref sequence) == true;)
					{
						var pointName = items[1];
						var sAlt = items[2];
						Waypoint waypoint = new Waypoint(Route);
						waypoint.ProcedureElement = new ApproachElement();
						// The sequence is stored both in the new ApproachElement and on the
						// waypoint itself, narrowed to ushort.
						waypoint.ProcedureElement.SequenceNumber = (ushort)sequence;
						waypoint.ProcedureElementSeqNumber = (ushort) sequence;
						// A location is set only when the middle part is longer than one character
						// and splits into exactly two comma parts. Otherwise the waypoint keeps
						// whatever location its constructor gave it.
						if (pointName.Length > 1)
						{
							var locParts = items[1].Split(',');
							if (locParts.Length == 2)
							{
								waypoint.Location =
									Coordinate.FromDegrees(Utilities.ParseDouble(locParts[0]),
														   Utilities.ParseDouble(locParts[1]));
							}
						}

						// An empty or unparsable altitude part leaves TargetAltitude untouched
						// rather than failing the instruction.
						if (true == (sAlt.Length > 0))
						{
							var alt = default(int);
							if (Utilities.TryParse(sAlt,
												   ref alt) == true)
							{
								waypoint.TargetAltitude = Altitude.FromFeet(alt);
							}
						}

						return (AppendRoutePoint(waypoint, triggerChangedEvent: true,
												 isFlyOver: isFlyOver));
					}
				}
			catch (Exception err)
			{
                Log.ErrorLimited(StringTable.Lookup(53230),
                                 description, err);
            }

			return (null);
		}
		/// <summary>
		/// Looks up a fix by name. Apart from the lookup and the warning text, it follows the same
		/// pattern as the navaid instruction.
		/// </summary>
		public Waypoint ProcessAddFixInstruction(string description,
												 bool addToEnd)
		{
			Waypoint newPoint = default(Waypoint);
			bool isFlyOver = StripPlusPrefix(ref description);
			for (NavDB.FixInfo info = NavDB.Find.FixByName(description);
				 (info != null) == true;)
			{
				newPoint = new Waypoint(Route);
				newPoint.AssociateToFix(info);
				if (addToEnd == true)
				{
					return (AppendRoutePoint(newPoint, triggerChangedEvent: true,
											 isFlyOver: isFlyOver));
				}

				return (InsertRoutePoint(newPoint, triggerChangedEvent: true,
										 isFlyOver: isFlyOver));
			}

			Log.Warn(StringTable.Lookup(52774),
					 description);
			return (null);
		}

        /// <summary>
        /// Expects "lat,lon". It looks for a custom location within 1 nautical mile, preferring
        /// FindClosestInRangeSelected and then trying FindClosestInRange. If either finds one, that
        /// location becomes the waypoint. If neither does, the coordinate is added as a plain geo
        /// point. Text without exactly two comma parts logs a limited warning. Parse exceptions are
        /// logged, and both cases return null.
        /// </summary>
        public Waypoint ProcessAddCustomLocationInstruction(string description, bool addToEnd, bool isLanding)
        {
                bool isFlyOver = StripPlusPrefix(ref description);

                try
                {
                    var locParts = description.Split(',');
                    CustomLocation customloc = null;

                    for (Coordinate loc = default(Coordinate);
                         (locParts.Length == 2) ==
                         true;)
                    {
                        // Runs once, ending at the break; the loop only groups the two lookups,
                        // which share the parsed coordinate.
                        for (;
                             customloc == null;)
                        {
                            loc = Coordinate.FromDegrees(Utilities.ParseDouble(locParts[0]),
                                                         Utilities.ParseDouble(locParts[1]));

                            customloc = CustomLocation.Controller.Instance.FindClosestInRangeSelected(loc,
                                                                                                      Distance.
                                                                                                          FromNauticalMiles
                                                                                                          (1.0));
                            if (customloc == null) //  not found?
                            {
                                customloc =
                                    CustomLocation.Controller.Instance.FindClosestInRange(loc,
                                                                                          Distance.
                                                                                              FromNauticalMiles
                                                                                              (1));
                            }
                            break;
                        }

                        for (;
                             (customloc != null) == true;)
                        {
                            Waypoint newPoint = new Waypoint(Route);
                            newPoint.AssociateToCustomLocation(customloc);
                            // The waypoint becomes a take-off/landing point only when the stored
                            // location allows landing and the caller asked for landing.
                            // Non-short-circuit & gives the same result here because both operands
                            // are plain bools.
                            if (customloc.IsLanding & isLanding)
                            {
                                newPoint.IsTakeOffLocation = true;
                            }

                            if (addToEnd == true)
                            {
                                return (AppendRoutePoint(newPoint, triggerChangedEvent: true,
                                                         isFlyOver: isFlyOver));
                            }

                            return (InsertRoutePoint(newPoint, triggerChangedEvent: true,
                                                     isFlyOver: isFlyOver));
                        }

                        //	Match not found, use as geo-points
                        return (ProcessAddGeoPointInstruction(loc, addToEnd,
                                                              isFlyOver: isFlyOver));
                    }

                    Log.WarnLimited(StringTable.Lookup(52833),
                                    description);
                }
                catch (Exception err)
                {
                    Log.ErrorLimited(StringTable.Lookup(52913), description,
                                     err);
                }

                return (null);
        }


        public Waypoint ProcessAddNamedPointInstruction(string description,
														bool addToEnd)
		{
			bool isFlyOver = StripPlusPrefix(ref description);
			try
			{
					String[] items = description.Split('@');
					for (Waypoint newPoint = default(Waypoint);
						 (items.Length == 2) ==
						 true;)
					{
						var locParts = items[1].Split(',');
						if (locParts.Length != 2)
						{
							Log.WarnLimited(StringTable.Lookup(52833),
											description);
							break;
						}

						// These always-true loops only scope the coordinate and the name; the
						// innermost body returns on its first pass.
						for (Coordinate waypointLocation =
								 Coordinate.FromDegrees(Utilities.ParseDouble(locParts[0]),
														Utilities.ParseDouble(locParts[1]));
							 true;)
						{
							for (var pointName = items[0];
								 true;)
							{
								newPoint = new Waypoint(Route);
                                // The same text is passed for both name arguments of
                                // ConfigureAsNamedPoint.
                                newPoint.ConfigureAsNamedPoint(pointName, pointName, waypointLocation);
								if (true == addToEnd)
								{
									return (AppendRoutePoint(newPoint, triggerChangedEvent: true,
															 isFlyOver: isFlyOver));
								}

								return (InsertRoutePoint(newPoint, triggerChangedEvent: true,
														 isFlyOver: isFlyOver));
							}
						}
					}
				}
			catch (Exception err)
			{
				Log.ErrorLimited(StringTable.Lookup(53230), description,
								 err);
			}

			return (null);
		}

		/// <summary>
		/// Parses "lat,lon" like the geo-point string instruction, then flags the result as a
		/// direct-to insertion. The flag is set only if a waypoint was actually created.
		/// </summary>
		private Waypoint ProcessDirectToInstruction(string description,
													bool addToEnd)
		{
			bool isFlyOver = StripPlusPrefix(ref description);
			String[] slices = description.Split(','); //  ex: 37.8717, -122.2728
			if (slices.Length == 2)
			{
				Waypoint firstCoord =
					ProcessAddGeoPointInstruction(Coordinate.
						FromDegrees(Utilities.ParseDouble(slices[0]),
									Utilities.ParseDouble(slices[1])), addToEnd, isFlyOver);
				if (firstCoord != null)
				{
					firstCoord.IsDirectToInsertion = true;
				}

				return (firstCoord);
			}

			Log.Warn(StringTable.Lookup(52974), description);
			return (null);
		}

		/// <summary>
		/// Parses "lat,lon" into a coordinate and adds it as an unnamed geo point. Any other number
		/// of comma parts logs a warning and returns null.
		/// </summary>
		private Waypoint ProcessGeoPointStringInstruction(string description,
														  bool addToEnd)
		{
			bool isFlyOver = StripPlusPrefix(ref description);
			String[] slices = description.Split(',');
			if (slices.Length == 2)
			{
				Coordinate coord = Coordinate.FromDegrees(Utilities.ParseDouble(slices[0]),
														  Utilities.ParseDouble(slices[1]));
				return (ProcessAddGeoPointInstruction(coord, addToEnd, isFlyOver));
			}

			Log.Warn(StringTable.Lookup(52974), description);
			return (null);
		}

		/// <summary>
		/// Shared end step for coordinate-only waypoints, used by the custom-location fallback, the
		/// direct-to instruction and the geo-point string instruction.
		/// </summary>
		public Waypoint ProcessAddGeoPointInstruction(Coordinate coord,
													  bool addToEnd,
													  bool isFlyOver)
		{
			Waypoint newPoint = new Waypoint(Route, coord);
			if (addToEnd == true)
			{
				return (AppendRoutePoint(newPoint, triggerChangedEvent: true,
										 isFlyOver: isFlyOver));
			}

			return (InsertRoutePoint(newPoint, triggerChangedEvent: true,
									 isFlyOver: isFlyOver));
		}

		#endregion Routing instructions

		#region Import/Export

		/// <summary>
		/// A file name containing the looked-up text returns null before anything is read. The
		/// outer catch handles failures while loading the GPX file. The inner catch handles
		/// failures while converting it to waypoints, each with its own message. The route is
		/// cleared before the converted waypoints are added.
		/// </summary>
		public static FlightPlan LoadFromGpxFile(string gpxFileName)
		{
			if (gpxFileName.Contains(StringTable.Lookup(51502)) == true)
			{
				return (null);
			}

			FlightPlan newFlightPlan = new FlightPlan();
			try
			{
				GpxProcessor.gpxType gpx =
					GpxProcessor.LoadGpxFile(gpxFileName);
				try
				{
					WaypointList newWaypoints = GpxProcessor.GpxToWaypoints(gpx);
					newFlightPlan.ClearFlightPlan();

					newFlightPlan.Route.AddRange(newWaypoints);
					return (newFlightPlan);
				}
				catch (Exception)
				{
                    iMessageBox.ShowModal(AppState.MainForm, StringTable.Lookup(51511) + gpxFileName, StringTable.Lookup(43621), iMessageBox.Buttons.OK); //  there were no Waypoints found
                }
			}
			catch (Exception ex)
			{
				var sMsg = StringTable.Lookup(51557) + gpxFileName;
				// Only the first-level inner exception is checked; its message is appended only
				// when non-empty, and both loops exit after one pass.
				for (; ex.InnerException != null;)
				{
					for (; string.IsNullOrEmpty(ex.InnerException.Message) == false;)
					{
						sMsg = sMsg + StringTable.Lookup(51547) + ex.InnerException.Message + StringTable.Lookup(36853);
						break;
					}

					break;
				}
                iMessageBox.ShowModal(AppState.MainForm, sMsg, StringTable.Lookup(43621), iMessageBox.Buttons.OK);
            }

			return (null);
		}

		/// <summary>
		/// Reads the whole file into a string. If it contains the marker text, the file is re-read
		/// line by line and each line starting with the marker is replaced by another looked-up
		/// line before XML parsing. Points are taken from one XPath query, and a second query is
		/// used if the first finds nothing.
		/// </summary>
		public static FlightPlan LoadFromKmlFile(String fileName)
		{
		    System.IO.StringReader read = null;
			System.Xml.XmlDocument oXmlDoc = null;
			System.Xml.XmlNodeList pointsNodes = null;

			if (fileName.Contains(StringTable.Lookup(51502)) == true)
			{
				return (null);
			}

			FlightPlan newFlightPlan = new FlightPlan();
			try
			{
				String sFileLine;
				using (var oRead =
					new StreamReader(new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
				{
					sFileLine = oRead.ReadToEnd();
					for (; sFileLine.Contains(StringTable.Lookup(51551)) == true;)
					{
						var isFound = false;
						StringBuilder outputText = new StringBuilder(sFileLine.Length); //  over estimate
						// ReadToEnd has consumed the stream, so the position is reset. The
						// reader's buffer is also discarded so ReadLine restarts from the
						// beginning instead of from stale buffered state.
						oRead.BaseStream.Position = 0;
						oRead.DiscardBufferedData();
						sFileLine = oRead.ReadLine();
						if (sFileLine != null)
						{
							// Trims a byte-order-mark character so the first line can still match
							// the StartsWith test.
							sFileLine = sFileLine.TrimStart('\uFEFF');
						}
						while (sFileLine != null)
						{
							if (sFileLine.StartsWith(StringTable.Lookup(51551)) == true)
							{
								isFound = true;
								sFileLine = StringTable.Lookup(51627); //  placeholder
							}

							outputText.AppendLine(sFileLine);
							sFileLine = oRead.ReadLine();
						}

						// A warning is logged when the marker appeared in the text but no line
						// started with it; the rebuilt text is used either way.
						for (; isFound == false;)
						{
							Log.WarnLimited(StringTable.Lookup(51633));
							break;
						}

						sFileLine = outputText.ToString();
						break;
					}

					oRead.Close();
				}

				//  now parse the fileData by hand using NODE stuff versus serializer object
				read = new StringReader(sFileLine);
				oXmlDoc = new System.Xml.XmlDocument();
				// With a null resolver, the XmlDocument does not fetch external resources such as
				// DTDs referenced from the file.
				oXmlDoc.XmlResolver = null;
				oXmlDoc.Load(read);
				read.Dispose();
				oXmlDoc.SelectSingleNode(StringTable.Lookup(51662));
				pointsNodes = oXmlDoc.SelectNodes(StringTable.Lookup(51696));

				for (; pointsNodes.Count == 0;) //  this is the next possible way for KML
				{
					pointsNodes = oXmlDoc.SelectNodes(StringTable.Lookup(51233));
					break;
				}

				foreach (System.Xml.XmlNode aPointNode in pointsNodes)
				{
					// lat and lon start at 0. A point with no coordinate node or unparsable values
					// is skipped by the check below, as is any point lying exactly on the equator
					// or the prime meridian.
					var lat = 0.0;
					var lon = 0.0;
					var geoCoord = aPointNode.SelectSingleNode(StringTable.Lookup(51206));
					if (geoCoord != null)
					{
						String[] slices =
							geoCoord.InnerText.Split(',');
						if (slices.Length >= 2)
						{
							try
							{
								// KML order is longitude, latitude[, altitude]. Longitude and latitude
								// use the invariant culture, and the altitude is parsed only to check it.
								lon = double.Parse(slices[0], System.Globalization.CultureInfo.InvariantCulture);
								lat = double.Parse(slices[1], System.Globalization.CultureInfo.InvariantCulture);
								if (slices.Length >= 3)
								{
									double.Parse(slices[2]); //  altitude, not necessary
								}
							}
							catch (Exception oErr)
							{
								Log.Warn(StringTable.Lookup(51218),
										 geoCoord.InnerText, oErr.Message);
							}
						}
					}

					// The name attribute's text fills all four derived name values; a point
					// without it keeps the defaults from its coordinate constructor.
					var nameAttribute = aPointNode.Attributes[StringTable.Lookup(51321)];
					if (lat != 0 && lon != 0)
					{
						Waypoint newPoint = new Waypoint(newFlightPlan.Route,
														 Coordinate.
															 FromDegrees(lat, lon));
						if (nameAttribute != null)
						{
							newPoint.ManuallySetDerivedValues(nameAttribute.InnerText,
															  nameAttribute.InnerText,
															  nameAttribute.InnerText,
															  nameAttribute.InnerText);
						}

						newFlightPlan.Route.Add(newPoint);
					}
				}

				// The plan is named after the file name taken from the path.
				newFlightPlan.Name = Utilities.Paths.GetFileNameFromPath(fileName);
				return (newFlightPlan);
			}
			catch (Exception ex)
			{
				// Builds the error message the same way as the GPX loader, appending the first
				// inner exception's message when one exists.
				var sMsg = StringTable.Lookup(51324) + fileName;
				for (; ex.InnerException != null;)
				{
					for (; string.IsNullOrEmpty(ex.InnerException.Message) == false;)
					{
						sMsg = sMsg + StringTable.Lookup(51547) + ex.InnerException.Message + StringTable.Lookup(36853);
						break;
					}

					break;
				}

                iMessageBox.ShowModal(AppState.MainForm, sMsg, StringTable.Lookup(43621), iMessageBox.Buttons.OK);
            }

			return (null);
		}
		#endregion Import/Export

        /// <summary>
        /// Creates the XmlSerializer for FlightPlan on first access and caches it in
        /// planSerializer, because building one per call is costly.
        /// </summary>
        public static System.Xml.Serialization.XmlSerializer Serializer
        {
            get
            {

                for (; planSerializer == null == true;)
                {
                    planSerializer = new System.Xml.Serialization.XmlSerializer(typeof(FlightPlan));
                    break;
                }
                return planSerializer;
            }
        }
        #region Live-Updating to a FlightPlan shared from a related device

        /// <summary>
        /// Clears the source device and DataSharing.Last_PlanText only when no auto-update is in
        /// progress and a source device is set, logging that device first. Otherwise the method
        /// does nothing.
        /// </summary>
        public static void StopAutoAcceptingFlightPlan()
        {
            for (; IsAutoUpdatingToSharedFlightPlanInProgress == false;)
            {
                for (; SharedFlightPlanSourceDevice != null;)
                {
                    Log.Info(StringTable.Lookup(51378), SharedFlightPlanSourceDevice);

                    SharedFlightPlanSourceDevice = null;
                    DataSharing.Last_PlanText = null;
                    break;
                }

                break;
            }
        }

        /// <summary>
        /// Returns true when the given code equals the device whose shared plan is currently
        /// followed.
        /// </summary>
        public static bool IsAcceptingSharedPlanChanges(String devIdCode)
        {
            return SharedFlightPlanSourceDevice == devIdCode;
        }

        #endregion Live-Updating to a FlightPlan shared from a related device

        #region Live-Rejecting shared FlightPlans from a related device

        /// <summary>
        /// An empty rejection list answers false before Contains is called.
        /// </summary>
        public static bool IsRejectingSharedPlan(String devCodeId)
        {
            return (SharedPlanRejectionList.Count > 0 && SharedPlanRejectionList.Contains(devCodeId));
        }

        /// <summary>
        /// The code is added only when absent, so each device appears at most once in the rejection
        /// list.
        /// </summary>
        public static void RejectPlansFromDevice(String devIDcode)
        {
            for (; !SharedPlanRejectionList.Contains(devIDcode) == true;)
            {
                SharedPlanRejectionList.Add(devIDcode);
                break;
            }
        }

        #endregion Live-Rejecting shared FlightPlans from a related device
    }
}
