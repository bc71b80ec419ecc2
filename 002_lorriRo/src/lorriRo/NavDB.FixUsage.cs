using lorriRo.Data;

namespace lorriRo
{
    partial class NavDB
    {
        /// <summary>
        /// Defines the purpose of a fix, such as a RNAV point, reporting point, etc.
        /// </summary>
        public enum FixUsage : byte
        {
            /// <summary>
            /// No fixes match
            /// </summary>
            _None = 0,
            /// <summary>
            /// A RNAV point
            /// </summary>
            RNAV = 1,
            /// <summary>
            /// A reporting point
            /// </summary>
            REP_PT = 2,
            /// <summary>
            /// Computer navigation fix
            /// </summary>
            CNF = 3,
            /// <summary>
            /// A waypoint
            /// </summary>
            WP = 4,
            /// <summary>
            /// Navigation reference system waypoint
            /// </summary>
            NRS_WP = 5,
            /// <summary>
            /// GPS waypoint
            /// </summary>
            GPS_WP = 6,
            /// <summary>
            /// Visual Flight Rules waypoint
            /// </summary>
            VFR_WP = 7,
            /// <summary>
            /// Military waypoint
            /// </summary>
            MIL_WP = 8,
            /// <summary>
            /// Military reporting point
            /// </summary>
            MIL_REP_PT = 9,
            /// <summary>
            /// Coordination fix
            /// </summary>
            COORDN_FIX = 10,
            /// <summary>
            /// Radar fix
            /// </summary>
            RADAR = 11
        };

        /// <summary>
        /// Interface for "reference points", such as airports, fixes, and navaids.
        /// </summary>
        public interface IReferencePoint
        {
            /// <summary>
            /// Identifier used for lookup and display.
            /// </summary>
            string ID { get; }
            /// <summary>
            /// Settable so a reference point can be repositioned after it is created.
            /// </summary>
            Coordinate Location { get; set; }
        }
    }
}
