using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;

namespace lorriRo
{
	public partial class ArincDB
	{
		/// <summary>
		/// Separator of the two transition names in a path ID ("T1.T2"), as GetPathTransitions reads it.
		/// </summary>
		public const string Suffix = ".";

		public partial class AirportProcedures
		{
			public String5 AirportID_ICAO;

			/// <summary>
			/// Writes the sections in the order Deserialize reads them: ICAO id, approaches, departures,
			/// arrivals, runways, links.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(AirportID_ICAO.EncodedValue);
				writer.Write(Approaches.Count);
				foreach (Approach a in Approaches)
					a.Serialize(writer);
				writer.Write(Departures.Count);
				foreach (Departure d in Departures)
					d.Serialize(writer);
				writer.Write(Arrivals.Count);
				foreach (Arrival a in Arrivals)
					a.Serialize(writer);
				writer.Write(Runways.Count);
				foreach (ArincRunway r in Runways.Values)
					r.Serialize(writer);
				writer.Write(Links.Count);
				foreach (ProcedureLink link in Links)
					link.Serialize(writer);
			}

			/// <summary>
			/// The procedure drawn on the chart: through the link of its FAA file name and type, else
			/// the procedure of that type whose plate name is the chart's name; null when none.
			/// </summary>
			public IProcedure GetProcedureForChartByName(Charts.FileSet chart)
			{
				if (procedureIndex.Count == 0)
				{
					foreach (IProcedure p in AllProcedures())
						procedureIndex[p.PlateType + ":" + p.ID] = p;
				}
				IProcedure result;
				foreach (ProcedureLink link in Links)
				{
					if (link.ChartType == chart.ChartType && string.Equals(link.FaaName, chart.FaaFilename, StringComparison.OrdinalIgnoreCase)
						&& procedureIndex.TryGetValue(link.ChartType + ":" + link.ProcedureID, out result))
					{
						result.Plate = chart;
						return result;
					}
				}
				foreach (IProcedure p in Procedure(chart.ChartType))
				{
					if (string.Equals(p.PlateName, chart.NiceName, StringComparison.OrdinalIgnoreCase))
					{
						p.Plate = chart;
						return p;
					}
				}
				return null;
			}
		}
	}
}
