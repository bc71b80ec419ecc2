/*
 * Base class for route profiles that combine terrain, obstructions and airspaces along a sampled
 * path. Update checks DetermineIsDirty and then OnUpdate, in which the subclass prepares its
 * sample provider and calls _Update. _Update fills the elevations, resets and reruns the
 * obstruction and airspace queries over the subclass's legs, and then adjusts stadium TFRs. The
 * static constructor creates a projection instance and a flight-plan instance, both with 200
 * samples, and GetExisting returns them. Exceptions inside Update are logged and reported as
 * false.
 */
using System;
using System.Collections.Generic;
using static lorriRo.Map;

namespace lorriRo
{
	public abstract partial class RouteData : IDisposable
	{
		#region Statics
		/// <summary>
		/// The defaults must be assigned before the instances are built, because
		/// RouteData_CurrentProjection's field initializer reads DefaultPaddingSampleCount; built
		/// first, it would see 0.
		/// </summary>
		static RouteData()
		{
			DefaultPaddingSampleCount = 20;
			AltitudeBufferWarn = Altitude.FromFeet(500);
			AltitudeBufferInform = Altitude.FromFeet(1000);
			DefaultMinutesPerFuelStop = 30;
			existingRouteData = new List<RouteData>();
			existingRouteData.Add(new RouteData_CurrentProjection(LowResolutionSampleCount));
			existingRouteData.Add(new RouteData_FlightPlan(LowResolutionSampleCount));
		}
		#endregion

		#region Constants
		public const int LowResolutionSampleCount = 200;
		#endregion

		#region Static Fields
		public static int DefaultPaddingSampleCount;
		public static Altitude AltitudeBufferWarn;
		public static Altitude AltitudeBufferInform;
		public static int DefaultMinutesPerFuelStop;
		#endregion

		#region Static Methods
		public static RouteData GetExisting(RouteType type) { return GetExisting(type, 0); }
		/// <summary>
		/// A sampleCount of 0 matches any instance of the type. The first match in creation order
		/// wins, and null is returned after logging when none matches.
		/// </summary>
		public static RouteData GetExisting(RouteType type, int sampleCount) {
			foreach (RouteData rd in existingRouteData) {
				if (rd.Type == type) {
					if (sampleCount == 0) {
						return rd;
					} else {
						if (sampleCount == rd.SampleCount) {
							return rd;
						}
					}
				}
			}

			Log.Error("Failed to find existing RouteData object by type {0}, w/ sampleCount = {1}", type, sampleCount);
			return null;
		}

        private static List<RouteData> existingRouteData;
		#endregion

		#region Object Methods
		public Distance DistanceCovered {
			get {
				return distanceCovered;
			}
			set {
				distanceCovered = value;
				// Example: 25 NM is about 151900 ft, which over 199 gaps gives samples about 763
				// ft apart.
				SampleSpacing = Distance.FromFeet(distanceCovered.FeetDouble / (SampleCount - 1));
			}
		}

		public Distance SampleSpacing {
			get {
				return sampleSpacing;
			}
			private set {
				sampleSpacing = value;
			}
		}

		public readonly RouteType	          Type;
		public readonly int		              SampleCount;

		public readonly ElevationData         Elevations;
		public readonly AirspaceQuery         Airspaces;
		public readonly ObstructionQuery      Obstructions;
		public          Altitude	    MaxElevation;
		public          Altitude              MinElevation;

		private Distance distanceCovered;
		private Distance sampleSpacing;
		public bool IsDirty;
		public readonly bool AreThresholdsVariable;
		private Time lastUpdateTime;

		/// <summary>
		/// Only the flight plan's thresholds vary per sample (its SafeElevations); the projection
		/// uses one pair for the whole path.
		/// </summary>
		protected RouteData(RouteType type, int sampleCount) {
			Type = type;
			SampleCount = sampleCount;
			AreThresholdsVariable = type == RouteType.FlightPlan;
			Elevations = new ElevationData(this, Waypoint.UseFilteredElevationData);
			Airspaces = new AirspaceQuery();
			Obstructions = new ObstructionQuery();
		}

		public void Dispose() {
			OnDisposed();
		}
		#endregion

		#region Virtual Object Methods
		/// <summary>
		/// Updates when the time since the last update is not below the interval.
		/// </summary>
		public void EnsureUpdatedRecently(Time maxUpdateInterval) {
			if (!(Time.ApplicationTime - lastUpdateTime < maxUpdateInterval)) {
				Update();
			}
		}

		public bool Update() { return Update(false); }
		/// <summary>
		/// A forced update skips the dirty check, and a clean, non-forced update returns true
		/// without work. IsDirty is cleared and the time stamped even when OnUpdate returns false,
		/// but not when it throws.
		/// </summary>
		public bool Update(bool forced) {
			try {
				if (!forced) {
					DetermineIsDirty();

					if (!IsDirty) {
						return true;
					}
				}

				bool updated = OnUpdate();
				IsDirty = false;
				lastUpdateTime = Time.ApplicationTime;
				return updated;
			} catch (Exception ex) {
				Log.ErrorLimited("RouteData.Update() barfed: {0}", ex);
			}

			return false;
		}

		protected virtual void OnDisposed() {}

		protected abstract bool OnUpdate();

		protected virtual void DetermineIsDirty() {}

		public abstract IRouteSamplesProvider RoutePoints { get; }
		public abstract void GetElevationThresholds(int sampleNumber, out Altitude criticalElevation, out Altitude warningElevation);
		#endregion

		#region Object Methods

		/// <summary>
		/// Elevations come first because they yield the end coordinate of the query. Both queries
		/// are reset before any leg is added, since their results build up across legs, and the
		/// airspace list is flattened only after all legs. MinElevation and MaxElevation are only
		/// ever widened here.
		/// </summary>
		protected bool _Update(IRouteSamplesProvider routePoints, short[] safeElevations, WaypointList route) {
			Waypoint endWP = null;
			if (route != null) {
				endWP = route.LastWaypoint;
			}
			Coordinate coordinate = Elevations.UpdateMaxElevations(routePoints, safeElevations, route, endWP);

			if (Elevations.MinElevation < MinElevation) {
				MinElevation = Elevations.MinElevation;
			}

			if (Elevations.MaxElevation > MaxElevation) {
				MaxElevation = Elevations.MaxElevation;
			}

			Airspaces.ResetQuery();
			Obstructions.ResetQuery();

			_QueryForObstructionsAndAirspaces(routePoints.StartLocation, coordinate);

			Airspaces.OnFullQueryCompleted();

			// Stadium TFRs without an upper altitude get 3000 ft AGL, written onto the airspace
			// object itself, so the change persists past this update.
			foreach (var entry in Airspaces.List) {
				if (entry.LayerType == VectorLayer.Type.TFRStadium) {
					Airspace airspace = entry.Airspace as Airspace;

					if (airspace.HighAltitudeType == Airspace.AltitudeType.None) {
						airspace.HighAltitudeType = Airspace.AltitudeType.SpecifiedInFeetAGL;
						airspace.HighAltitude = Altitude.FromFeet(3000);
					}
				}
			}

			return true;
		}

		protected abstract void _QueryForObstructionsAndAirspaces(Coordinate projectionStart, Coordinate projectionEnd);

		/// <summary>
		/// One calculator serves both queries; beyond-endpoint matching is switched on only after
		/// the airspace query, so it applies to obstructions alone.
		/// </summary>
		protected void _QueryLineForObstructionsAndAirspaces(Coordinate lineStart, Coordinate lineEnd, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan) {
			const int maxUnitsFromLine = 15360;
			MathUtil.DistanceFromLineCalculator dfl = new MathUtil.DistanceFromLineCalculator(lineStart, lineEnd, Coordinate1.FromBaseUnits(maxUnitsFromLine), true);
			Airspaces.Query(dfl, normalizedStartDistance, normalizedDistanceSpan);
			dfl.QueryBeyondEndpoints = true;
			Obstructions.Query(dfl, Coordinate1.FromBaseUnits(maxUnitsFromLine), normalizedStartDistance, normalizedDistanceSpan);
		}
		#endregion

		#region AirspaceQuery
		/// <summary>
		/// Gathers the airspaces crossed by route legs, grouped by layer type in SortedAirspaces
		/// and flattened into List in layer-type order once a full query completes.
		/// </summary>
		public class AirspaceQuery
		{
			#region Object Methods
			/// <summary>
			/// List is cleared under Lock, while SortedAirspaces and MaxAirspaceElevation are reset
			/// without it.
			/// </summary>
			public void ResetQuery() {
				lorriRo.Lock.Execute(Lock, "AirspaceQuery.Reset", _resetQueryNoLock);
				SortedAirspaces.Clear();
				MaxAirspaceElevation = Altitude.MinimumAltitude;
			}

			public void OnFullQueryCompleted() {
				if (SortedAirspaces.Count > 0) {
					lorriRo.Lock.Execute(Lock, "Airspaces.OnFullQueryCompleted.NoLock", _queryCompletedNoLock);
				}
			}

			public void Query(MathUtil.DistanceFromLineCalculator dfl, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan) {
				//--- Get them from the vector layers
				//---

				var results = lorriRo.Data.MetaDataResult.ListSet.GetMetaData(dfl, VectorLayer.AirspaceLayers);

				foreach (var routeLayers in results.ResultsSet) {
					if (routeLayers.Count == 0) {
						continue;
					}

					// A layer is skipped when its first result's shape is normal.
					if (routeLayers.Results[0].Shape.IsNormal) {
						continue;
					}

					foreach (var metaData in routeLayers.Results) {
						GeoShape shape = metaData.Shape;
						GeoShape.IAirspace airspace = shape as GeoShape.IAirspace;
						
						if (airspace == null) {
							continue;
						}

						Airspace.TFR tfr = airspace as Airspace.TFR;
						if (tfr != null) {
							if (!tfr.IsActiveNow) {
								continue;
							}
						}

						bool isInside = false;
						bool intersects = false;
						intersectionDistances.Clear();
						{
							foreach (GeoShape.Part part in shape.Parts) {
								var points = part.Points;

								// Starting from the last point tests the edge that closes the
								// polygon and primes isInside before the loop.
								Coordinate p2 = points[points.Length - 1];
								dfl.IsLineIntersection(p2, ref isInside);

								for (int i = 0; i < points.Length; ++i) {
									Coordinate p1 = points[i];

									if (dfl.IsLineIntersection(p1, ref isInside)) {
										intersects = true;
										_addIntersection(dfl, p1, p2);
									}

									p2 = p1;
								}
							}

							// Distances gathered from all parts of the shape form one set of entry
							// and exit points for this airspace.
							if (intersects) {
								AddQueryResults(airspace, routeLayers, normalizedStartDistance, normalizedDistanceSpan);
							}
						}
					}
				}

				DebugTimer.SetEventResult("ASQ", List.Count);
			}

			private void _addIntersection(MathUtil.DistanceFromLineCalculator dfl, Coordinate point, Coordinate prevPoint) {
				IntegerFloats.Scalar10 isect;
				IntegerFloats.Scalar10 distance = dfl.FindIntersectionWithLineSegment(prevPoint, point, out isect);

				int distBU = distance._Units;
				// Equal distances are nudged up one unit so each is kept; two crossings at 300
				// become keys 300 and 301.
				while (intersectionDistances.ContainsKey(distBU)) {
					++distBU;
				}

				intersectionDistances.Add(distBU, distance);
			}

			private void AddQueryResults(GeoShape.IAirspace airspace, lorriRo.Data.MetaDataResult.List resultsLayer, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan) {
				var entry = new AirspaceEntry(airspace, resultsLayer.Layer.LayerType);

				MapLayers.LineShapeSectorLayer lineShapeLayer = resultsLayer.Layer as MapLayers.LineShapeSectorLayer;
				entry.drawColor = (lineShapeLayer == null) ? ColorPalette.BlueDarker : lineShapeLayer.FillBrush;
				entry.IsVisible = (lineShapeLayer == null) || (lineShapeLayer.DrawMode != MapLayers.LineShapeSectorLayer.ShadeMode.None);

				if (resultsLayer.Layer.LayerType == VectorLayer.Type.TFRs) {
					Airspace.TFR tfr = airspace as Airspace.TFR;
					
					if (tfr != null) {
						if (!tfr.IsActiveNow) {
							entry.drawColor = DefaultPendingAirspaceColor;
						}
					}
				}

				//--- Calc entry/exit distances.
				//---
				//---
				if ((intersectionDistances.Count % 2) != 0) {
					int isects = intersectionDistances.Count;

					Log.Warn("A / pts == {0}  A == {1}", isects, airspace);

					if (isects == 1) {
						return;
					}

					while (intersectionDistances.Count > 2) {
						intersectionDistances.RemoveAt(1);
					}
				}

				// The sorted crossings are paired in order as entry then exit, so 4 crossings give
				// two pairs.
				int intersectionCount = intersectionDistances.Count >> 1;
				entry.Intersections = new List<AirspaceEntry.IntersectionDistancePair>(intersectionCount);

				IList<IntegerFloats.Scalar10> distances = intersectionDistances.Values;
				int distanceIndex = 0;

				for (int i = 0; i < intersectionCount; ++i) {
					AirspaceEntry.IntersectionDistancePair pair = new AirspaceEntry.IntersectionDistancePair();

					pair.NormalizedEntryDistance = distances[distanceIndex++];
					pair.NormalizedExitDistance = distances[distanceIndex++];

					// Once an entry lies past the leg end, the later pairs do too, because the
					// distances are sorted.
					if (pair.NormalizedEntryDistance._Units > 1024) {
						break;
					}

					if (normalizedDistanceSpan._Units != 1024) {
						if (!pair.TransformDistances(normalizedStartDistance, normalizedDistanceSpan)) {
							continue;
						}
					}

					entry.Intersections.Add(pair);
				}

				if (entry.Intersections.Count > 0) {
					// An unlimited top (MaximumAltitude) never raises MaxAirspaceElevation.
					if ((entry.HighAltitudeType & Airspace.AltitudeType.SpecifiedInFeet) != 0) {
						Altitude maxMSL = entry.MaxMSL;
						if (maxMSL > MaxAirspaceElevation) {
							if (maxMSL != Altitude.MaximumAltitude) {
								MaxAirspaceElevation = maxMSL;
							}
						}
					}

					List<AirspaceEntry> list;
					if (!SortedAirspaces.TryGetValue(entry.LayerType, out list)) {
						list = new List<AirspaceEntry>(8);
						SortedAirspaces.Add(entry.LayerType, list);
					}

					list.Add(entry);
				}
			}

			public class AirspaceEntry : IEquivalence
			{
				#region Object Methods
				public struct IntersectionDistancePair
				{
					public IntegerFloats.Scalar10 NormalizedEntryDistance;
					public IntegerFloats.Scalar10 NormalizedExitDistance;

					public override string ToString() {
						return "{ Entry: " + NormalizedEntryDistance + ", Exit: " + NormalizedExitDistance + " }";
					}

					/// <summary>
					/// A pair lying wholly behind the leg start (entry before -64, exit before 0)
					/// is rejected. Otherwise both ends are clamped to -64..1088 and mapped into
					/// route units. For example, start 512, span 256 and entry -100 clamp to -64,
					/// giving 512 + (-64 * 256 &gt;&gt; 10) = 496.
					/// </summary>
					public bool TransformDistances(IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan) {
						int startU1024 = normalizedStartDistance._Units;
						int distU1024 = normalizedDistanceSpan._Units;

						if (NormalizedEntryDistance._Units < -64 && NormalizedExitDistance._Units < 0) {
							return false;
						}

						NormalizedEntryDistance._Units = MathUtil.Clamp(NormalizedEntryDistance._Units, -64, 64 + 1024);
						NormalizedEntryDistance._Units = startU1024 + ((NormalizedEntryDistance._Units * distU1024) >> 10);
						NormalizedExitDistance._Units = MathUtil.Clamp(NormalizedExitDistance._Units, -64, 64 + 1024);
						NormalizedExitDistance._Units = startU1024 + ((NormalizedExitDistance._Units * distU1024) >> 10);
						return true;
					}
				}
				#endregion

				#region Object Fields and Accessors
				public readonly GeoShape.IAirspace Airspace;
				public readonly VectorLayer.Type LayerType;
				public readonly AirspaceType AirspaceType;
				internal ThemeBrush	drawColor;
				public bool			   IsVisible;
				public List<IntersectionDistancePair> Intersections;
				public int             FirstIntersectionIndex;
				public IntersectionDistancePair FirstIntersection {
					get {
						return Intersections[0];
					}
				}

				public Airspace.AltitudeType LowAltitudeType {
					get {
						return Airspace.LowAltitudeType;
					}
				}

				public Altitude LowAltitude {
					get {
						return Airspace.LowAltitude;
					}
				}

				/// <summary>
				/// For AGL floors and tops, terrain at the airspace's box centre is added to turn
				/// them into MSL.
				/// </summary>
				public Altitude MinMSL {
					get {
						if (LowAltitudeType == lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL) {
							return AglElevationBasis + LowAltitude;
						}

						return LowAltitude;
					}
				}

				public Airspace.AltitudeType HighAltitudeType {
					get {
						return Airspace.HighAltitudeType;
					}
				}

				public Altitude HighAltitude {
					get {
						return Airspace.HighAltitude;
					}
				}

				public Altitude MaxMSL {
					get {
						if (HighAltitudeType == lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL) {	
							return AglElevationBasis + HighAltitude;
						}

						return HighAltitude;
					}
				}

				public Altitude AglElevationBasis = Altitude.Null;
				#endregion

				#region Constructor

				/// <summary>
				/// The terrain basis is fetched only when either limit is AGL. The box is computed
				/// first if it is null, and its centre is the average of its corners in base units.
				/// </summary>
				public AirspaceEntry(GeoShape.IAirspace airspace, VectorLayer.Type layerType) {
					this.Airspace = airspace;
					LayerType = layerType;
					AirspaceType = TypeFromLayerType(layerType);

					if (airspace.LowAltitudeType == lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL ||
						airspace.HighAltitudeType == lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL) {

						GeoRectangle GeoBox = airspace.Box;

						if (GeoBox.IsNull) {
							airspace.CalcMBR();
						}

						GeoRectangle box = airspace.Box;

						Coordinate1		lat, lon;

						lat = Coordinate1.FromBaseUnits(
							(box.MinCoordinate.Latitude.BaseUnits + box.MaxCoordinate.Latitude.BaseUnits) >> 1
						);

						lon = Coordinate1.FromBaseUnits(
							(box.MinCoordinate.Longitude.BaseUnits + box.MaxCoordinate.Longitude.BaseUnits) >> 1
						);

						Coordinate c = new Coordinate(lat, lon);

						AglElevationBasis = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, false, c);
					}
				}

				#endregion

				public override string ToString() {
					string name = "";

					if (!string.IsNullOrEmpty(this.Airspace.Name)) {
						name = "\"" + Airspace.Name + "\"";
					}

					var s = "{ A: " + LayerType + ": " + name + ", Entry: " + FirstIntersection.NormalizedEntryDistance + ", Exit: " + FirstIntersection.NormalizedExitDistance + ", LA: " + _altStr(LowAltitude, LowAltitudeType) + ", HA: " + _altStr(HighAltitude, HighAltitudeType) + " }";

					if (Intersections != null) {
						s += "[" + Intersections.Count + "]";
					}

					return s;
				}

				public string GetDescriptionText() {
					return ToString();
				}

				private string _altStr(Altitude altitude, Airspace.AltitudeType altitudeType) {
					// When neither of the two low bits of the type is set, the type name is shown
					// instead of an altitude.
					if (((int)altitudeType & 3) == 0) {
						return altitudeType.ToString();
					}

					if (altitudeType == lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL) {
						return altitude + " AGL";
					}

					return altitude.ToString();
				}

				static AirspaceType TypeFromLayerType(VectorLayer.Type type) {
					switch (type) {
						case VectorLayer.Type.Class_B:		return AirspaceType.ClassB;
						case VectorLayer.Type.Class_C:		return AirspaceType.ClassC;
						case VectorLayer.Type.Class_D:		return AirspaceType.ClassD;
						case VectorLayer.Type.MOA:			return AirspaceType.MOA;
						case VectorLayer.Type.Restricted:	return AirspaceType.Restricted;
						case VectorLayer.Type.TFRs:			return AirspaceType.TFR;
						case VectorLayer.Type.TFRStadium:	return AirspaceType.TFR;
						case VectorLayer.Type.MET:			return AirspaceType.AirSigmet;
						case VectorLayer.Type.AdsbMET:		return AirspaceType.AirSigmet;
						default:							return AirspaceType.OtherSUA;
					}
				}

				/// <summary>
				/// Two entries are equivalent when their airspaces are, whatever their
				/// intersections.
				/// </summary>
				bool IEquivalence.IsEquivalentTo(IEquivalence otherItem) {
					AirspaceEntry b = otherItem as AirspaceEntry;
					if (b == null) {
						return false;
					}

					return Airspace.IsEquivalentTo(b.Airspace);
				}
			}

			private static ThemeBrush DefaultPendingAirspaceColor = ThemeBrush.GetOrCreateFromColor(iColors.Yellow_Dark);

			public Time              QueryTime {
				get { return queryTime; }
				private set { queryTime = value; }
			}
			public List<AirspaceEntry>    List = new List<AirspaceEntry>();
			public readonly object         Lock = new object();
			private Time queryTime;

			private void _resetQueryNoLock() {
				List.Clear();
			}

			private void _queryCompletedNoLock() {
				foreach (List<AirspaceEntry> airspaceTypeList in SortedAirspaces.Values) {
					List.AddRange(airspaceTypeList);
				}
			}
			#endregion

			#region Fields

			/// <summary>
			/// Reused for each shape: cleared before the shape's edges are walked and read by
			/// AddQueryResults.
			/// </summary>
			private SortedList<int, IntegerFloats.Scalar10> intersectionDistances = new SortedList<int, IntegerFloats.Scalar10>();
			public Altitude			MaxAirspaceElevation;
			public SortedList<VectorLayer.Type, List<AirspaceEntry>>	SortedAirspaces = new SortedList<VectorLayer.Type, List<AirspaceEntry>>();
			#endregion
		}
		#endregion
	}
}
