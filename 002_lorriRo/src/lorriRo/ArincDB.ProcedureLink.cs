/*
 * Maps an FAA-named chart to a procedure ID and chart type, with binary read and write that use
 * matching field order. On read, procedure IDs over five characters are cut at their first dash,
 * and IDs that cannot be cut are tallied in a static counter. Also declares the state of a
 * procedure loaded into a flight plan, whose derived properties all read through its path set.
 */
using lorriRo.Data;
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo
{
    partial class ArincDB
    {
        public class ProcedureLink
        {
            public string FaaName;
            /// <summary>
            /// Shared across all instances. It counts IDs read that were longer than five
            /// characters but had no dash after the first character, and nothing here resets it.
            /// </summary>
            public static int LongIDCount;
            string procedureId;
            public string ProcedureID { get => procedureId; set => procedureId = value; }
            public Charts.Type ChartType;
            public override string ToString()
            {
                return "ID: " + ProcedureID + ", FAA: " + FaaName + ", Type: " + ChartType + "/";
            }
            public ProcedureLink() { }
            /// <summary>
            /// BinaryWriter writes each string with a length prefix, and a null FaaName or
            /// ProcedureID makes Write throw. The chart type is narrowed to a single byte.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(FaaName);
                writer.Write((byte)ChartType);
                writer.Write(ProcedureID);
            }
            public static ProcedureLink Deserialize(BinaryReader reader)
            {
                var link = new ProcedureLink();
                link.FaaName = reader.ReadString();
                link.ChartType = (Charts.Type)reader.ReadByte();
                link.ProcedureID = reader.ReadString();
                // IDs of up to five characters are kept as read. Longer ones are cut before the
                // first dash, e.g. "ABC12-X" (7 characters, dash at index 5) becomes "ABC12". With
                // no dash, or a dash at index 0, the full ID is kept and counted.
                int len = link.ProcedureID.Length, expLen = 5;
                if (len > expLen)
                {
                    int firstDash = link.ProcedureID.IndexOf('-');
                    if (firstDash > 0)
                        link.ProcedureID = link.ProcedureID.Substring(0, firstDash);
                    else
                        LongIDCount++;
                }
                return link;
            }
        }
        public abstract partial class LoadedProcedure<T> : ILoadedRoutePath, ILoadedProcedure where T : ProcedureElement
        {
            FlightPlan flightPlan;
            Waypoint airport;
            ProcedurePath<T>.Set path;
            int verticalRateFpm;
            List<Waypoint> waypointList;
            string pathTypeText;
            bool isPlateLoaded;
            public abstract Charts.Type PlateType { get; }
            public abstract string PathType { get; }
            public string ShortName { get { return Procedure.ID; } }
            public FlightPlan FlightPlan { get => flightPlan; private set => flightPlan = value; }
            public Waypoint Airport { get => airport; private set => airport = value; }
            public ProcedurePath<T>.Set Path { get => path; private set => path = value; }
            IProcedurePathSet ILoadedProcedure.Path { get { return Path; } }
            /// <summary>
            /// Procedure, ShortName, IsEmpty and Plate all read through Path, so Path must be set
            /// before any of them is used.
            /// </summary>
            public IProcedure Procedure { get { return Path.Procedure; } }
            public int VerticalRateFPM { get => verticalRateFpm; set => verticalRateFpm = value; }
            public bool IsEmpty { get { return Path.Procedure.IsEmpty; } }
            protected abstract void OnUnassign();
            public Charts.FileSet Plate { get { return Path.Procedure.Plate; } }
            /// <summary>
            /// True once waypoints have been added, or when the path has none to add, so an empty
            /// path counts as already loaded.
            /// </summary>
            public bool IsLoadedToFlightPlan { get { return waypointList.Count > 0 || Path.WaypointCount == 0; } }
            public List<Waypoint> Waypoints { get { return waypointList; } }

        }
    }
}
