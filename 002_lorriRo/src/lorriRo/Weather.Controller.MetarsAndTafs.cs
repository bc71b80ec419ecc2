/*
 * Serializes METAR headers to and from binary, bundles nearby METAR, TAF and winds-aloft results
 * for a point, and runs the controller's area queries and live report updates. The area searches
 * first scan the on-disk header table and then add live reports held in per-airport dictionaries.
 * MetarUpdate and TafUpdate parse incoming text and store a stub in those dictionaries under
 * Lock.Execute. They also store the full report in the static MetarUpdates or TafUpdates map, both
 * keyed by the airport string passed in. DeserializeItem returns the entry from MetarUpdates when
 * a stub has no file position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using lorriRo.Data;
using lorriRo.MapLayers;

namespace lorriRo
{
	public partial class Weather
	{
		#region Metar
		public partial class Metar : Data.IDataFileItem<Metar.Stub, Metar>
		{
			public partial struct Stub : Data.IDataFileHeader<Stub, Metar>, IHasBoundingRegion, IHasByteSize
			{
				public static readonly Stub Null = default(Stub);

				Data.MatchType Data.IDataFileHeader<Stub, Metar>.IsTextMatch(byte[] searchText, bool idOnly)
				{
					throw new NotSupportedException("Text matching is not supported for metar headers.");
				}

				/// <summary>
				/// The field order written here is the record layout, so it must mirror ReadFields
				/// field for field; reordering or adding a field in only one of the two corrupts
				/// every later record in the stream.
				/// </summary>
				void WriteFields(BinaryWriter writer)
				{
					writer.Write(SequenceNumber);
					writer.Write(AirportID.EncodedValue);
					writer.Write(ReportedDate_UTC.CodedValue);
					Location.SerializeBaseUnits(writer);
					writer.Write((byte)FR);
					writer.Write(WindSpeed);
					writer.Write(GustSpeed);
					writer.Write(ReportFlags);
				}

				/// <summary>
				/// Starts from default(Stub), so any field not read here, such as FilePosition,
				/// keeps its default value until the caller sets it.
				/// </summary>
				static Stub ReadFields(BinaryReader reader)
				{
					var stub = default(Stub);
					stub.SequenceNumber = reader.ReadUInt32();
					stub.AirportID.EncodedValue = reader.ReadUInt32();
					stub.ReportedDate_UTC.CodedValue = reader.ReadUInt32();
					stub.Location = Coordinate.FromDeserialization(reader);
					stub.FR = (Weather.FRType)reader.ReadByte();
					stub.WindSpeed = reader.ReadByte();
					stub.GustSpeed = reader.ReadByte();
					stub.ReportFlags = reader.ReadByte();
					return stub;
				}

				/// <summary>
				/// A FilePosition of zero means the stub has no record on disk. The full report
				/// then comes from MetarUpdates by AirportID, and a missing entry is logged and
				/// gives null. Otherwise a new Metar gets the header's ID and date, and the reader
				/// fills in the rest.
				/// </summary>
				public Metar DeserializeItem(BinaryReader reader)
				{
					if (FilePosition == 0)
					{
						Weather.Metar update;
						if (MetarUpdates.TryGetValue(AirportID, out update)) 
							return update;
						else Log.ErrorLimited("MetarDB.DeserializeItem: No metar available for {0}", AirportID);
						return null;
					}
					var metar = new Weather.Metar { AirportID = AirportID, ReportedDate_UTC = ReportedDate_UTC };
					metar.Deserialize(reader);
					return metar;
				}


				Coordinate Data.IDataFileHeader<Stub, Metar>.Location
				{
					get { return Location; }
				}

				/// <summary>
				/// Static and shared by every stub. MetarUpdate writes to it outside any lock,
				/// keyed by the caller's airport string rather than the parsed station ID.
				/// </summary>
				public static Dictionary<String5, Weather.Metar> MetarUpdates = new Dictionary<String5, Weather.Metar>();

				/// <summary>
				/// Deserialize and Serialize only delegate to ReadFields and WriteFields, using the
				/// reader or writer passed to each call.
				/// </summary>
				public class Serializer : Data.ISerializer<Stub>
				{
					public ushort SerializationFormat
					{
						get { return format; }
						set { format = value; }
					}

					#region Ctors
					public Serializer() { }

					ushort format = 1;
					#endregion


					#region ISerializer Members

					public BinaryReader Reader
					{
						get
						{
							return reader;
						}
						set
						{
							reader = value;
						}
					}

					BinaryReader reader;


					public Stub Deserialize(BinaryReader reader)
					{
						return Stub.ReadFields(reader);
					}

					public void Serialize(Stub metar, BinaryWriter writer)
					{
						metar.WriteFields(writer);
					}

					#endregion
				}
			}

			#region Support Types
			public enum DistanceUnit
			{
				Miles = 0,
				NauticalMiles = 1,
				Meters = 2,
				Kilometers = 3,
			}

			public enum CloudCoverage
			{
				FEW = 0,
				SCT = 1,
				BKN = 2,
				OVC = 3,
			}

			public enum ReportModifier
			{
				Normal = 0,
				Automatic = 1,
				Corrected = 2,
			}

			#endregion
		}
		#endregion

		#region SearchResults
		/// <summary>
		/// Each list is filled by its search on first access and then cached. Reading Count touches
		/// all three, so it runs any search not yet done.
		/// </summary>
		public class SearchResults
		{
			#region Properties

			public int Count { get { return Metars.Count + TAFs.Count + WindsAloft.Count; } }

			public List<Weather.Metar.Stub> Metars
			{
				get
				{
					if (metarCache == null)
					{
						// The radius is the map distance that PixelCount.AboveStandard covers at
						// the query point, plus 90000 feet; a conversion of 10000 ft searches
						// 100000 ft. The five taken are the nearest, because the circle search
						// sorts by distance.
						var maxDist = NavDB.Find.ConvertPixelsToDist(QueryLocation, PixelCount.AboveStandard);
						maxDist.Feet += 90000;
						metarCache = new List<Weather.Metar.Stub>(AppState.WeatherController.MetarsGeoSearch(QueryLocation, maxDist).Take(5));
					}
					return metarCache;
				}
			}


			public List<Weather.WindsAloft> WindsAloft
			{
				get
				{
					if (windsCache == null)
					{
						// Winds use a fixed 100 nm radius and keep the first five in whatever
						// order WindsAloftGeoSearch returns them.
						windsCache = new List<Weather.WindsAloft>(AppState.WeatherController.WindsAloftGeoSearch(QueryLocation, Distance.FromNauticalMiles(100)).Take(5));
					}
					return windsCache;
				}
			}

			public List<Weather.Taf.Stub> TAFs
			{
				get
				{
					if (tafCache == null)
					{
						var maxDist = NavDB.Find.ConvertPixelsToDist(QueryLocation, PixelCount.AboveStandard);
						maxDist.Feet += 90000;

						tafCache = new List<Weather.Taf.Stub>(AppState.WeatherController.TafsGeoSearch(QueryLocation, maxDist).Take(5));
					}
					return tafCache;
				}
			}
			#endregion

			/// <summary>
			/// Distance from QueryLocation to the nearest METAR, TAF or winds report (running the
			/// searches); MaxValue when there is none.
			/// </summary>
			public Distance ClosestReportDistance()
			{
				Distance closest = Distance.MaxValue;
				foreach (var m in Metars)
					if (m.Location.FindDistance(QueryLocation) < closest) closest = m.Location.FindDistance(QueryLocation);
				foreach (var t in TAFs)
					if (t.Location.FindDistance(QueryLocation) < closest) closest = t.Location.FindDistance(QueryLocation);
				foreach (var w in WindsAloft)
					if (w.FindDistance(QueryLocation) < closest) closest = w.FindDistance(QueryLocation);
				return closest;
			}

			#region Construction
			// Create default
			public SearchResults(Coordinate queryLocation)
			{
				QueryLocation = queryLocation;
			}
			#endregion

			#region Variables
			public Coordinate QueryLocation;
			public Distance MaxDistance;

			List<Weather.Metar.Stub> metarCache;
			List<Weather.WindsAloft> windsCache;
			List<Weather.Taf.Stub> tafCache;
			#endregion
		}
		#endregion

		#region Controller
		public partial class Controller
		{
			#region Controller -- performs queries
			public static bool DisableReportExpiration = false;

			public int TAF_EXPIRE_HRS;
			public int METAR_EXPIRE_HRS;
			public int WINDS_EXPIRE_HRS;
			SectorTree<Weather.WindsAloft> sectorTree;
			bool isUpdating;
			/// <summary>
			/// Live reports keyed by airport; each dictionary also serves as its own lock object in
			/// Lock.Execute.
			/// </summary>
			Dictionary<String5, Weather.Metar.Stub> metarsByAirport = new Dictionary<String5, Weather.Metar.Stub>();
			Dictionary<String5, Weather.Taf.Stub> tafsByAirport = new Dictionary<String5, Taf.Stub>();
			Dictionary<string, Weather.WindsAloft> windsByAirport = new Dictionary<string, WindsAloft>();
			Weather.Taf.Parser tafParser = new Taf.Parser();

			DateTime lastUpdate;
			GeoRectangle queryBounds;
			List<Metar.Stub> metarResults = new List<Metar.Stub>();
			/// <summary>
			/// MetarsGeoSearch points this at metarResults, so every call returns the same list
			/// instance, cleared and refilled by the next search; the circle overload copies it
			/// with ToList.
			/// </summary>
			List<Metar.Stub> metarBuffer = new List<Metar.Stub>();
			List<Taf.Stub> tafBuffer = new List<Taf.Stub>();
			List<Taf.Stub> tafResults = new List<Taf.Stub>();
			TimeSpan interval;
			Weather.WindsAloft.Parser adsbParser = new WindsAloft.Parser();
			public Time TimeForNextPressureUpdate;
			Metar.ParsedPressure currentPressure;
			Metar.Stub currentMetar;
			bool hasPressure;

			DataFile<Metar.Stub, Weather.Metar> MetarDataFile { get { return Weather.Metar.Data; } }
			public DataFile<Taf.Stub, Taf> TafsDB { get { return Weather.Taf.Data; } }

			// Ask the db for a record of a station within the radius
			#region Coordinate-based Queries -- return metars within geo query region
			/// <summary>
			/// Returns latest metar reports for the supplied geographic location.
			/// </summary>
			public List<Metar.Stub> MetarsGeoSearch(Coordinate centerPoint, Distance radius)
			{
				try
				{
					// The rectangle around the centre is only a bounding box. Filtering on ground
					// distance trims the results to the circle, and they are then ordered nearest
					// first. Any exception is logged and yields an empty list.
					var result = MetarsGeoSearch(new GeoRectangle(centerPoint, radius))
						.Select(m => new { Distance = centerPoint.GroundDistanceTo(m.Location), Metar = m })
						.Where(m => m.Distance <= radius)
						.OrderBy(m => m.Distance.Feet)
						.Select(m => m.Metar).ToList();

					return result;
				}
				catch (Exception ex)
				{
					Log.Error("GeoSearch Failure {0} {1} {2}", centerPoint, radius, ex);
					return new List<Metar.Stub>(4);
				}
			}

			/// <summary>
			/// Returns latest metar reports within the supplied geographic rectangle.
			/// </summary>
			public List<Metar.Stub> MetarsGeoSearch(GeoRectangle rect)
			{
				return MetarsGeoSearch(rect, default(Weather.FRType));
			}

			/// <summary>
			/// Returns latest metar reports within the supplied geographic rectangle.
			/// </summary>
			public List<Metar.Stub> MetarsGeoSearch(GeoRectangle rect, Weather.FRType minType)
			{
				return MetarsGeoSearch(rect, minType, 0);
			}

			/// <summary>
			/// Returns latest metar reports at or above the given level of detail, within the supplied geographic rectangle.
			/// </summary>
			public List<Metar.Stub> MetarsGeoSearch(GeoRectangle rect, Weather.FRType minType, uint lod)
			{
				var weatherUDR = lorriRo.MapLayers.WeatherLayer.Instance; if (weatherUDR != null) weatherUDR.TimeForNextQuery = Time.Zero;

				try
				{
					// Disk headers are used only when the data file exists, is enabled and has at
					// least one header.
					var foundHeaders = MetarDataFile != null && MetarDataFile.IsEnabled && MetarDataFile.Headers.Count > 0;
					metarResults.Clear();

					if (foundHeaders)
						foreach (var header in MetarDataFile.Headers)
						{
							var loc = header.Location;

							// A header is kept only if it lies in the rectangle and its LOD is at
							// least the requested level; live reports below get no LOD filter.
							if (rect.ContainsCoord(loc) 
								&& header.LOD >= lod)
								metarResults.Add(header);
						}

					// Raised while the live dictionary is merged and cleared in the finally block;
					// MetarUpdate checks it before taking the lock.
					isUpdating = true;
					Lock.Execute(metarsByAirport, "WeatherLocals->Controller.MetarsGeoSearch.2",
						() =>
						{
							foreach (var update in metarsByAirport)
							{
								var metar = update.Value;
								if (rect.ContainsCoord(metar.Location))
								{
									// A disk header wins over a live report for the same airport.
									// If disk has KSEA and the live map has KSEA and KBFI, the
									// result holds disk KSEA plus live KBFI. Without disk headers
									// the duplicate scan is skipped.
									if (!foundHeaders || // short circuit db to save time
										!metarResults.Exists(iMetar => metar.AirportID == iMetar.AirportID))
										metarResults.Add(metar);

								}
							}
							metarBuffer = metarResults;
						});
					return metarBuffer;
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("MetarsGeoSearch(disk) : Got {0} records with exception {1} ", metarsByAirport.Count, ex);
					return new List<Metar.Stub>();
				}
				finally
				{
					isUpdating = false;
				}

			}
			#endregion


			#region Metar Utilities (upload, parse)
			/// <summary>
			/// Replaces the last " COR " with " REPREPREP ", keeping the text around it: "KSEA
			/// 121853Z COR 27010KT" becomes "KSEA 121853Z REPREPREP 27010KT". Text without the
			/// marker, or starting with it at index 0, is returned unchanged.
			/// </summary>
			string StripSuffix(string text)
			{
				string tempAddin;
				var addinIndex = text.LastIndexOf(" COR ");
				if (addinIndex > 0)
					tempAddin = text.Substring(addinIndex + 5);
				else return text;

				return text.Substring(0, addinIndex) + " REPREPREP " + tempAddin;
			}

			void LoadMetarData(string text)
			{
				try
				{
					StripSuffix(text).Replace(" TEMPO ", " TEMPOTEMPO ");
					var clientMetars = Metar.Data;
				}
				catch (Exception e)
				{
					Log.Exceptions.Log("WeatherLocals.TafUpload : While uploading a metar record", e);
				}
			}

			/// <summary>
			/// The report is stored only if it parses, has a nonzero encoded ID at least three
			/// characters long, and its ICAO code resolves to a valid location. The looked-up
			/// location replaces the stub's own. Failures are logged as warnings, never thrown.
			/// </summary>
			public void MetarUpdate(string airport, string text)
			{
				try
				{
					var metar = new Metar();
					if (!metar.Parse(text))
					{
						Log.WarnLimited("Unable to parse metar for {0}: {1}", airport, text);
						return;
					}

					if (metar.AirportID.EncodedValue != 0 && metar.AirportID.Length >= 3)
					{
						metar.ParseDetails();
						var location = NavDB.Find.WeatherStationOrAirportLocationByICAO_Code((string)metar.AirportID);

						Metar.Stub stub;
						if (location.IsValid)
						{
							stub = metar.ToStub();
							stub.Location = location;

							// Clears the flag itself and sleeps 1 ms, so it passes once unless
							// another search raises the flag again during the sleep; the lock
							// below is what serializes access to the dictionary.
							while (isUpdating)
							{
								isUpdating = false;
								Thread.Sleep(1);
							}

							Lock.Execute(metarsByAirport, "WeatherLocals->Controller.MetarUpdate",
								() => { metarsByAirport[(String5)airport] = stub; });

							Metar.Stub.MetarUpdates[new String5(airport)] = metar;
						}
						else
						{
							Log.WarnLimited(10, "No location for metar station {0} reported {1}: {2}", metar.AirportID, metar.ReportedDate_UTC, text);
						}
					}
					else Log.WarnLimited("Dropping bad metar {0}", text);
				}
				catch (Exception ex)
				{
					Log.Warn("WeatherLocals.MetarUpdate : From Lib {0} : Ex {1}", text, ex);
				}
			}
			#endregion

			#region Taf Utilities
			void LoadTafData(string text)
			{
				try
				{
					var tafClient = TafsDB;
				}
				catch (Exception e)
				{
					Log.Exceptions.Log("WeatherLocals.TafUpload : While uploading a taf record", e);
				}

			}
			#endregion

			/// <summary>
			/// Returns latest TAF reports within the supplied geographic point and radius.
			/// </summary>
			public List<Taf.Stub> TafsGeoSearch(Coordinate centerPoint, Distance radius)
			{
				// Same bounding-box-then-circle filter as the METAR overload, nearest first. There
				// is no catch here, so exceptions from the rectangle search reach the caller.
				return
					TafsGeoSearch(new GeoRectangle(centerPoint, radius))
						.Select(m => new { Distance = centerPoint.GroundDistanceTo(m.Location), Taf = m })
						.Where(m => m.Distance <= radius)
						.OrderBy(m => m.Distance.Feet)
						.Select(m => m.Taf).ToList();
			}

			/// <summary>
			/// Returns latest TAF reports within the supplied geographic rectangle.
			/// </summary>
			public List<Taf.Stub> TafsGeoSearch(GeoRectangle rect)
			{
				var weatherUDR = lorriRo.MapLayers.WeatherLayer.Instance; if (weatherUDR != null) weatherUDR.TimeForNextQuery = Time.Zero;

				var foundHeaders = TafsDB != null && TafsDB.IsEnabled && TafsDB.Headers.Count > 0;

				// tafBuffer is reused between calls, but its contents are copied into a new list,
				// so the returned list is not shared.
				tafBuffer.Clear();

				// disk search
				if (foundHeaders)
					foreach (var header in TafsDB.Headers)
					{
						var loc = header.Location;

						if (rect.ContainsCoord(loc))
							tafBuffer.Add(header);
					}

				var list = new List<Taf.Stub>();
				list.AddRange(tafBuffer);

				// Cutoff is now minus TAF_EXPIRE_HRS; with 6 hours at 18:00 UTC it is about 12:00
				// at CoarseDate resolution. Only live TAFs are checked against it, and they are
				// not de-duplicated against disk headers, so one airport can appear twice.
				var tafMaybeExpires = new CoarseDate(Time.UtcNow.AddHours(-TAF_EXPIRE_HRS));

				Lock.Execute(tafsByAirport, "WeatherLocals->Controller.TafsGeoSearch",
					() =>
					{
						foreach (var update in tafsByAirport)
						{
							var taf = update.Value;
							if (rect.ContainsCoord(taf.Location))
							{
								if (taf.PostedDate_UTC.CodedValue >= tafMaybeExpires.CodedValue)
								{
									list.Add(taf);
								}
							}
						}
					});
		
				return list;
			}
			/// <summary>
			/// A zero coded value stays the default date. Otherwise the date is decoded, shifted
			/// and re-coded: 12:00 plus two hours gives 14:00.
			/// </summary>
			CoarseDate OffsetDate(TimeSpan advanceTime, CoarseDate expireTime)
			{
				var result = default(DateTime);

				if (expireTime.CodedValue == 0) return default(CoarseDate);

				var nullable = expireTime.ToNullableDate();

				result = nullable.Value;
				result += advanceTime;

				return new CoarseDate(result);
			}

			/// <summary>
			/// Requires a parsed TAF with a valid location. PostedDate_UTC is set to the time of
			/// receipt, which is what the expiry cutoff in TafsGeoSearch compares against.
			/// </summary>
			public void TafUpdate(string airport, string text)
			{
				try
				{
					var taf = tafParser.Parse(text);

					// Save to table
					if (taf != null && taf.Location.IsValid)
					{
						taf.PostedDate_UTC = Time.CoarseUtcNow;
						Lock.Execute(tafsByAirport, "WeatherLocals->Controller.TafUpdate",
							() => { tafsByAirport[(String5)airport] = taf.ToStub(true); });
						Taf.Stub.TafUpdates[new String5(airport)] = taf;
					}
				}
				catch (Exception ex)
				{
					Log.Warn("WeatherLocals.TafUpdate : From Lib {0} : Ex {1}", text, ex);
				}
			}

			/// <summary>
			/// Applies the same COR and TEMPO rewriting as the METAR text, then rebuilds sectorTree
			/// from the result. If anything throws, the error is logged and sectorTree keeps its
			/// previous value.
			/// </summary>
			void LoadWinds(string text)
			{
				try
				{
					var filtered = StripSuffix(text).Replace(" TEMPO ", " TEMPOTEMPO ");

					sectorTree = SectorTree<Weather.WindsAloft>.Create("WindsA~pg", filtered, new WindsAloft.SectorSerializer(), false, null);
				}
				catch (Exception ex)
				{
					Log.Exceptions.Log("WeatherLocals.WindsAloftLoad : While loading file", ex);
				}
			}
			#endregion
		}
		#endregion
	}
}
