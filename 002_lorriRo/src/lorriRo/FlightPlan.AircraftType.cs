/*
 * Searches a pipe-delimited aircraft type database for entries matching user text and ranks the
 * results. FindMatches reads the file line by line and keeps only lines containing the search. It
 * hands each kept line to Info.FromString, which turns one line into one Info per
 * manufacturer/model pair. Hits go into a priority list or a plain list, and the returned list
 * always ends with Info.UnknownType.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
namespace lorriRo {
	public partial class FlightPlan {
		public class AircraftType {
			public static readonly String FilePath1 = Constants.StaticDataDir + "AircraftTypes.db";
			public static readonly String FilePath2 = Constants.AssetsDir + "AircraftTypes.db";
			public static List<Info> FindMatches(String search, out Boolean tooManyFound) {
				tooManyFound = false;
				search = search.ToLower();
				String filePath;
				// The assets copy is used whenever it exists; the static data copy is only the
				// fallback.
				if(File.Exists(FilePath2)) filePath = FilePath2;
				else  filePath = FilePath1;

				// Priority hits are exact ICAO codes, exact manufacturer names and model prefixes;
				// matches holds weaker substring hits, and both lists keep file order.
				List<Info> prioMatches = new List<Info>();
				List<Info> matches = new List<Info>();

				using(FileStream file = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					StreamReader reader = new StreamReader(file);

					while(!reader.EndOfStream) {
						var line = reader.ReadLine();
						// Cheap whole-line filter before parsing; search was lowercased above, so
						// this and the later comparisons ignore case.
						if(line.ToLower().Contains(search)) {
							// FromString returns null for a malformed line, so the empty list
							// makes that line add nothing instead of throwing.
							foreach(var item in Info.FromString(line) ?? new List<Info>()) {
								if(item != null) {
									if(item.ICAOCode.ToLower() == search) {
										prioMatches.Add(item);
									} else if(item.Manufacturer.ToLower() == search || item.Model.ToLower().StartsWith(search)) {
										prioMatches.Add(item);
									} else if(item.Manufacturer.ToLower().Contains(search) || item.Model.ToLower().Contains(search)) {
										matches.Add(item);
									}
									// The flag is raised once the combined count reaches 101;
									// break leaves only the loop over this line's entries.
									if(prioMatches.Count + matches.Count >= 101) {
										tooManyFound = true;
										break;
									}
								}
							}
						}
					}
				}

				// With no priority hit, a 3 or 4 character search is offered as a bare code, e.g.
				// "zzzz" adds Info("ZZZZ", "Unknown", "Unknown").
				if(prioMatches.Count == 0) {
					switch(search.Length) {
						case 3: case 4:
							matches.Add(new Info(search.ToUpper(), "Unknown", "Unknown"));
							break;
						default:
							break;
					}
				}

				prioMatches.AddRange(matches);
				prioMatches.Add(Info.UnknownType);
				return prioMatches;
			}

			public class Info {
				/// <summary>
				/// Fields 0 to 16 are shared by every entry, and manufacturer/model pairs start at
				/// index 17; a 21-field line gives i = 17 and 19, so two entries. Any index or
				/// parse failure logs a warning and returns null.
				/// </summary>
				public static List<Info> FromString(String text) {
					try {
						var list = new List<Info>();
						var x = text.Split('|');
						for(var i = 17; i <= x.Length - 2; i += 2) {
							var info = new Info();
							info.Manufacturer = x[i];
							info.Model = x[i + 1];
							info.ICAOCode = x[0];
							info.Classification = x[1];
							info.Category = x[2];
							info.WingSpanFt = ParseDouble(x[3]);
							info.LengthFt = ParseDouble(x[4]);
							info.HeightFt = ParseDouble(x[5]);
							info.TakeOffDistanceFt = ParseInt(x[6]);
							info.LandingDistanceFt = ParseInt(x[7]);
							info.AbsoluteCeilingFt = ParseInt(x[8]);
							info.OptimumCeilingFt = ParseInt(x[9]);
							info.MaximumSpeedKt = ParseInt(x[10]);
							info.OptimumSpeedKt = ParseInt(x[11]);
							info.FuelCapacity = ParseInt(x[12]);
							info.MaxTakeoffWeightLbs = ParseInt(x[13]);
							info.MaxRangeNm = ParseInt(x[14]);
							info.Seats = ParseInt(x[15]);
							info.MaxClimbRatefpm = ParseInt(x[16]);

							list.Add(info);
						}
						return list;
					} catch(Exception) {
						Log.Warn("Unmatched AircraftType string format (line: '{0}').", text);
						return null;
					}
				}
				public String ICAOCode;
				public String Classification;
				public String Category;
				public String Manufacturer;
				public String Model;
				public Double? WingSpanFt;
				public Double? LengthFt;
				public Double? HeightFt;
				public int? TakeOffDistanceFt;
				public int? LandingDistanceFt;
				public int? AbsoluteCeilingFt;
				public int? OptimumCeilingFt;
				public int? MaximumSpeedKt;
				public int? OptimumSpeedKt;
				public int? FuelCapacity;
				public int? MaxTakeoffWeightLbs;
				public int? MaxRangeNm;
				public int? Seats;
				public int? MaxClimbRatefpm;

				public Info() {
				}
				public Info(String icaoCode, String manufacturer, String model) : this() {
					ICAOCode = icaoCode;
					Classification = "";
					Category = "";
					Manufacturer = manufacturer;
					Model = model;
				}
				public Info(String dataLine) : this() {
					if(String.IsNullOrEmpty(dataLine)) return;
					var arr = dataLine.Split('|');
					if(arr.Length == 3) {
						ICAOCode = arr[0];
						Model = arr[1];
						Manufacturer = arr[2];
					} else {
						Log.Warn("Unmatched AircraftType string format (line: '{0}').", dataLine);
					}
				}
				public override String ToString() {
					return ICAOCode + " " + Model + " " + Manufacturer;
				}
				/// <summary>
				/// Prefers the model, then the manufacturer, then the bare ICAO code when both are
				/// empty or "Unknown"; text over 25 characters is cut to 25 before ".." is added.
				/// </summary>
				public String DisplayName {
					get {
						if(string.IsNullOrEmpty(Model) || Model == "Unknown") {
							if(string.IsNullOrEmpty(Manufacturer) || Manufacturer == "Unknown") {
								return ICAOCode;
							} else if(Manufacturer.Length > 25) {
								return ICAOCode + " - " + Manufacturer.Substring(0, 25) + "..";
							} else {
								return ICAOCode + " - " + Manufacturer + "..";
							}
						} else if(Model.Length > 25) {
							return ICAOCode + " - " + Model.Substring(0, 25) + "..";
						} else {
							return ICAOCode + " - " + Model + "..";
						}
					}
				}
				public Boolean IsEqualTo(Info other) {
					return ICAOCode == other.ICAOCode && Manufacturer == other.Manufacturer && Model == other.Model;
				}

				public static Info UnknownType = new Info("UNKNOWN", "", "Uknown type");

				public static Double? ParseDouble(String text) {
					// Blank text yields null; numbers parse with the invariant culture, so the
					// decimal separator is '.'.
					return text.Trim() == "" ? (Double?)null : Double.Parse(text, CultureInfo.InvariantCulture);
				}
				public static int? ParseInt(String text) {
					return text.Trim() == "" ? (int?)null : int.Parse(text);
				}
			}
		}
	}
}
