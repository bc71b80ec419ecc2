using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using lorriRo.Data;

namespace lorriRo
{
	public partial class Charts
	{
		public partial class FileSet
		{
			/// <summary>Field separator of the serialized form (not found in codes, names or paths).</summary>
			private const char Separator = '\t';
			private const string HistoryTypeName = "lorriRo.Charts.FileSet";

			/// <summary>Whether the plate view currently covers the whole screen.</summary>
			public static bool ShowInFullScreen;
			public static bool DefaultDiagramsToFullscreen;
			public static bool DefaultPlatesToFullscreen;

			/// <summary>Whether the chart's image was last made with inverted colors.</summary>
			public bool AreColorsInverted;

			/// <summary>The page files of the chart, in page order.</summary>
			public List<File> Filenames { get { return files; } set { files = value; } }

			/// <summary>
			/// Identifies the chart across instances: airport, type and FAA file name (or name).
			/// </summary>
			public string UniqueID
			{
				get
				{
					if (cachedKey == null)
						cachedKey = AirportCode + "|" + (byte)ChartType + "|" + (string.IsNullOrEmpty(FaaFilename) ? NiceName : FaaFilename);
					return cachedKey;
				}
			}

			public bool IsDiagram { get { return ChartType == Type.Diagram; } }
			public bool IsLegend { get { return ChartType == Type.Legend; } }
			public bool IsApproach { get { return ChartType == Type.Approach; } }
			public bool IsGeorefDiagram { get { return IsDiagram && HasGeorefInfo; } }
			public bool IsGeorefDiagramNotFullScreen { get { return IsGeorefDiagram && !ShowInFullScreen; } }
			public bool HasGeorefInfoAndNotFullscreen { get { return HasGeorefInfo && !ShowInFullScreen; } }

			public string ChartClassName { get { return s_ChartTypeNames[(int)ChartType % s_ChartTypeNames.Count]; } }
			public string ChartClassNamePlural { get { return s_ChartTypePluralNames[(int)ChartType % s_ChartTypePluralNames.Count]; } }

			/// <summary>
			/// The one file set that stands for the sketch pad.
			/// </summary>
			public static FileSet GetSketch()
			{
				if (sharedFileSet == null)
				{
					sharedFileSet = new FileSet();
					sharedFileSet.ChartType = Type.Sketch;
					sharedFileSet.NiceName = "Sketch";
				}
				return sharedFileSet;
			}

			#region Loaded procedure of a flight plan
			public bool IsProcedureLoaded(FlightPlan plan)
			{
				return plan != null && plan.IsProcedureLoaded(this, true);
			}

			public string GetLoadedProcedureID(FlightPlan plan)
			{
				FlightPlan.LoadedProcInfo info = plan != null ? plan.GetLoadedProcInfo(this, false) : null;
				return info != null ? info.ProcedureID : null;
			}

			public string GetLoadedPathID(FlightPlan plan)
			{
				FlightPlan.LoadedProcInfo info = plan != null ? plan.GetLoadedProcInfo(this, false) : null;
				return info != null ? info.PathID : null;
			}

			public void SetLoadedProcedureID(FlightPlan plan, string procedureID)
			{
				FlightPlan.LoadedProcInfo info = plan.GetLoadedProcInfo(this, true);
				if (info != null)
					info.ProcedureID = procedureID;
			}

			public void SetLoadedPathID(FlightPlan plan, string pathID)
			{
				FlightPlan.LoadedProcInfo info = plan.GetLoadedProcInfo(this, true);
				if (info != null)
					info.PathID = pathID;
			}

			public void SetLoadedProcedure(FlightPlan plan, ArincDB.IProcedure procedure)
			{
				plan.SetProcedure(this, procedure);
			}
			#endregion

			#region IComparable, IEquivalence
			/// <summary>
			/// Orders by chart type, then name.
			/// </summary>
			public int CompareTo(object obj)
			{
				var other = obj as FileSet;
				if (other == null)
					return 1;
				int result = ChartType.CompareTo(other.ChartType);
				return result != 0 ? result : string.Compare(NiceName, other.NiceName, StringComparison.OrdinalIgnoreCase);
			}

			public bool IsEquivalentTo(IEquivalence otherItem)
			{
				var other = otherItem as FileSet;
				return other != null && other.UniqueID == UniqueID;
			}
			#endregion

			#region Serialization and history
			/// <summary>
			/// One line: code, state, type, name, FAA file name, page, then (for a plan) the loaded
			/// procedure and path, and (with crop) each page's offset and zoom.
			/// </summary>
			public string ToSerializedString(FlightPlan plan, bool includeCrop)
			{
				var b = new StringBuilder();
				b.Append(AirportCode).Append(Separator);
				b.Append(State).Append(Separator);
				b.Append((byte)ChartType).Append(Separator);
				b.Append(NiceName).Append(Separator);
				b.Append(FaaFilename).Append(Separator);
				b.Append(Page).Append(Separator);
				b.Append(GetLoadedProcedureID(plan)).Append(Separator);
				b.Append(GetLoadedPathID(plan));
				if (includeCrop)
				{
					foreach (File f in files)
						b.Append(Separator).Append(f.PageNum).Append(',').Append(f.X).Append(',').Append(f.Y).Append(',').Append(f.Zoom.ToString(System.Globalization.CultureInfo.InvariantCulture));
				}
				return b.ToString();
			}

			/// <summary>
			/// A chart from its serialized form; its pages are read when it is loaded (IsLoaded, Load).
			/// </summary>
			public static FileSet FromSerializedString(FlightPlan plan, string data)
			{
				string[] parts = data.Split(Separator);
				var set = new FileSet();
				set.AirportCode = parts[0];
				set.State = parts.Length > 1 ? parts[1] : "";
				set.ChartType = parts.Length > 2 ? (Type)byte.Parse(parts[2]) : Type.Unknown;
				set.NiceName = parts.Length > 3 ? parts[3] : "";
				set.FaaFilename = parts.Length > 4 ? parts[4] : "";
				set.Page = parts.Length > 5 && parts[5].Length > 0 ? int.Parse(parts[5]) : 0;
				if (plan != null && parts.Length > 7 && (parts[6].Length > 0 || parts[7].Length > 0))
				{
					set.SetLoadedProcedureID(plan, parts[6]);
					set.SetLoadedPathID(plan, parts[7]);
				}
				for (int i = 8; i < parts.Length; i++)
				{
					string[] crop = parts[i].Split(',');
					if (crop.Length < 4)
						continue;
					var file = new File(null, int.Parse(crop[0]), set);
					file.X = int.Parse(crop[1]);
					file.Y = int.Parse(crop[2]);
					file.Zoom = double.Parse(crop[3], System.Globalization.CultureInfo.InvariantCulture);
					set.cropOnly.Add(file);
				}
				return set;
			}

			/// <summary>Page offsets and zooms read with a serialized chart, applied when it is loaded.</summary>
			private List<File> cropOnly = new List<File>();

			public bool IsLoaded { get { return ChartType == Type.Sketch || files.Count > 0; } }

			/// <summary>
			/// The chart with its pages, found among the airport's charts by UniqueID; this one when it is
			/// already loaded, null when the airport no longer has it.
			/// </summary>
			public IHistoryItem Load()
			{
				if (IsLoaded)
					return this;
				ChartList charts = AirportCharts.GetCharts(AirportCode, State, ChartType);
				if (charts == null)
					return null;
				foreach (FileSet chart in charts)
				{
					if (chart.UniqueID != UniqueID)
						continue;
					chart.Page = Page;
					foreach (File crop in cropOnly)
					{
						foreach (File f in chart.files)
						{
							if (f.PageNum != crop.PageNum)
								continue;
							f.X = crop.X;
							f.Y = crop.Y;
							f.Zoom = crop.Zoom;
						}
					}
					return chart;
				}
				return null;
			}

			public void Serialize(StreamWriter writer)
			{
				writer.WriteLine(HistoryTypeName + Separator + ToSerializedString(null, false));
			}

			public static FileSet Deserialize(StreamReader reader, string typeName)
			{
				int start = typeName.IndexOf(Separator);
				if (start < 0)
					return null;
				return FromSerializedString(null, typeName.Substring(start + 1));
			}
			#endregion
		}
	}
}
