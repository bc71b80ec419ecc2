/*
 * Holds one navaid record and reads it from the NavaidInfo.db data file. The ids, name, city and
 * location come from the Header given to Deserialize, and the other fields are read in sequence
 * from a BinaryReader. The type string is stored as an index into a shared table and also parsed
 * into a NavaidType, which drives IsVor and the icon chosen by GetNavaidIcon. The static
 * constructor sets the path and format version and may open DataFile when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.IO;

using lorriRo.Data;

namespace lorriRo {
	public partial class NavDB {
        public partial class NavaidInfo : IReferencePoint, IDataFileItem<NavaidInfo.Header, NavaidInfo> {
            #region Fields
            public string LocationID;
            public string uniqueId;
            public string FacilityId;
            byte typeCodeIndex;
            /// <summary>
            /// Table of distinct type strings shared by all instances; each navaid keeps only its
            /// byte index into it.
            /// </summary>
            static List<string> typeCodes = new List<string>();
            NavaidType typeCode;
            public DateTime EffectiveDate;
            public string Name;
            public string City;
            public string State;
            public string ClassCode;
            public string Hours;
            public Coordinate Location;
            public int Elevation;
            public string MagneticVariation;
            public string RadioCallName;
            public bool SimulVoiceFeature;
            public bool AutomaticVoiceId;
            public string MonitoringCategory;
            public string TACANChannel;
            public string Frequency;
            public string FanMarkerType;
            public string FanMarkerBearing;
            public string ProtectedFreqAltitude;
            public bool ZmarkerAvail;
            public string WeatherPhoneNumber;
            public string FssIdent;
            public string FssName;
            public string FssHours;
            #endregion Fields

            public string TypeCodeStr {
                get {
                    return typeCodes[ typeCodeIndex ];
                }
                // For a new string IndexOf returns -1, which the byte cast turns into 255 in the
                // default unchecked context; that value triggers appending. Example: with the
                // table ["VOR"], setting "NDB" gives 255, then index 1, and the table becomes
                // ["VOR", "NDB"].
                set {
                    typeCodeIndex = (byte)typeCodes.IndexOf( value );
                    if ( typeCodeIndex == 255 ) {
                        typeCodeIndex = (byte)typeCodes.Count;
                        typeCodes.Add( value );
                    }
                    // The parsed enum is cached next to the string, so TypeCode needs no parsing.
                    typeCode = ParseNavaidTypeCode( value );
                }
            }
            public NavaidType TypeCode {
                get {
                    return typeCode;
                }
            }
            /// <summary>
            /// The first call loads every icon, with vorIcon serving as the loaded flag. Each icon
            /// has a normal and a gray image, except the custom one, which uses CreateWithMask.
            /// Types not listed, including _Undefined_, get the default icon.
            /// </summary>
            public static AlphaBitmap GetNavaidIcon(NavaidType typeCode) {
                if ( vorIcon == null ) {
                    vorIcon = new AlphaBitmap(Constants.ImagesDir + "VOR.png", Constants.ImagesDir + "VOR_Gray.png");
                    vortacIcon = new AlphaBitmap(Constants.ImagesDir + "VORTAC.png", Constants.ImagesDir + "VORTAC_Gray.png");
                    vordmeIcon = new AlphaBitmap(Constants.ImagesDir + "VORDME.png", Constants.ImagesDir + "VORDME_Gray.png");
                    defaultIcon = new AlphaBitmap(Constants.ImagesDir + "Default.png", Constants.ImagesDir + "Default_Gray.png");
                    fixIcon = new AlphaBitmap(Constants.ImagesDir + "FIX.png", Constants.ImagesDir + "FIX_Gray.png");
                    ndbIcon = new AlphaBitmap(Constants.ImagesDir + "NDB.png", Constants.ImagesDir + "NDB_Gray.png");
                    customIcon = AlphaBitmap.CreateWithMask(Constants.ImagesDir + "CustomLocation.png");
                }

                switch ( typeCode ) {
                    case NavaidType.VORTAC: return vortacIcon;
                    case NavaidType.VORDME: return vordmeIcon;
                    case NavaidType.VOR: return vorIcon;
                    case NavaidType.NDB: return ndbIcon;
                    case NavaidType.FIX: return fixIcon;
                    case NavaidType.CustomLocation: return customIcon;
                    default: return defaultIcon;
                }
            }

            /// <summary>
            /// Checks run in order, so the exact strings "VORTAC" and "VOR/DME" are caught before
            /// the general "VOR" prefix. "NDB" may appear anywhere in the string, so "NDB/DME"
            /// gives NDB. Anything unmatched yields _Undefined_, and a null string throws at the
            /// first StartsWith.
            /// </summary>
            public static NavaidType ParseNavaidTypeCode( string typeCode ) {
                if ( typeCode  == "VORTAC" )
                    return NavaidType.VORTAC;
                if ( typeCode == "VOR/DME" )
                    return NavaidType.VORDME;
                if ( typeCode.StartsWith( "VOR" ) )
                    return NavaidType.VOR;
                if ( typeCode.StartsWith( "FIX" ) )
                    return NavaidType.FIX;
                if ( typeCode.Contains( "NDB" ) )
                    return NavaidType.NDB;
                if ( typeCode == "LatLong" )
                    return NavaidType.CustomLocation;
                return NavaidType._Undefined_;
            }

            string IReferencePoint.ID {
                get {
                    return LocationID;
                }
            }
            Coordinate IReferencePoint.Location {
                get {
                    return Location;
                }
                set {
                    Location = value;
                }
            }

        /// <summary>
        /// Compares enum values, so every NavaidType whose value lies from VOR through VORDME
        /// counts as a VOR.
        /// </summary>
        public bool IsVor { get { return this.TypeCode >= NavaidType.VOR && this.TypeCode <= NavaidType.VORDME; } }

        /// <summary>
        /// Callers set this flag; nothing in this class reads it.
        /// </summary>
        bool hydrated;
        public bool IsHydrated {
            get {
                return hydrated;
            }
            set {
                hydrated = value;
            }
        }

        static AlphaBitmap vorIcon;
        static AlphaBitmap vortacIcon;
        static AlphaBitmap vordmeIcon;
        static AlphaBitmap defaultIcon;
        static AlphaBitmap fixIcon;
        static AlphaBitmap ndbIcon;
        static AlphaBitmap customIcon;

			#region Navaid Db Methods
			/// <summary>
			/// Runs once before the type is first used. Initialize(false) opens the file only when
			/// Constants.AutoInitializeDataFiles is set; otherwise DataFile stays null until
			/// Initialize(true) is called.
			/// </summary>
			static NavaidInfo() {
				DataFilePath = Constants.NavDBDir + "NavaidInfo.db";
                DataFileFormatVersion = 100005;
                Initialize( false );
            }
            public static string DataFilePath;
            public static DataFile<NavaidInfo.Header, NavaidInfo> DataFile;
            public static int DataFileFormatVersion;
            #region IDataFileItem Methods
            /// <summary>
            /// Does nothing if a file is already open. Any exception is logged and swallowed, which
            /// leaves DataFile null.
            /// </summary>
            public static void Initialize( bool forced ) {
                try {
                    if ( DataFile == null )
                        if ( forced || Constants.AutoInitializeDataFiles )
                            DataFile = new DataFile<Header, NavaidInfo>( DataFilePath, new Header.Serializer(), null, DataFileFormatVersion, false );
                } catch ( Exception ex ) {
                    Log.Error( "Exception initializing NavaidInfo Db from file {0}: {1}", DataFilePath, ex );
                }
            }

            /// <summary>
            /// The header alone decides the match; the record body adds nothing to it.
            /// </summary>
            MatchType IDataFileItem<Header, NavaidInfo>.IsTextMatch( byte[] searchText, bool idOnly, MatchType hdrMatchResult ) {
                return hdrMatchResult;
            }

            Coordinate IDataFileItem<Header, NavaidInfo>.Location {
                get {
                    return Location;
                }
            }
            Header IDataFileItem<Header, NavaidInfo>.CreateHeader() {
                return Header.Create( this );
            }

            /// <summary>
            /// The reads must follow the exact order and types in which the record body was
            /// written. Adding, removing or reordering one read shifts every field after it. The
            /// date is stored as an Int64 and converted by Time.CreateDateTime.
            /// </summary>
            public static NavaidInfo Deserialize( Header header, BinaryReader reader ) {
                NavaidInfo navaid = new NavaidInfo();

                navaid.FacilityId = header.FacilityId;
                navaid.LocationID = header.LocationID;
                navaid.Name = header.Name;
                navaid.City = header.City;
                navaid.Location = header.Location;

                navaid.uniqueId = reader.ReadString();
                // Goes through the TypeCodeStr setter, so the shared type table and TypeCode are
                // updated as well.
                navaid.TypeCodeStr = reader.ReadString();
                navaid.EffectiveDate = Time.CreateDateTime( reader.ReadInt64(), "yyyy/MM/dd" );
                navaid.State = reader.ReadString();
                navaid.ClassCode = reader.ReadString();
                navaid.Hours = reader.ReadString();
                navaid.Elevation = reader.ReadInt32();
                navaid.MagneticVariation = reader.ReadString();
                navaid.RadioCallName = reader.ReadString();
                navaid.SimulVoiceFeature = reader.ReadBoolean();
                navaid.AutomaticVoiceId = reader.ReadBoolean();
                navaid.MonitoringCategory = reader.ReadString();
                navaid.TACANChannel = reader.ReadString();
                navaid.Frequency = reader.ReadString();
                navaid.FanMarkerType = reader.ReadString();
                navaid.FanMarkerBearing = reader.ReadString();
                navaid.ProtectedFreqAltitude = reader.ReadString();
                navaid.ZmarkerAvail = reader.ReadBoolean();
                navaid.WeatherPhoneNumber = reader.ReadString();
                navaid.FssIdent = reader.ReadString();
                navaid.FssName = reader.ReadString();
                navaid.FssHours = reader.ReadString();

                navaid.LocationID = header.LocationID;
                return navaid;
            }
            #endregion
            #endregion
        }
	}
}
