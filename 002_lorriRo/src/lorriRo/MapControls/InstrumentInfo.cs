/*
 * Describes one on-screen instrument by its type, position, size, color and an optional
 * configuration string, in a form XmlSerializer can save and restore. The static members build
 * default layouts. Each choice among them depends on orientation flags in Constants, on whether
 * the aviation map is in instrument panel mode, and on EFIS and battery availability.
 * AllInstruments lists the selectable instruments, sorted by their UI labels. GetNiceName supplies
 * those labels, and timer labels are read from the countdown timer slot assignments. Clone gives a
 * separate copy whose position and size can be edited on their own.
 */
using System.Collections.Generic;
using System.Windows;
using System.Xml.Serialization;
using Point = System.Drawing.Point;

namespace lorriRo.MapControls
{
    public class InstrumentInfo
    {
        /// <summary>
        /// The constructors and the TypeName setter write this field directly. Only assignments
        /// through the Type property turn CDI into HSI.
        /// </summary>
        private InstrumentType type;
        /// <summary>
        /// This stays 0 unless set, except that the constructor gives TrafficInstrument a size of
        /// 3.
        /// </summary>
        private int size;
        private InstrumentColor color;
        private int x, y;
        /// <summary>
        /// A public field, so XmlSerializer saves it with the other settings. Nothing in this class
        /// reads or writes it.
        /// </summary>
        public string Configuration;

        /// <summary>
        /// Returns a list of default instrument values
        /// </summary>
        /// <returns>a list of default instrument values</returns>
        public static List<InstrumentInfo> GetPanelInstrumentsDefaults(bool withArtificalHorizon)
        {
            InstrumentInfo info;
            List<InstrumentInfo> defaults = new List<InstrumentInfo>();
            // i and j are the X positions of the left and right columns, si and k place the large
            // centre instrument, and x is the Y of the lower row. In landscape the speedometer
            // lands at (139,0) and the vertical speedometer at (581,216). In portrait they land at
            // (0,0) and (260,444).
            int i = 139, si = 332, j = 581, k = 82, x = 216;
            if (Constants.IsPortraitMode)
            {
                i = 0;
                j = 260;
                k = 196;
                si = 100;
                x = 444;
            }
            // The centre slot shows the artificial horizon when requested, otherwise the HSI.
            // Either way it is size 2.
            if (withArtificalHorizon)
                info = new InstrumentInfo(InstrumentType.ArtificialHorizon, si, k);
            else
                info = new InstrumentInfo(InstrumentType.HSI, si, k);
            info.Size = 2;
            defaults.Add(info);
            defaults.Add(new InstrumentInfo(InstrumentType.Speedometer, i, 0));
            defaults.Add(new InstrumentInfo(InstrumentType.Altimeter, j, 0));
            // When the horizon takes the centre, the HSI moves to the lower-left slot at size 1.
            // Otherwise the turn rate indicator fills that slot.
            if (withArtificalHorizon)
                info = new InstrumentInfo(InstrumentType.HSI, i, x);
            else
                info = new InstrumentInfo(InstrumentType.TurnRateIndicator, i, x);
            info.Size = 1;
            defaults.Add(info);
            defaults.Add(new InstrumentInfo(InstrumentType.VerticalSpeedometer, j, x));
            // The landscape defaults are (344,422) at size 3. The portrait branch below changes
            // these to (78,672) at size 2.
            InstrumentInfo profile = new InstrumentInfo(InstrumentType.VerticalProfile, 344, 422);
            profile.Size = 3;
            // In landscape the text instruments share the top edge. Otherwise they stack in a
            // column at X 400, 40 pixels apart, from Y 216 to 376.
            if (Constants.IsLandscapeMode)
            {
                defaults.Add(new InstrumentInfo(InstrumentType.Course, 0, 0));
                defaults.Add(new InstrumentInfo(InstrumentType.Bearing, 80, 0));
                defaults.Add(new InstrumentInfo(InstrumentType.Turn, 0, 40));
                defaults.Add(new InstrumentInfo(InstrumentType.XTE, 392, 0));
                defaults.Add(new InstrumentInfo(InstrumentType.ETEFinal, 472, 0));
            }
            else
            {
                defaults.Add(new InstrumentInfo(InstrumentType.Course, 400, 216));
                defaults.Add(new InstrumentInfo(InstrumentType.Bearing, 400, 256));
                defaults.Add(new InstrumentInfo(InstrumentType.Turn, 400, 296));
                defaults.Add(new InstrumentInfo(InstrumentType.XTE, 400, 336));
                defaults.Add(new InstrumentInfo(InstrumentType.ETEFinal, 400, 376));
                profile.Size = 2;
                profile.X = 78;
                profile.Y = 672;
            }
            defaults.Add(profile);
            return defaults;
        }

        /// <summary>
        /// Gets the basic instruments defaults.
        /// </summary>
        /// <value>The instruments defaults.</value>
        public static List<InstrumentInfo> BasicInstrumentsDefaults
        {
            // A new list is built on every read, so callers may change it freely. Reading it
            // requires AviationMap.Instance to exist.
            get
            {
                List<InstrumentInfo> defaults = new List<InstrumentInfo>();
                if (Constants.IsLandscapeMode)
                {
                    // The green course tape is only added when the map is not in instrument panel
                    // mode.
                    if (!AviationMap.Instance.IsInstrumentPanelMode)
                        defaults.Add(new InstrumentInfo(InstrumentType.CourseTape, 150, 0, InstrumentColor.Green));
                    defaults.Add(new InstrumentInfo(InstrumentType.Speed, 0, 0));
                    defaults.Add(new InstrumentInfo(InstrumentType.Course, 80, 0));
                    defaults.Add(new InstrumentInfo(InstrumentType.Altitude, 0, 40));
                    defaults.Add(new InstrumentInfo(InstrumentType.FixQuality, 0, 80));
                    defaults.Add(new InstrumentInfo(InstrumentType.Bearing, 640, 0));
                    defaults.Add(new InstrumentInfo(InstrumentType.Turn, 720, 0));
                    defaults.Add(new InstrumentInfo(InstrumentType.XTE, 720, 40));
                    defaults.Add(new InstrumentInfo(InstrumentType.VMG, 720, 80));
                    defaults.Add(new InstrumentInfo(InstrumentType.ETEFinal, 720, 130));
                }
                else
                {
                    // In portrait the course tape starts 10 pixels left of the edge, and the other
                    // instruments fill one row 80 pixels apart.
                    if (!AviationMap.Instance.IsInstrumentPanelMode)
                        defaults.Add(new InstrumentInfo(InstrumentType.CourseTape, -10, 0, InstrumentColor.Green));
                    defaults.Add(new InstrumentInfo(InstrumentType.Speed, 0, 0));
                    defaults.Add(new InstrumentInfo(InstrumentType.FixQuality, 0, 40));
                    defaults.Add(new InstrumentInfo(InstrumentType.Bearing, 240, 0));
                    defaults.Add(new InstrumentInfo(InstrumentType.XTE, 320, 0));
                    defaults.Add(new InstrumentInfo(InstrumentType.ETEFinal, 400, 0));
                    defaults.Add(new InstrumentInfo(InstrumentType.Altitude, 80, 0));
                    defaults.Add(new InstrumentInfo(InstrumentType.Course, 160, 0));
                }
                return defaults;
            }
        }

        /// <summary>
        /// Gets the extended instruments defaults.
        /// </summary>
        /// <value>The extended instruments defaults.</value>
        public static List<InstrumentInfo> ExtendedInstrumentsDefaults
        {
            get
            {
                InstrumentInfo l;
                if (Constants.IsLandscapeMode)
                {
                    // The landscape extended layout is the basic layout plus extra instruments.
                    // That includes the course tape whenever basic adds it.
                    var defaults = new List<InstrumentInfo>(BasicInstrumentsDefaults);
                    defaults.Add(new InstrumentInfo(InstrumentType.FlightTime, 0, 90));
                    defaults.Add(new InstrumentInfo(InstrumentType.Time, 0, 130));
                    defaults.Add(new InstrumentInfo(InstrumentType.DistFinal, 720, 170));
                    defaults.Add(new InstrumentInfo(InstrumentType.ETEWaypoint, 720, 220));
                    defaults.Add(new InstrumentInfo(InstrumentType.DistWaypoint, 720, 260));
                    defaults.Add(new InstrumentInfo(InstrumentType.VerticalSpeedToTarget, 560, 0, InstrumentColor.Yellow));
                    defaults.Add(new InstrumentInfo(InstrumentType.VerticalSpeed, 160, 0));
                    // The landscape vertical profile is enlarged to size 3 at (220,430).
                    l = new InstrumentInfo(InstrumentType.VerticalProfile, 220, 430);
                    l.Size = 3;
                    defaults.Add(l);
                    return defaults;
                }
                else
                {
                    // The portrait extended layout is built from scratch. It is a grid with
                    // columns 80 pixels apart and rows at Y 24, 64 and 104.
                    List<InstrumentInfo> defaults = new List<InstrumentInfo>();
                    if (!AviationMap.Instance.IsInstrumentPanelMode)
                        defaults.Add(new InstrumentInfo(InstrumentType.CourseTape, -10, 0, InstrumentColor.Green));
                    defaults.Add(new InstrumentInfo(InstrumentType.Speed, 0, 24));
                    defaults.Add(new InstrumentInfo(InstrumentType.FixQuality, 0, 104));
                    defaults.Add(new InstrumentInfo(InstrumentType.Altitude, 80, 24));
                    // The portrait profile uses size 1 so it fits one grid cell.
                    defaults.Add(new InstrumentInfo(InstrumentType.VerticalProfile, 160, 24) { Size = 1 });
                    defaults.Add(new InstrumentInfo(InstrumentType.FlightTime, 320, 24));
                    defaults.Add(new InstrumentInfo(InstrumentType.Time, 400, 24));
                    // White marks the final-destination group and green marks the waypoint group.
                    // Yellow marks the targeting instruments.
                    defaults.Add(new InstrumentInfo(InstrumentType.Final, 240, 64, InstrumentColor.White));
                    defaults.Add(new InstrumentInfo(InstrumentType.ETEFinal, 320, 64, InstrumentColor.White));
                    defaults.Add(new InstrumentInfo(InstrumentType.DistFinal, 400, 64, InstrumentColor.White));
                    defaults.Add(new InstrumentInfo(InstrumentType.VerticalSpeedToTarget, 80, 104, InstrumentColor.Yellow));
                    defaults.Add(new InstrumentInfo(InstrumentType.VerticalSpeed, 0, 104));
                    defaults.Add(new InstrumentInfo(InstrumentType.Waypoint, 240, 104, InstrumentColor.Green));
                    defaults.Add(new InstrumentInfo(InstrumentType.ETEWaypoint, 320, 104, InstrumentColor.Green));
                    defaults.Add(new InstrumentInfo(InstrumentType.DistWaypoint, 400, 104, InstrumentColor.Green));
                    defaults.Add(new InstrumentInfo(InstrumentType.Bearing, 160, 64, InstrumentColor.Yellow));
                    defaults.Add(new InstrumentInfo(InstrumentType.Course, 0, 64));
                    defaults.Add(new InstrumentInfo(InstrumentType.XTE, 80, 64));
                    defaults.Add(new InstrumentInfo(InstrumentType.Turn, 160, 104, InstrumentColor.Yellow));
                    return defaults;
                }
            }
        }

        /// <summary>
        /// Gets the basic list of instruments.
        /// </summary>
        /// <value>The basic list of instruments.</value>
        public static List<InstrumentInfo> AllInstruments
        {
            get
            {
                // The order in this list does not matter, because the result is sorted by label
                // below.
                List<InstrumentType> types = new List<InstrumentType>(
                    new InstrumentType[] { InstrumentType.Altitude, InstrumentType.FlightTime,
                    InstrumentType.Course, InstrumentType.Speed, InstrumentType.FixQuality,
                    InstrumentType.Bearing, InstrumentType.BearingFinal, InstrumentType.Turn,
                    InstrumentType.TurnTimer, InstrumentType.XTE, InstrumentType.VMG,
                    InstrumentType.CourseTape, InstrumentType.ETAFinal, InstrumentType.ETAWaypoint,
                    InstrumentType.ETEFinal, InstrumentType.ETEWaypoint, InstrumentType.DistFinal,
                    InstrumentType.DistWaypoint, InstrumentType.Time, InstrumentType.Waypoint,
                    InstrumentType.Final, InstrumentType.VerticalSpeedToTarget,
                    InstrumentType.VerticalSpeed, InstrumentType.VerticalProfile, 
                    //Panel-Instruments
                    InstrumentType.Speedometer, InstrumentType.VerticalSpeedometer,
                    InstrumentType.Altimeter, InstrumentType.TurnRateIndicator,
                    InstrumentType.HSI, InstrumentType.CDI, InstrumentType.ArtificialHorizon,
                    //Extra Instruments
                    InstrumentType.AltitudeAGL, InstrumentType.AdsbStatus, InstrumentType.TrafficInstrument,
                    InstrumentType.AltSetting, InstrumentType.PressureAlt, InstrumentType.TargetAltitude,
                    InstrumentType.CurrentLocation, InstrumentType.Timer1, InstrumentType.Timer2,
                    InstrumentType.Timer3, InstrumentType.Timer4, InstrumentType.Timer5,
                    InstrumentType.AngleOfAttack, InstrumentType.AirTemp});
                // The battery gauge is offered only when Constants.HasBattery is true.
                if (Constants.HasBattery)
                    types.Add(InstrumentType.BatteryLevel);

                // When EFIS is enabled, the toggle is always offered. The speed, altitude and
                // vertical speed tapes are added while EFIS is active, and the 3D view is added
                // while it is not.
                if (EFIS.Instance.IsEnabled)
                {
                    types.Add(InstrumentType.EfisToggle);
                    if (EFIS.Instance.IsActive)
                    {
                        types.Add(InstrumentType.GrndSpdTape);
                        types.Add(InstrumentType.AltitudeTape);
                        types.Add(InstrumentType.VertSpdTape);
                    }
                    else
                        types.Add(InstrumentType.View3D);
                }

                List<InstrumentInfo> instruments = new List<InstrumentInfo>();
                // Each entry sits at (0,0) with the default color and size 0. The exception is
                // TrafficInstrument, which the constructor sets to size 3.
                foreach (InstrumentType type in types)
                    instruments.Add(new InstrumentInfo(type, 0, 0));

                // The order comes from string.CompareTo on labels, which is culture-sensitive.
                // List.Sort is not stable, so entries with equal labels can appear in either
                // order. Examples are Speed and Speedometer, both labelled "Speed", and Altitude,
                // Altimeter and AltitudeTape, all labelled "Altitude".
                instruments.Sort(delegate (InstrumentInfo a, InstrumentInfo b) { return a.NiceName.CompareTo(b.NiceName); });
                return instruments;
            }
        }

        /// <summary>
        /// Creates a new InstrumentInfo
        /// </summary>
        public InstrumentInfo() { }

        /// <summary>
        /// Creates a new InstrumentInfo
        /// </summary>
        /// <param name="type">Type of instrument</param>
        /// <param name="x">X position</param>
        /// <param name="y">Y position</param>
        public InstrumentInfo(InstrumentType type, int x, int y)
        {
            // Assigning the field here skips the CDI-to-HSI mapping in the Type setter.
            this.type = type;
            this.x = x;
            this.y = y;
            // A traffic map is large by default. Every other type keeps size 0 until a caller sets
            // Size.
            if (type == InstrumentType.TrafficInstrument)
                this.size = 3;
        }

        /// <summary>
        /// Creates a new InstrumentInfo
        /// </summary>
        /// <param name="type">Type of instrument</param>
        /// <param name="x">X position</param>
        /// <param name="y">Y position</param>
        /// <param name="color">Color of instrument</param>
        public InstrumentInfo(InstrumentType type, int x, int y, InstrumentColor color)
            : this(type, x, y)
        {
            // The three-argument constructor runs first, so a TrafficInstrument still gets size 3
            // here.
            this.color = color;
        }

        /// <summary>
        /// Instrument type
        /// </summary>
        [XmlIgnore]
        public InstrumentType Type
        {
            get { return type; }
            set
            {
                // A CDI assigned through this property is stored and read back as HSI.
                if (value == InstrumentType.CDI)
                    value = InstrumentType.HSI;
                type = value;
            }
        }

        /// <summary>
        /// XmlSerializer saves the type as its enum name under a "Type" element, because the Type
        /// property itself is ignored. On load this setter parses the name back with
        /// Utilities.Enums.Parse and writes the field directly.
        /// </summary>
        [XmlElement("Type")]
        public string TypeName
        {
            get { return type.ToString(); }
            set { type = Utilities.Enums.Parse<InstrumentType>(value); }
        }

        /// <summary>
        /// Size of instrument (for those that support more than one size
        /// </summary>
        public int Size
        {
            get { return size; }
            // No range check is made here. The default layouts use sizes 1 to 3, and 0 means no
            // size was set.
            set { size = value; }
        }

        /// <summary>
        /// Splitscreen color of instrument
        /// </summary>
        public InstrumentColor Color
        {
            get { return color; }
            // The layouts use White, Green and Yellow to group related instruments. Instruments
            // created without a color keep the default enum value.
            set { color = value; }
        }

        /// <summary>
        /// X position of instrument
        /// </summary>
        public int X
        {
            get { return x; }
            // X and Y hold the pixel values passed in by the default layouts.
            set { x = value; }
        }

        /// <summary>
        /// Y position of instrument
        /// </summary>
        public int Y
        {
            get { return y; }
            set { y = value; }
        }

        /// <summary>
        /// Gets a (front end) nice name (for UI).
        /// </summary>
        /// <value>Instrument name</value>
        [XmlIgnore]
        public string NiceName
        {
            // This reads the Type property, so after a CDI is assigned through Type, the label is
            // the HSI label.
            get { return GetNiceName(Type); }
        }

        public static string GetNiceName(InstrumentType instType)
        {
            // Several types share a label: Speed and Speedometer, and Altitude, Altimeter and
            // AltitudeTape. Any type without a case falls back to its enum name.
            switch (instType)
            {
                case InstrumentType.Altitude:
                    return "Altitude";
                case InstrumentType.Bearing:
                    return "Bearing";
                case InstrumentType.BearingFinal:
                    return "Bearing -Final";
                case InstrumentType.Course:
                    return "Course";
                case InstrumentType.CourseTape:
                    return "Course Tape";
                case InstrumentType.DistFinal:
                    return "Dist -Final";
                case InstrumentType.DistWaypoint:
                    return "Dist -Waypoint";
                case InstrumentType.ETAFinal:
                    return "ETA -Final";
                case InstrumentType.ETAWaypoint:
                    return "ETA -Waypoint";
                case InstrumentType.ETEFinal:
                    return "ETE -Final";
                case InstrumentType.ETEWaypoint:
                    return "ETE -Waypoint";
                case InstrumentType.FlightTime:
                    return "Flight Time";
                case InstrumentType.Speed:
                    return "Speed";
                case InstrumentType.FixQuality:
                    return "Fix Quality";
                case InstrumentType.Time:
                    return "Local Time";
                case InstrumentType.Turn:
                    return "Turn";
                case InstrumentType.TurnTimer:
                    return "Turn Timer";
                case InstrumentType.VMG:
                    return "VMG";
                case InstrumentType.XTE:
                    return "XTE";
                case InstrumentType.Final:
                    return "Final";
                case InstrumentType.Waypoint:
                    return "Waypoint";
                case InstrumentType.VerticalSpeedToTarget:
                    return "VS -Target";
                case InstrumentType.VerticalSpeed:
                    return "VS";
                case InstrumentType.VerticalProfile:
                    return "Vertical Profile";
                case InstrumentType.VerticalSpeedometer:
                    return "Vert Speed";
                case InstrumentType.Speedometer:
                    return "Speed";
                case InstrumentType.TurnRateIndicator:
                    return "Turn Rate";
                case InstrumentType.ArtificialHorizon:
                    return "Artificial Horizon -AHRS";
                case InstrumentType.HSI:
                    return "HSI -AHRS";
                case InstrumentType.Altimeter:
                    return "Altitude";
                case InstrumentType.AltitudeAGL:
                    return "Altitude -AGL";
                case InstrumentType.AdsbStatus:
                    return "ADS-B Status";
                case InstrumentType.TrafficInstrument:
                    return "Traffic -Map";
                case InstrumentType.TrafficStatus:
                    return "Traffic -Status";
                case InstrumentType.View3D:
                    return "3D View";
                case InstrumentType.EfisToggle:
                    return "EFIS -Toggle";
                case InstrumentType.BatteryLevel:
                    return "Battery Level";
                case InstrumentType.AltSetting:
                    return "Alt Setting";
                case InstrumentType.PressureAlt:
                    return "Pressure Alt";
                case InstrumentType.TargetAltitude:
                    return "Target Alt";
                case InstrumentType.CurrentLocation:
                    return "Cur Location";
                case InstrumentType.Timer1:
                case InstrumentType.Timer2:
                case InstrumentType.Timer3:
                case InstrumentType.Timer4:
                case InstrumentType.Timer5:
                    // The five timer types share one handler, which adds the name of the assigned
                    // timer when one exists.
                    return GetTimerNiceName(instType);
                case InstrumentType.GrndSpdTape:
                    return "Ground Speed";
                case InstrumentType.AltitudeTape:
                    return "Altitude";
                case InstrumentType.VertSpdTape:
                    return "Vert Speed";
                case InstrumentType.AngleOfAttack:
                    return "Angle of Attack";
                case InstrumentType.AirTemp:
                    return "Temperature";
            }
            // Types without a case fall back to their enum name.
            return instType.ToString();
        }

        private static string GetTimerNiceName(InstrumentType a)
        {
            // This expects Timer1 through Timer5 to be consecutive enum values, so that Timer3
            // gives index 2. That index picks the slot, and i+1 gives the number shown.
            int i = (int)a - (int)InstrumentType.Timer1;
            // If a slot holds a timer named "Fuel", Timer2 reads "Timer 2 -Fuel". A null slot
            // gives only "Timer 2".
            CountdownTimer T = CountdownTimer.TimerInstrument.SlotAssignments[i];
            if (T != null)
                return "Timer " + (i + 1) + " -" + T.Name;
            return "Timer " + (i + 1);
        }

        /// <summary>
        /// Returns a nice name of instrument
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Lists and pickers that call ToString therefore show the UI label rather than the
            // enum name.
            return NiceName;
        }

        public InstrumentInfo Clone()
        {
            // MemberwiseClone makes a shallow copy of the fields. Changing the clone's position,
            // size, color or type does not affect the original.
            return (InstrumentInfo)MemberwiseClone();
        }
    }
}
