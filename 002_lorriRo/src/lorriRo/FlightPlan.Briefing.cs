/*
 * Turns raw briefing text into captioned sections and records which filed-plan data the briefing
 * was built from. FromRawText parses the text, stamps the time and stores a FiledData snapshot as
 * Basis. IsValid later compares that snapshot with the current filed plan. Briefing, Section and
 * FiledData carry XmlRoot so they can be XML-serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace lorriRo {
	public partial class FlightPlan {
		[XmlRoot]
		public class Briefing {
			public DateTime TimeStampUTC;

			/// <summary>
			/// A briefing without a Basis is never valid; otherwise it stays valid until the filed
			/// plan changes significantly.
			/// </summary>
			public bool IsValid(FiledPlan ffp) {
				var ffpBasis = new FiledData(ffp);
				return (Basis != null) && !Basis.HasChangedSignificantly(ffpBasis);
			}
			public TimeSpan GetAge() {
				return (Time.UtcNow - TimeStampUTC);
			}

			public FiledData Basis = null; // what the briefing is based on
			public List<Section> Sections = new List<Section>(); // the briefing's sections

			protected Briefing() { }
			public Briefing(FiledPlan filedPlan) {
			}

			private void ParseSections(String rawText, FiledPlan ffpData) {
				String line = null;
				var sb = new StringBuilder();
				using(var reader = new StringReader(rawText)) {
					line = reader.ReadLine();
					while(line != null) {
						line = ReadSection(reader, line, sb, ffpData);
					}
				}
			}
			/// <summary>
			/// Skips to the next line starting with '-', drops its first 9 characters and takes the
			/// text up to the next '-' as the caption. A null return ends the loop in
			/// ParseSections; any other return value is the next section's header line.
			/// </summary>
			private string ReadSection(StringReader reader, String line, StringBuilder sb, FiledPlan ffpData) {
				sb.Clear();
				while(line != null && !line.StartsWith("-")) {
					line = reader.ReadLine();
				}
				if(line == null || line.Length < 10) return null;

				line = line.Substring(9);
				var end = line.IndexOf('-');
				if(end < 0) return null;

				var caption = line.Substring(0, end);
				if(caption.Contains("-DEP-")) {
					caption = caption.Replace("-DEP-", "-DEPARTURE-");
				}
				if(caption.Contains("-DEST-")) {
					caption = caption.Replace("-DEST-", "-DESTINATION-");
				}
				if(caption.Contains("DEP-DEST:")) {
					if(caption.Contains("/DEP")) {
						caption = caption.Replace("DEP-DEST:", ffpData.DeparturePoint);
					}
					if(caption.Contains("/DEST")) {
						caption = caption.Replace("DEP-DEST:", ffpData.Destination) ;
					}
				}
				if(caption.StartsWith("FA ")) {
					caption = caption.Substring(3);
				}

				line = reader.ReadLine();
				// If the line after the header starts with two spaces, the body stays empty;
				// otherwise lines are collected until the next header line.
				if(line == null || !line.StartsWith("  ")) {
					while(line != null && !line.StartsWith("-")) {
						sb.AppendLine(line);
						line = reader.ReadLine();
					}
				}

				var text = sb.ToString();

				Sections.Add(new Section(caption, text));

				return line;
			}

			public override string ToString() {
				return base.ToString();
			}


			public static Briefing FromRawText(FiledPlan filedPlan, string rawText) {
				var x = new Briefing(filedPlan);
				x.ParseSections(rawText, filedPlan);
				x.TimeStampUTC = Time.UtcNow;
				x.Basis = new FiledData(filedPlan);
				return x;
			}

			[XmlRoot]
			public class Section {
				public String Caption;
				public String Text;
				protected Section() {
				}
				public Section(String caption, String text) {
					Caption = caption;
					// Empty text is stored as null; text over 12000 characters is cut there and
					// marked with " [..]".
					Text = String.IsNullOrEmpty(text) ? null : text;
					if(Text != null && Text.Length > 12000) {
						Text = Text.Substring(0, 12000) + " [..]";
					}

				}
				public override string ToString() {
					return "SEC: '" + Caption + "' (~" + (Text == null ? 0 : Text.Length) + " chars)";
				}
			}

			[XmlRoot]
			public class FiledData {
				public FlightRulesType Type;
				public String DeparturePoint;
				public String DestinationPoint;
				public String Route;
				public int AltitudeFeet;
				public DateTime DepartureTime;
				public DateTime ArrivalTime;

				protected FiledData() { }
				public FiledData(FiledPlan ffp) {
					Type = ffp.Type;
					DeparturePoint = ffp.DeparturePoint;
					DestinationPoint = ffp.Destination;
					Route = ffp.Route;
					AltitudeFeet = ffp.CruiseAltitudeFeet;
					DepartureTime = ffp.DepartureTimeUTC;
					ArrivalTime = ffp.GetArrivateTimeUTC();
				}
				/// <summary>
				/// Altitude counts as changed at a difference of 1000 ft or more, and times at 45
				/// minutes after rounding. For example, a 44.6 minute shift rounds to 45 and is
				/// significant, but 44.4 is not.
				/// </summary>
				public Boolean HasChangedSignificantly(FiledData fd) {
					return fd.Type != Type
						|| fd.DeparturePoint != DeparturePoint
						|| fd.DestinationPoint != DestinationPoint
						|| fd.Route != Route
						|| Math.Abs(fd.AltitudeFeet - AltitudeFeet) >= 1000
						|| Math.Abs((int) Math.Round((DepartureTime - fd.DepartureTime).TotalMinutes)) >= 45
						|| Math.Abs((int) Math.Round((ArrivalTime - fd.ArrivalTime).TotalMinutes)) >= 45;
				}
			}

		}
	}
}
