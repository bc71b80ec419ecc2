/*
 * Classifies a waypoint by its type info (airport, custom location, geo) and by its role in the
 * route (takeoff, landing, or one of several pseudo-waypoint kinds), and manages its target
 * altitude. The stored altitude lives in ArrivalAltitude through _TargetAltitudeSet.
 * TargetAltitude adds a lazily inherited DepartureAltitude for takeoff locations. Setting
 * TargetAltitude clears DepartureAltitude and IsOptimizedTargetAltitude, then calls
 * SetDerivedValues. Reading a takeoff altitude can set IsLabelOverridden, which tells
 * AltitudeChangeDescription to rebuild ShortLabel on its next read.
 */
using System;

using static lorriRo.ArincDB;

using lorriRo.Data;

namespace lorriRo
{
	public partial class Waypoint
	{
		/// <summary>
		/// True only when the path element constrains altitude and belongs to an approach plate. An
		/// altitude-bearing element on any other plate type gives false here but true for
		/// IsTargetAltitudeSpecifiedByPathElement.
		/// </summary>
		public bool IsTargetAltitudeSpecifiedByApproachElement
		{
			get
			{
				IPathElement pathElement = PathElement;
				if (pathElement != null && pathElement.SpecifiesAltitude)
				{
					return pathElement.PlateType == Charts.Type.Approach;
				}
				return false;
			}
		}

		public bool IsTargetAltitudeSpecifiedByPathElement
		{
			get
			{
				IPathElement pathElement = PathElement;
				return pathElement != null && pathElement.SpecifiesAltitude;
			}
		}

		/// <summary>
		/// Optimization is blocked only when the procedure pins the altitude, meaning the minimum
		/// is set and equals the maximum. For example, min 3000 and max 3000 gives false, while min
		/// 3000 and max 5000 gives true. A missing element or a null minimum gives true.
		/// </summary>
		public bool CanOptimizeTargetAltitude
		{
			get
			{
				if (ProcedureElement == null)
				{
					return true;
				}
				Altitude min = ProcedureElement.GetMinimumAltitude();
				if (min.IsNull)
				{
					return true;
				}
				return min != ProcedureElement.GetMaximumAltitude();
			}
		}

		/// <summary>
		/// Counts as customized when the set altitude differs from the inherited one by more than
		/// 10 ft: 5005 against 5000 is not customized, 5020 is. If the inherited altitude is
		/// invalid, any valid set altitude counts. Index 0 and non-procedural waypoints give false.
		/// </summary>
		public bool IsProceduralAltitudeCustomized
		{
			get
			{
				if (ProcedureElement == null || Index <= 0)
				{
					return false;
				}
				Altitude targetAltitudeSet = this._TargetAltitudeSet;
				Altitude inheritedAltitude = ProcedureElement.GetInheritedAltitude();
				if (inheritedAltitude.IsValid && targetAltitudeSet.IsValid)
				{
					return Math.Abs(targetAltitudeSet.Feet - inheritedAltitude.Feet) > 10;
				}
				return this._TargetAltitudeSet.IsValid;
			}
		}

		public Waypoint.WaypointType Type
		{
			get
			{
				return (this.typeInfo != null ? this.typeInfo.Type : Waypoint.WaypointType.None);
			}
		}

		public bool IsLanding
		{
			get
			{
				return (!IsAirportLanding ? 0 : 1) != 0 || IsCustomLanding;
			}
		}

		public bool IsAirportLanding
		{
			get
			{
				// An airport waypoint counts as a landing only when it is not the takeoff
				// location.
				return !IsTakeOffLocation && Type == Waypoint.WaypointType.Airport;
			}
		}

		public bool HasAssociatedAirport
		{
			get
			{
				return Type == Waypoint.WaypointType.Airport;
			}
		}

		/// <summary>
		/// Airports can always be landed at; other waypoints only when they are a custom landing or
		/// the takeoff location.
		/// </summary>
		public bool CanLandHere
		{
			get
			{
				bool hasAssociatedAirport = HasAssociatedAirport;
				if (!hasAssociatedAirport)
				{
					return IsCustomLanding || IsTakeOffLocation;
				}
				else
				{
					return true;
				}
			}
		}

		public bool IsCustomLanding
		{
			get
			{
				if (Type == Waypoint.WaypointType.Custom)
				{
					Waypoint.WaypointTypeInfo.CustomLocationWaypointInfo customLocationWaypointInfo = TypeInfo as Waypoint.WaypointTypeInfo.CustomLocationWaypointInfo;
					return customLocationWaypointInfo == null ? false : customLocationWaypointInfo.IsLanding;
				}
				else
				{
					return false;
				}
			}
		}

		public lorriRo.Data.CustomLocation GetAssociatedCustomLocation()
		{
			Waypoint.WaypointTypeInfo.CustomLocationWaypointInfo customLocationWaypointInfo = TypeInfo as Waypoint.WaypointTypeInfo.CustomLocationWaypointInfo;
			return (customLocationWaypointInfo != null ? customLocationWaypointInfo.CustomLocation : null);
		}

		/// <summary>
		/// Looks up the waypoint's own airport info first. If allowInheritance is true and there is
		/// none, it uses the airport of the owning procedure. Failing that, a custom landing yields
		/// its location's fake airport, and anything else yields Airport.Header.Null.
		/// </summary>
		public Airport.Header GetAssociatedAirport(bool allowInheritance)
		{
			Waypoint.WaypointTypeInfo.AirportWaypointInfo airportWaypointInfo = this.typeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
			if (allowInheritance && airportWaypointInfo == null)
			{
				if (ProcedureOwner != null)
				{
					Waypoint ownerAirport = ProcedureOwner.Airport;
					if (ownerAirport != null)
					{
						airportWaypointInfo = ownerAirport.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
					}
				}
			}
			if (airportWaypointInfo != null)
			{
				return airportWaypointInfo.Airport;
			}
			else
			{
				if (IsCustomLanding)
				{
					return GetAssociatedCustomLocation().GetFakeAirport();
				}
				else
				{
					return Airport.Header.Null;
				}
			}
		}

		/// <summary>
		/// Stored in the IsAnalysisPending member, so the two names read and write the same state.
		/// </summary>
		public bool IsTakeOffEndPoint
		{
			get
			{
				return this.IsAnalysisPending;
			}
			private set
			{
				this.IsAnalysisPending = value;
			}
		}

		/// <summary>
		/// True if the waypoint is any of a takeoff end point, direct-to insertion, turn end point
		/// or procedural insertion. IsProceduralPseudoWaypoint checks the same set without
		/// direct-to insertion.
		/// </summary>
		public bool IsNonProceduralPseudoWaypoint
		{
			get
			{
				if (!this.IsTakeOffEndPoint && !this.IsDirectToInsertion)
				{
					if (!this.IsTurnEndPoint)
					{
						return this.IsProceduralInsertion;
					}
				}
				return true;
			}
		}

		public bool IsPseudoWaypoint
		{
			get
			{
				return IsNonProceduralPseudoWaypoint;
			}
		}

		public bool IsProceduralPseudoWaypoint
		{
			get
			{
				if (!this.IsTakeOffEndPoint)
				{
					if (!this.IsTurnEndPoint)
					{
						return IsProceduralInsertion;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Dynamic turn end points and procedural insertions always move with the route. Otherwise
		/// the procedure element decides, unless the user has customized the procedural location.
		/// </summary>
		public bool HasDynamicLocation
		{
			get
			{
				if (IsTurnEndPoint && !IsNonDynamicTurnEndPoint)
				{
					return true;
				}
				if (!IsProceduralInsertion)
				{
					if (ProcedureElement != null && ProcedureElement.HasDynamicLocation)
					{
						return !IsProceduralLocationCustomized;
					}
					else
					{
						return false;
					}
				}
				return true;
			}
		}

		public bool IsProceduralRunway
		{
			get
			{
				return ProcedureElement != null && ProcedureElement.IsRunway;
			}
		}

		/// <summary>
		/// Shares storage with FlagBits.
		/// </summary>
		public ushort ProcedureElementSeqNumber
		{
			get
			{
				return this.FlagBits;
			}
			set
			{
				this.FlagBits = value;
			}
		}

		/// <summary>
		/// The IsRouteDirty member carries an explicit takeoff marker. The first waypoint is always
		/// a takeoff location. The last one counts only when its set altitude equals the ground
		/// elevation.
		/// </summary>
		public bool IsTakeOffLocation
		{
			get
			{
				if (this.IsRouteDirty)
				{
					return true;
				}
				if (this == Route.FirstWaypoint)
				{
					return true;
				}
				if (this != Route.LastWaypoint)
				{
					return false;
				}
				Altitude targetAltitudeSet = _TargetAltitudeSet;
				if (!targetAltitudeSet.IsValid)
				{
					return false;
				}
				return targetAltitudeSet.Feet == GroundElevation.Feet;
			}
			set
			{
				// Setting the current value does nothing, which avoids clearing
				// WasLandingDefaulted and unloading procedures needlessly.
				if (this.IsRouteDirty == value)
				{
					return;
				}
				this.IsRouteDirty = value;
				this.WasLandingDefaulted = false;
				if (this.IsRouteDirty)
				{
					return;
				}
				Waypoint.WaypointTypeInfo.AirportWaypointInfo airportTypeInfo = this.AirportTypeInfo;
				if (airportTypeInfo == null)
				{
					return;
				}
				bool unloaded = false;
				// Clearing the takeoff role on an airport unloads all its loaded procedures. The
				// route data is refreshed once afterwards, and only if something was unloaded.
				foreach (ILoadedProcedure loadedProcedure in airportTypeInfo.LoadedProcedures)
				{
					unloaded = true;
					loadedProcedure.UnloadFromFlightPlan(StringTable.Lookup(50237), false);
				}
				if (unloaded)
				{
					Route.UpdateRouteData();
				}
			}
		}

		public bool IsFuelStop
		{
			get
			{
				// The first waypoint (Index 0) is a fuel stop whatever the stored flag says. The
				// setter writes the IsSegmentCountStale member.
				return this.Index == 0 || this.IsSegmentCountStale;
			}
			set
			{
				this.IsSegmentCountStale = value;
			}
		}

		public Waypoint TakeOffEndPoint
		{
			get
			{
				// Stored in the PreviousCheckpoint member.
				return this.PreviousCheckpoint;
			}
			internal set
			{
				this.PreviousCheckpoint = value;
			}
		}

		public bool IsAssociatedWithLandmark
		{
			get
			{
				// Any typed waypoint other than Geo counts as a landmark. Null type info does not.
				return this.typeInfo != null && this.typeInfo.Type != Waypoint.WaypointType.Geo;
			}
		}

		/// <summary>
		/// Assigns the location directly, unlike SetTypeInfoAndDeriveValues, which recomputes
		/// derived values from the new info.
		/// </summary>
		private void SetTypeInfoAndLocation(Waypoint.WaypointTypeInfo info, Coordinate location)
		{
			this.typeInfo = info;
			this.Location = location;
		}

		private void SetTypeInfoAndDeriveValues(Waypoint.WaypointTypeInfo info)
		{
			this.typeInfo = info;
			SetDerivedValues();
		}

		public Waypoint.WaypointTypeInfo TypeInfo
		{
			get
			{
				return this.typeInfo;
			}
		}

		public Waypoint.WaypointTypeInfo.AirportWaypointInfo AirportTypeInfo
		{
			get
			{
				return typeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
			}
		}

		public string DisplayName
		{
			get
			{
				return displayName;
			}
			set
			{
				if (this.displayName != value)
				{
					this.displayName = value;
				}
			}
		}

		public string AltitudeChangeDescription
		{
			get
			{
				// The label is rebuilt only when IsLabelOverridden is set, for example by the
				// TargetAltitude getter. Clearing the flag first makes later reads return the
				// cached ShortLabel.
				if (this.IsLabelOverridden)
				{
					this.IsLabelOverridden = false;
					Altitude altitude = this.TargetAltitude;
					if (!altitude.IsValid)
					{
						ShortLabel = null;
					}
					else
					{
						// The first waypoint always shows its altitude, and a last waypoint that
						// is an airport landing never does. Any other waypoint shows it when the
						// previous actual altitude is valid and either differs from its own (4500
						// then 5500 shows, 4500 then 4500 does not) or the waypoint is last.
						bool showChange = this == Route.FirstWaypoint;
						if (!showChange && !(this == Route.LastWaypoint && this.IsAirportLanding))
						{
							Altitude previousAltitude = this.Route.GetActualWaypointAltitude(this.PreviousWaypoint);
							if (previousAltitude.IsValid)
							{
								showChange = previousAltitude != this.TargetAltitude || this == Route.LastWaypoint;
							}
						}
						if (showChange)
						{
							ShortLabel = StringTable.Lookup(44544) + this.TargetAltitude.Feet.ToString() + StringTable.Lookup(15724);
						}
						else
						{
							ShortLabel = null;
						}
					}
				}
				return ShortLabel;
			}
		}

		public int Index
		{
			get
			{
				// Index and UserIndex are backed by SegmentIndexCache and SubSegmentIndexCache and
				// are written only from inside the assembly.
				return this.SegmentIndexCache;
			}
			internal set
			{
				this.SegmentIndexCache = value;
			}
		}

		public int UserIndex
		{
			get
			{
				return this.SubSegmentIndexCache;
			}
			internal set
			{
				this.SubSegmentIndexCache = value;
			}
		}

		/// <summary>
		/// A null altitude falls back to the target altitude of the waypoint the route reports as
		/// inheritance source. It stays null if there is none.
		/// </summary>
		public Altitude GetTargetAltitude()
		{
			Altitude targetAltitude = this.TargetAltitude;
			if (targetAltitude.IsNull)
			{
				Waypoint waypoint = Route.GetInheritedWaypointAltitude(this, true);
				if (waypoint != null)
				{
					targetAltitude = waypoint.TargetAltitude;
				}
			}
			return targetAltitude;
		}

		public Altitude SetOptimizedTargetAltitude(Altitude targetAltitude)
		{
			IPathElement pathElement = PathElement;
			// Clamps into the path element's limits, checking the maximum first. For example, 9000
			// with a valid max of 8000 becomes 8000. The feet are then passed through
			// FlightPlan.GetLowestFRAltitudeFt.
			if (pathElement != null && pathElement.SpecifiesAltitude)
			{
				Altitude maximumAltitude = pathElement.GetMaximumAltitude();
				Altitude minimumAltitude = pathElement.GetMinimumAltitude();
				if (maximumAltitude.IsValid && targetAltitude > maximumAltitude)
				{
					targetAltitude = maximumAltitude;
				}
				else if (minimumAltitude.IsValid && targetAltitude < minimumAltitude)
				{
					targetAltitude = minimumAltitude;
				}
				targetAltitude.Feet = FlightPlan.GetLowestFRAltitudeFt(targetAltitude.Feet, this);
			}
			this.TargetAltitude = targetAltitude;
			// Set after the assignment because the TargetAltitude setter clears this flag.
			this.IsOptimizedTargetAltitude = true;
			return targetAltitude;
		}

		/// <summary>
		/// A duplicate is the previous or next real waypoint with the same short name, a location
		/// within the 0x8000 tolerance of IsNearTo, and the same takeoff status. The previous
		/// neighbour is checked first.
		/// </summary>
		public Waypoint GetAdjacentDuplicate()
		{
			Waypoint previousWaypoint = PreviousRealWaypoint;
			if (previousWaypoint != null && previousWaypoint.ObjectShortName == ObjectShortName)
			{
				Coordinate adjacentLocation = this.Location;
				if (adjacentLocation.IsNearTo(previousWaypoint.Location, 0x8000) && IsTakeOffLocation == previousWaypoint.IsTakeOffLocation)
				{
					return previousWaypoint;
				}
			}
			Waypoint nextWaypoint = NextRealWaypoint;
			if (nextWaypoint != null && nextWaypoint.ObjectShortName == ObjectShortName)
			{
				Coordinate adjacentLocation = this.Location;
				if (adjacentLocation.IsNearTo(nextWaypoint.Location, 0x8000) && IsTakeOffLocation == nextWaypoint.IsTakeOffLocation)
				{
					return nextWaypoint;
				}
			}
			return null;
		}

		public void UserSetTargetAltitude(Altitude newAlt)
		{
			TargetAltitude = newAlt;
			// Keeps a duplicate neighbour's altitude in step with this one.
			Waypoint adjacentDuplicate = GetAdjacentDuplicate();
			if (adjacentDuplicate != null)
			{
				adjacentDuplicate.TargetAltitude = newAlt;
			}
		}

		public Altitude NextLegAltitude
		{
			set
			{
				TargetAltitude = value;
			}
		}

		public Altitude TargetAltitude
		{
			get
			{
				Altitude b = _TargetAltitudeSet;
				// A takeoff location with no set altitude uses DepartureAltitude. It is filled
				// once from the route's inherited altitude source, unless every route altitude is
				// null, and IsLabelOverridden is flagged so the description is rebuilt.
				if (b.IsNull && IsTakeOffLocation)
				{
					if (DepartureAltitude.IsNull && !Route.AreAllAltitudesNull())
					{
						Waypoint c = Route.GetInheritedWaypointAltitude(this, false);
						if (c != null && c != this)
						{
							DepartureAltitude = c.TargetAltitude;
						}
						this.IsLabelOverridden = true;
					}
					return DepartureAltitude;
				}
				return _TargetAltitudeSet;
			}
			set
			{
				if (this._TargetAltitudeSet != value)
				{
					// A changed value is dropped when the plan ignores all altitudes, and the
					// method returns before the resets below. Assigning the current value still
					// runs the resets.
					if (Route != null && Route.Plan != null && Route.Plan.IsIgnoringAllAltitudes)
					{
						return;
					}
					_TargetAltitudeSet = value;
				}
				IsOptimizedTargetAltitude = false;
				DepartureAltitude = Altitude.Null;
				SetDerivedValues();
			}
		}

		public Altitude _TargetAltitudeSet
		{
			get
			{
				return ArrivalAltitude;
			}
			set
			{
				// Valid values below -1000 ft are stored as Altitude.Null. A valid value on a
				// waypoint that is not a takeoff end point records it as
				// LastAltitudeAdjustedWaypoint.
				if (value.IsValid && value.Feet < -1000)
				{
					value = Altitude.Null;
				}

				ArrivalAltitude = value;
				if (value.IsValid && !IsTakeOffEndPoint)
				{
					LastAltitudeAdjustedWaypoint = this;
				}
			}
		}

		public Altitude ExpectedAltitude
		{
			get
			{
				// A grounded waypoint reports its ground elevation; otherwise the climb target.
				// The setter writes only when the raw feet differ.
				if (!IsGrounded)
				{
					return ClimbTargetAltitude;
				}
				return GroundElevation;
			}
			set
			{
				if (!(ClimbTargetAltitude._Feet == value._Feet))
				{
					ClimbTargetAltitude = value;
				}
			}
		}
	}
}
