/*
 * Holds per-flight-phase alert thresholds, grouped as don't-sink, terrain, obstruction and
 * air-traffic settings, and reads them from XML attributes or from a binary stream in a fixed
 * order. Every settings class pairs a Serialize that writes fields in that order with a
 * Deserialize that must read them back the same way, with a boolean written before each optional
 * part. After loading, AlertSettings.EnsureComplete calls the nested EnsureComplete methods in
 * turn. These fill unset values from per-phase, per-severity default tables and drop parts that do
 * not apply to the phase. ObstructionSubSettings.UpdateCalculations derives runtime distances from
 * the aircraft's current speed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;


namespace lorriRo.Alerting
{
	//  ()()()()()()()()()()()()(#)()()()()()()()()()()()()
	//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
	//    AlertSettings
	//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
	//	()()()()()()()()()()()()()/\()()()()()()()()()()()()

	[XmlRoot("Alerts")]
	public class AlertSettings
	{
		[XmlAttribute("phase")]
		public FlightPhase FlightPhase;

		/// <summary>
		/// EnsureComplete leaves this non-null only for Takeoff_Low; a null value is written as a
		/// false presence flag and read back as null.
		/// </summary>
		public DontSinkThresholdSettings DontSinkThresholds;
		/// <summary>
		/// The binary layout has no presence flag for Terrain, so it must be non-null before
		/// Serialize; EnsureComplete creates one when it is missing.
		/// </summary>
		public TerrainSettings Terrain;
		/// <summary>
		/// Obstructions and AirTraffic stay null when absent, because their EnsureComplete methods
		/// return early on null instead of creating defaults.
		/// </summary>
		public ObstructionSettings Obstructions;
		public AirTrafficSettings AirTraffic;



		//	-=-=-=-=-=-=-	Serialize		-=-=-=-=-=-=-

		public static AlertSettings Deserialize( BinaryReader reader )
		{
			var result = new AlertSettings();

			// Enum.Parse reads the name that Serialize wrote with FlightPhase.ToString(). An
			// unknown name throws ArgumentException, and renaming an enum member makes streams
			// written with the old name unreadable.
			result.FlightPhase = (FlightPhase) Enum.Parse( typeof(FlightPhase), reader.ReadString() );

			// Each optional part is preceded by a boolean, so these reads must stay in the same
			// order as the writes in Serialize, or every later field is misread.
			var useDontSink = reader.ReadBoolean();
			result.DontSinkThresholds = useDontSink ? DontSinkThresholdSettings.Deserialize( reader ) : null;

			// Terrain is read unconditionally, matching the flagless write in Serialize.
			result.Terrain = TerrainSettings.Deserialize( reader );

			var useObstructions = reader.ReadBoolean();
			result.Obstructions = useObstructions ? ObstructionSettings.Deserialize( reader ) : null;

			var useTraffic = reader.ReadBoolean();
			result.AirTraffic = useTraffic ? AirTrafficSettings.Deserialize( reader ) : null;
			return result;
		}


		/// <summary>
		/// Layout: phase name, don't-sink flag and data, terrain data, obstruction flag and data,
		/// traffic flag and data; Deserialize mirrors it field for field.
		/// </summary>
		public void Serialize( BinaryWriter writer )
		{
			writer.Write( FlightPhase.ToString() );

			var useDontSink = DontSinkThresholds != null;
			writer.Write( useDontSink );
			if ( useDontSink )
				DontSinkThresholds.Serialize( writer );

			Terrain.Serialize( writer );

			var useObstructions = Obstructions != null;
			writer.Write( useObstructions );
			if ( useObstructions )
				Obstructions.Serialize( writer );

			var useTraffic = AirTraffic != null;
			writer.Write( useTraffic );
			if ( useTraffic )
				AirTraffic.Serialize( writer );
		}



		//	-=-=-=-=-=-=-	Misc		-=-=-=-=-=-=-

		public override string ToString()
		{
			return "AlertSettings(" + FlightPhase + ")";
		}



		//	-=-=-=-=-=-=-		EnsureComplete		-=-=-=-=-=-=-

		public static void EnsureComplete( ref AlertSettings settings, BaselineMode baselineMode, FlightPhase flightPhase )
		{
			// A missing object is created with the requested phase. An existing one keeps its
			// stored FlightPhase even when that differs from flightPhase, while its parts are
			// still completed for flightPhase.
			if ( settings == null )
				settings = new AlertSettings { FlightPhase = flightPhase };

			ObstructionSettings.EnsureComplete( ref settings.Obstructions, baselineMode, flightPhase );
			AirTrafficSettings.EnsureComplete( ref settings.AirTraffic, baselineMode, flightPhase );
			TerrainSettings.EnsureComplete( ref settings.Terrain, baselineMode, flightPhase );

			// Don't-sink thresholds survive only in Takeoff_Low; every other phase drops them, so
			// they serialize as absent.
			if ( flightPhase != FlightPhase.Takeoff_Low )
				settings.DontSinkThresholds = null;
		}

		/// <summary>
		/// Maps five severities onto the three columns of the default tables: Ignore and Inform
		/// share column 0, Warning is 1, Critical and Deadly share 2. Any other value also lands in
		/// column 2.
		/// </summary>
		protected static int GetSeverityIndex( AlertSeverity severity )
		{
			switch ( severity )
			{
				case AlertSeverity.Ignore:
				case AlertSeverity.Inform:
					return 0;

				case AlertSeverity.Warning:
					return 1;

				case AlertSeverity.Critical:
				case AlertSeverity.Deadly:
					return 2;
			}

			return 2;
		}

		protected static int GetFlightModeIndex( FlightPhase flightMode )
		{
			// Subtracts 3 from the enum's integer value to get a row of the seven-row default
			// tables; an integer value of 6 gives row 3, the fourth row. Values below 3 log an
			// error and use Takeoff_Low's row instead.
			var result = (int) flightMode - 3;
			if ( result < 0 )
			{
				Log.Error( "Unhandled FlightModeIndex", flightMode );
				result = GetFlightModeIndex( FlightPhase.Takeoff_Low );
			}

			return result;
		}



		//  ()()()()()()()()()()()()(#)()()()()()()()()()()()()
		//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
		//    AirTrafficSettings
		//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
		//	()()()()()()()()()()()()()/\()()()()()()()()()()()()

		[XmlRoot("AirTraffic")]
		public class AirTrafficSettings
		{
			/// <summary>
			/// Not stored in XML or binary. EnsureComplete sets it to the phase being completed, so
			/// a freshly deserialized instance shows the enum default in ToString.
			/// </summary>
			[XmlIgnore]
			public FlightPhase Phase;

			/// <summary>
			/// Serialized in Inform, Warning, Critical order. Serialize needs all three non-null,
			/// which EnsureComplete guarantees by creating any missing level.
			/// </summary>
			public AirTrafficSubSettings Inform, Warning, Critical;



			//	-=-=-=-=-=-=-=-	Serialize		-=-=-=-=-=-=-=-

			public static AirTrafficSettings Deserialize( BinaryReader reader )
			{
				return new AirTrafficSettings
				{
					Inform = AirTrafficSubSettings.Deserialize( reader ),
					Warning = AirTrafficSubSettings.Deserialize( reader ),
					Critical = AirTrafficSubSettings.Deserialize( reader ),
				};
			}

			public void Serialize( BinaryWriter writer )
			{
				Inform.Serialize( writer );
				Warning.Serialize( writer );
				Critical.Serialize( writer );
			}



			//	-=-=-=-=-=-=-=-	Misc		-=-=-=-=-=-=-=-

			public override string ToString()
			{
				return "AirTrafficSettings(" + Phase + ")";
			}



			//	-=-=-=-=-=-=-		EnsureComplete		-=-=-=-=-=-=-

			public static void EnsureComplete( ref AirTrafficSettings settings, BaselineMode baselineMode, FlightPhase flightPhase )
			{
				// A missing traffic block stays missing; only a present block gets defaults
				// filled.
				if ( settings == null )
					return;

				settings.Phase = flightPhase;

				// Each level gets its own fresh object when null, unlike obstruction levels, which
				// can inherit the next level's object.
				AirTrafficSubSettings.EnsureComplete( ref settings.Inform,		AlertSeverity.Inform,		baselineMode, flightPhase );
				AirTrafficSubSettings.EnsureComplete( ref settings.Warning,		AlertSeverity.Warning,		baselineMode, flightPhase );
				AirTrafficSubSettings.EnsureComplete( ref settings.Critical,	AlertSeverity.Critical,		baselineMode, flightPhase );
			}



			//  ()()()()()()()()()()()()(#)()()()()()()()()()()()
			//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
			//    AirTrafficSubSettings
			//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
			//	()()()()()()()()()()()()()/\()()()()()()()()()()()()

			public class AirTrafficSubSettings
			{
				/// <summary>
				/// The -1 initializers mark each value as unset for EnsureComplete's negative
				/// checks; any non-negative value, including 0, is kept.
				/// </summary>
				[XmlIgnore]
				public Time ProjectionTime = Time.FromMilliseconds( -1 );

				[XmlIgnore]
				public Altitude Clearance = Altitude.FromFeet( -1 );

				[XmlIgnore]
				public Distance Distance = Distance.FromFeet( -1 );



				//	-=-=-=-=-=-=-=-=	XML Serialize	-=-=-=-=-=-=-=-

				[XmlAttribute( "projectionSec" )]
				public long ProjectionSec
				{
					// Integer division truncates: 1500 ms is written as 1 second, and the unset -1
					// ms becomes 0, which EnsureComplete keeps after a round trip.
					get { return ProjectionTime.Milliseconds / 1000; }
					set { ProjectionTime.Milliseconds = value * 1000; }
				}

				[XmlAttribute( "clearanceFt" )]
				public int ClearanceFt
				{
					get { return Clearance.Feet; }
					set { Clearance.Feet = value; }
				}

				[XmlAttribute( "distNM" )]
				public double DistanceNM
				{
					// Read and written through RoundedNauticalMiles rather than the raw
					// quarter-feet value.
					get { return Distance.RoundedNauticalMiles; }
					set { Distance.RoundedNauticalMiles = value; }
				}




				//	-=-=-=-=-=-=-=-=	Serialize		-=-=-=-=-=-=-=-=

				public static AirTrafficSubSettings Deserialize( BinaryReader reader )
				{
					// Reads an Int64, an Int32 and a Double in the same order Serialize writes
					// them; the property setters convert the values back into ProjectionTime,
					// Clearance and Distance.
					return new AirTrafficSubSettings
					{
						ProjectionSec = reader.ReadInt64(),
						ClearanceFt = reader.ReadInt32(),
						DistanceNM = reader.ReadDouble(),
					};
				}

				public void Serialize( BinaryWriter writer )
				{
					writer.Write( ProjectionSec );
					writer.Write( ClearanceFt );
					writer.Write( DistanceNM );
				}



				//	-=-=-=-=-=-=-=-=	EnsureComplete		-=-=-=-=-=-=-=-=

				public static void EnsureComplete( ref AirTrafficSubSettings settings, AlertSeverity severity, BaselineMode baselineMode, FlightPhase flightPhase )
				{
					var newFlightModeIndex	= GetFlightModeIndex( flightPhase );
					var newSeverityIndex	= GetSeverityIndex( severity );

					if ( settings == null )
						settings = new AirTrafficSubSettings();

					// The clearance default depends only on severity: Warning maps to index 1,
					// giving 1000 ft.
					if ( settings.Clearance._Feet < 0 )
						settings.Clearance = Altitude.FromFeet( AirTrafficDefaults.ClearanceFeetOptions[newSeverityIndex] );

					// The distance default is DistanceNmTable[phase row, severity column]; row 3
					// with Inform (column 0) gives 5 NM.
					if ( settings.Distance._QuarterFeet < 0 )
						settings.Distance = Distance.FromNauticalMiles( AirTrafficDefaults.DistanceNmTable[newFlightModeIndex,newSeverityIndex] );

					// The projection default comes from the seconds table in the same way; row 3
					// with Critical (column 2) gives 30 seconds.
					if ( settings.ProjectionTime.Milliseconds < 0 )
						settings.ProjectionTime = Time.FromSeconds( AirTrafficDefaults.ProjectionSecondsTable[newFlightModeIndex,newSeverityIndex] );
				}



				internal static class AirTrafficDefaults
				{
					/// <summary>
					/// Indexed by GetSeverityIndex, so Ignore uses the Inform value and Deadly uses
					/// the Critical value.
					/// </summary>
					public static int[] ClearanceFeetOptions =
					{
						3000,		// AlertSeverity.Inform
						1000,		// AlertSeverity.Warning
						500,		// AlertSeverity.Critical
					};


					/// <summary>
					/// Rows are indexed by GetFlightModeIndex and columns by GetSeverityIndex;
					/// values are in nautical miles.
					/// </summary>
					public static double[,] DistanceNmTable =
					{
						// FlightPhase	Inform			Warning		Critical
						// -----------	------			-------		--------
						{ 2,			1,				0.25	},	// TakeOff,
						{ 2,			1,				0.25	},	// TakeOff_High,
						{ 2,			1,				0.25	},	// TakeOff_Low,

						{ 5,			2,				0.5		},	// Cruise,

						{ 3,			1,				0.25	},	// Landing,
						{ 3,			1,				0.25	},	// Landing_High,
						{ 3,			1,				0.25	},	// Landing_Low,
					};



					/// <summary>
					/// Seconds of look-ahead, indexed the same way as DistanceNmTable.
					/// </summary>
					public static int[,] ProjectionSecondsTable =
					{
						// FlightPhase	Inform			Warning		Critical
						// -----------	------			-------		--------
						{ 60,			30,				15		},	// TakeOff,
						{ 60,			30,				15		},	// TakeOff_High,
						{ 60,			30,				15		},	// TakeOff_Low,

						{ 120,			60,				30		},	// Cruise,

						{ 60,			30,				15		},	// Landing,
						{ 60,			30,				15		},	// Landing_High,
						{ 60,			30,				15		},	// Landing_Low,
					};
				}
			}
		}



		public class DontSinkThresholdSettings
		{
			/// <summary>
			/// Defaults to 120 ft. The XML and binary forms go through _TakeOffLowMinAGLFeet, which
			/// reads and writes the raw _Feet field.
			/// </summary>
			[XmlIgnore]
			public Altitude AirportZoneMinAGL = Altitude.FromFeet( 120 );



			//	-=-=-=-=-=-=-	Serialize		-=-=-=-=-=-=-

			public static DontSinkThresholdSettings Deserialize( BinaryReader reader )
			{
				// Reads one Int32 in feet, matching the single write in Serialize.
				return new DontSinkThresholdSettings
				{
					_TakeOffLowMinAGLFeet = reader.ReadInt32(),
				};
			}

			public void Serialize( BinaryWriter writer )
			{
				writer.Write( _TakeOffLowMinAGLFeet );
			}



			//	-=-=-=-=-=-=-	Misc		-=-=-=-=-=-=-

			[XmlAttribute( "TakeOffLowMinAGL" )]
			public int _TakeOffLowMinAGLFeet
			{
				get { return AirportZoneMinAGL._Feet; }
				set { AirportZoneMinAGL._Feet = value; }
			}
		}




		//  ()()()()()()()()()()()()(#)()()()()()()()()()()()()
		//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
		//    ObstructionSettings
		//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
		//	()()()()()()()()()()()()()/\()()()()()()()()()()()()

		[XmlRoot("Obstructions")]
		public class ObstructionSettings
		{
			[XmlIgnore]
			public FlightPhase Phase;

			/// <summary>
			/// Two levels can end up as the same object when one inherits the next in
			/// EnsureComplete; a change made through one field then shows through the other.
			/// </summary>
			public ObstructionSubSettings Inform, Warning, Critical;



			//	-=-=-=-=-=-=-=-	Misc		-=-=-=-=-=-=-=-

			public override string ToString()
			{
				return "ObstructionSettings(" + Phase + ")";
			}



			//	-=-=-=-=-=-=-=-	Serialize		-=-=-=-=-=-=-=-

			public static ObstructionSettings Deserialize( BinaryReader reader )
			{
				return new ObstructionSettings
				{
					Inform = ObstructionSubSettings.Deserialize( reader ),
					Warning = ObstructionSubSettings.Deserialize( reader ),
					Critical = ObstructionSubSettings.Deserialize( reader ),
				};
			}

			public void Serialize( BinaryWriter writer )
			{
				Inform.Serialize( writer );
				Warning.Serialize( writer );
				Critical.Serialize( writer );
			}



			//	-=-=-=-=-=-=-		EnsureComplete		-=-=-=-=-=-=-

			public static void EnsureComplete( ref ObstructionSettings settings, BaselineMode baselineMode, FlightPhase flightPhase )
			{
				// A missing obstruction block stays missing; only a present block is completed.
				if ( settings == null )
					return;

				settings.Phase = flightPhase;

				// Order matters. Inform runs first and, if null, takes the Warning object as it is
				// at that moment, possibly still null. Warning likewise inherits Critical, and
				// Critical has nothing to inherit, so it gets a new object. Because inheriting
				// shares the reference, a shared object's negative fields are filled with Inform
				// defaults before Warning's call sees them.
				ObstructionSubSettings.EnsureComplete( ref settings.Inform,		AlertSeverity.Inform,		settings.Warning, baselineMode, flightPhase );
				ObstructionSubSettings.EnsureComplete( ref settings.Warning,	AlertSeverity.Warning,		settings.Critical, baselineMode, flightPhase );
				ObstructionSubSettings.EnsureComplete( ref settings.Critical,	AlertSeverity.Critical,		null,			baselineMode, flightPhase );
			}



			//  ()()()()()()()()()()()()(#)()()()()()()()()()()()()
			//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
			//    ObstructionSubSettings
			//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
			//	()()()()()()()()()()()()()/\()()()()()()()()()()()()

			public class ObstructionSubSettings
			{
				/// <summary>
				/// EnsureComplete replaces widths, clearance and distance only when they are
				/// negative; the zero initializers are kept as they are.
				/// </summary>
				[XmlIgnore]
				public Distance StartWidth = Distance.Zero;

				[XmlIgnore]
				public Distance EndWidth = Distance.Zero;

				/// <summary>
				/// A negative value signals EnsureComplete to take the table default.
				/// </summary>
				[XmlAttribute( "etaSec" )]
				public int EtaSeconds;

				[XmlIgnore]
				public Altitude Clearance = Altitude.Zero;

				[XmlIgnore]
				public Distance Distance = Distance.Zero;


				/// <summary>
				/// Runtime results that are not part of XML or the binary layout; only
				/// UpdateCalculations recomputes them, so they reflect the speed at its last call.
				/// </summary>
				[XmlIgnore]
				public Distance CurrentWidthIncreasePerNormalizedUnit;

				[XmlIgnore]
				public Distance CurrentDistance = Distance.Zero;



				//	-=-=-=-=-=-=-	XML Serializaton	-=-=-=-=-=-=-


				[XmlAttribute( "startWidthNM" )]
				public double startWidthNM
				{
					get { return StartWidth.RoundedNauticalMiles; }
					set { StartWidth.RoundedNauticalMiles = value; }
				}


				[XmlAttribute( "endWidthNM" )]
				public double endWidthNM
				{
					get { return EndWidth.RoundedNauticalMiles; }
					set { EndWidth.RoundedNauticalMiles = value; }
				}

				[XmlAttribute( "clearanceFt" )]
				public int clearanceFt
				{
					get { return Clearance.Feet; }
					set { Clearance.Feet = value; }
				}

				[XmlAttribute( "distNM" )]
				public double distanceNM
				{
					get { return Distance.RoundedNauticalMiles; }
					set { Distance.RoundedNauticalMiles = value; }
				}



				//	-=-=-=-=-=-=-=-	Serialize		-=-=-=-=-=-=-=-

				public static ObstructionSubSettings Deserialize( BinaryReader reader )
				{
					// Five reads in the exact order of Serialize: Int32 ETA, two Double widths,
					// Int32 clearance, Double distance.
					return new ObstructionSubSettings
					{
						EtaSeconds = reader.ReadInt32(),
						startWidthNM = reader.ReadDouble(),
						endWidthNM = reader.ReadDouble(),
						clearanceFt = reader.ReadInt32(),
						distanceNM = reader.ReadDouble(),
					};
				}

				public void Serialize( BinaryWriter writer )
				{
					writer.Write( EtaSeconds );
					writer.Write( startWidthNM );
					writer.Write( endWidthNM );
					writer.Write( clearanceFt );
					writer.Write( distanceNM );
				}



				//	-=-=-=-=-=-=-	UpdateCalculations		-=-=-=-=-=-=-

				public void UpdateCalculations( Distance distPerNormalizedUnit )
				{
					// Counts normalized units in Distance, rounded to the nearest by adding half
					// the divisor: 4500 qf at 1000 qf per unit gives (4500+500)/1000 = 5. A zero
					// result is raised to 1, so the division below never divides by zero.
					var normalizedUnitCount = ( Distance.QuarterFeet + ( distPerNormalizedUnit.QuarterFeet / 2 ) ) / distPerNormalizedUnit.QuarterFeet;
					if ( normalizedUnitCount == 0 )
						normalizedUnitCount = 1;

					// The width change over the whole distance; it is negative when EndWidth is
					// narrower than StartWidth.
					var deltaWidth = EndWidth - StartWidth;

					// Spreads the width change evenly over the units, rounded to the nearest: a
					// change of 1000 qf over 5 units gives (1000+2)/5 = 200 qf per unit.
					CurrentWidthIncreasePerNormalizedUnit = Distance.FromQuarterFeet( ( deltaWidth.QuarterFeet + ( normalizedUnitCount / 2 ) ) / normalizedUnitCount );

					// The distance covered in EtaSeconds at the speed read from the global
					// AppState: 30 s at 6000 ft per minute gives 30*6000/60 = 3000 ft.
					var projectedTraveledFt = EtaSeconds * ( AppState.AircraftStatus.Speed.ToDistancePerMinute() ).Feet / 60;

					var projected = Distance.FromFeet( projectedTraveledFt );
					var configured = Distance;

					// The longer distance wins, so at low speed the configured Distance still
					// applies; 3000 ft projected against a 0.5 NM setting of about 3038 ft keeps
					// the setting.
					CurrentDistance = ( projected > configured ) ? projected : configured;
				}



				//	-=-=-=-=-=-=-		EnsureComplete		-=-=-=-=-=-=-

				public static void EnsureComplete( ref ObstructionSubSettings settings, AlertSeverity severity, ObstructionSubSettings inheritedSettings, BaselineMode baselineMode, FlightPhase flightPhase )
				{
					var newFlightModeIndex	= GetFlightModeIndex( flightPhase );
					var newSeverityIndex	= GetSeverityIndex( severity );

					// A missing level reuses the inherited object itself, not a copy; a new object
					// is created only when there is nothing to inherit.
					if ( settings == null )
						settings = inheritedSettings != null ? inheritedSettings : new ObstructionSubSettings();

					// StartWidth's sign decides both widths, so a negative EndWidth alone is kept;
					// Warning in row 3 gets 0.15 to 0.3 NM.
					if ( settings.StartWidth._QuarterFeet < 0 )
					{
						settings.StartWidth = Distance.FromNauticalMiles( ObstructionDefaults.WidthNmTable[newFlightModeIndex,newSeverityIndex,0] );
						settings.EndWidth = Distance.FromNauticalMiles( ObstructionDefaults.WidthNmTable[newFlightModeIndex,newSeverityIndex,1] );
					}

					if ( settings.Clearance._Feet < 0 )
						settings.Clearance = Altitude.FromFeet( ObstructionDefaults.ClearanceFtTable[newFlightModeIndex,newSeverityIndex] );

					if ( settings.Distance._QuarterFeet < 0 )
						settings.Distance = Distance.FromNauticalMiles( ObstructionDefaults.DistanceNmTable[newFlightModeIndex,newSeverityIndex] );

					// EtaSeconds, like the fields above, is replaced only when negative, from the
					// table cell for this phase row and severity column.
					if ( settings.EtaSeconds < 0 )
						settings.EtaSeconds = ObstructionDefaults.EtaSecondsTable[newFlightModeIndex,newSeverityIndex];
				}



				//	-=-=-=-=-=-=-	Static Defaults		-=-=-=-=-=-=-

				internal static class ObstructionDefaults
				{
					/// <summary>
					/// The third dimension holds the start and end width in nautical miles for each
					/// phase row and severity column.
					/// </summary>
					public static double[,,] WidthNmTable =
					{
						// FlightPhase	Inform										Warning										Critical
						// -----------	---------------------------					-------------------------					------------------

						{ /*NM*/	{0.02,	0.1},	{0.01,	0.05},	{0.0,	0.02} },	// TakeOff,
						{ /*NM*/	{0.1,	0.2},	{0.02,	0.07},	{0.01,	0.03} },	// TakeOff_High,
						{ /*NM*/	{0.2,	0.4},	{0.05,	0.2},	{0.03,	0.1} },		// TakeOff_Low,

						{ /*NM*/	{0.3,	0.7},	{0.15,	0.3},	{0.07,	0.12} },	// Cruise,

						{ /*NM*/	{0.02,	0.1},	{0.01,	0.05},	{0.0,	0.02} },	// Landing,
						{ /*NM*/	{0.1,	0.2},	{0.02,	0.07},	{0.01,	0.03} },	// Landing_High,
						{ /*NM*/	{0.2,	0.4},	{0.05,	0.2},	{0.03,	0.1} },		// Landing_Low,
					};


					/// <summary>
					/// Clearance in feet, indexed [phase row, severity column].
					/// </summary>
					public static int[,] ClearanceFtTable =
					{
						// FlightPhase	Inform		Warning	Critical
						// -----------	------		-------	--------
						{ /*FT */		200,		100,	50 },		// TakeOff,
						{ /*FT */		250,		125,	50 },		// TakeOff_High,
						{ /*FT */		300,		150,	75 },		// TakeOff_Low,

						{ /*FT */		400,		200,	100 },		// Cruise,

						{ /*FT */		200,		100,	50 },		// Landing,
						{ /*FT */		250,		125,	50 },		// Landing_High,
						{ /*FT */		300,		150,	75 },		// Landing_Low,
					};



					/// <summary>
					/// Configured look-ahead distance in nautical miles, indexed [phase row,
					/// severity column].
					/// </summary>
					public static double[,] DistanceNmTable =
					{
						// FlightPhase	Inform		Warning	Critical
						// -----------	------		-------	--------
						{ 0.6,			0.4,		0.2 },		// TakeOff,
						{ 1,			0.5,		0.25 },		// TakeOff_High,
						{ 1,			0.5,		0.25 },		// TakeOff_Low,

						{ 2,			0.7,		0.35 },		// Cruise,

						{ 0.6,			0.4,		0.2 },		// Landing,
						{ 1,			0.5,		0.25 },		// Landing_High,
						{ 1,			0.5,		0.25 },		// Landing_Low,
					};

					/// <summary>
					/// ETA in seconds, indexed [phase row, severity column]; UpdateCalculations
					/// multiplies it by the current speed.
					/// </summary>
					public static int[,] EtaSecondsTable =
					{
						// FlightPhase	Inform		Warning	Critical
						// -----------	------		-------	--------
						{ /*SEC*/		30,			20,		10 },		// TakeOff,
						{ /*SEC*/		45,			25,		15 },		// TakeOff_High,
						{ /*SEC*/		60,			30,		15 },		// TakeOff_Low,

						{ /*SEC*/		90,			60,		30 },		// Cruise,

						{ /*SEC*/		30,			20,		10 },		// Landing,
						{ /*SEC*/		45,			25,		15 },		// Landing_High,
						{ /*SEC*/		60,			30,		15 },		// Landing_Low,
					};
				}
			}
		}














		//  ()()()()()()()()()()()()(#)()()()()()()()()()()()()
		//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
		//    SeverityTable
		//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
		//	()()()()()()()()()()()()()/\()()()()()()()()()()()()

		public class SeverityTable
		{
			/// <summary>
			/// Null when unset or when the last tableData load failed, which is how EnsureComplete
			/// knows to apply defaults.
			/// </summary>
			[XmlIgnore]
			public AlertSeverity[,] Table;

			/// <summary>
			/// A reused row buffer for the tableData getter; new string copies its contents, so the
			/// rows already returned do not change when the buffer is overwritten.
			/// </summary>
			private char[] oneLineBuilder;


			[XmlArray( ElementName = "ClearanceSeveritiesPerETA" )]
			public string[] tableData
			{
				get
				{
					// Encodes each row as one character per column, so a 4x4 table becomes four
					// 4-character strings such as "ciii"; an unset or empty table gives null.
					if ( Table == null )		return null;

					var rowCount = Table.GetLength( 0 );
					var colCount = Table.GetLength( 1 );
					if ( rowCount <= 0 )		return null;
					if ( colCount <= 0 )		return null;

					var dest = new string[rowCount];

					// The buffer is reallocated only when the column count changes.
					if ( oneLineBuilder == null || oneLineBuilder.Length != colCount )
						oneLineBuilder = new char[colCount];


					for ( int r = 0;  r < rowCount;  r++ )
					{
						for ( int c = 0;  c < colCount;  c++ )
						{
							var severity = Table[r,c];
							oneLineBuilder[c] = toChar( severity );
						}

						dest[r] = new string( oneLineBuilder );
					}

					return dest;
				}

				set
				{
					try
					{
						// Null input leaves Table unchanged; an empty array also leaves it
						// unchanged, because the row loop never runs.
						if ( value == null )
							return;

						var rowCount = value.Length;
						for ( var r = 0;  r < rowCount;  r++ )
						{
							var line	= value[r];
							var columnCount	= line.Length;

							// Sized from the row count and the first line's length, and reused and
							// overwritten in place when both already match. A later line longer
							// than the first throws on the out-of-range write, which the catch
							// turns into a logged error and a null Table. A shorter line leaves
							// its remaining cells as they were.
							if ( r == 0 && ( Table == null || Table.GetLength( 0 ) != rowCount || Table.GetLength( 1 ) != columnCount ) )
								Table = new AlertSeverity[rowCount, columnCount];

							for ( var c = 0;  c < columnCount;  c++ )
							{
								var chr = line[c];
								Table[r,c] = fromChar( chr );
							}
						}
					}
					catch ( Exception e )
					{
						Log.Error( "Failed to load SeverityTableData", value, e );
						Table = null;
					}
				}
			}


			/// <summary>
			/// Critical and Deadly both encode as 'c', so Deadly reads back as Critical; an
			/// unlisted value encodes as 'i'.
			/// </summary>
			private char toChar( AlertSeverity severity )
			{
				switch ( severity )
				{
					case AlertSeverity.Ignore:		return '-';
					case AlertSeverity.Inform:		return 'i';
					case AlertSeverity.Warning:		return 'w';
					case AlertSeverity.Critical:	return 'c';
					case AlertSeverity.Deadly:		return 'c';
				}

				return 'i';
			}



			/// <summary>
			/// 'd' also decodes to Critical. Other characters are lowercased and retried once, so
			/// 'W' becomes Warning; an unknown character that is already lowercase logs an error
			/// and decodes as Inform.
			/// </summary>
			private AlertSeverity fromChar( char code )
			{
				switch ( code )
				{
					case '-':							return AlertSeverity.Ignore;
					case 'i':							return AlertSeverity.Inform;
					case 'w':							return AlertSeverity.Warning;
					case 'c':							return AlertSeverity.Critical;
					case 'd':							return AlertSeverity.Critical;
				}

				var ch = new string( code, 1 ).ToLower()[0];

				if ( ch != code )								return fromChar( ch );

				Log.Error( "BAD SeverityTable CHAR", code );
				return AlertSeverity.Inform;
			}



			//	-=-=-=-=-=-=-	Serialize		-=-=-=-=-=-=-

			public static SeverityTable Deserialize( BinaryReader reader )
			{
				var result = new SeverityTable();

				// Reads a line count, then each line as a length-prefixed string; the tableData
				// setter rebuilds Table from them.
				var lineCount = reader.ReadInt32();

				var lines = new string[lineCount];

				for ( int i = 0;  i < lineCount;  i++ )
				{
					var line = reader.ReadString();

					lines[i] = line;
				}

				result.tableData = lines;
				return result;
			}

			public void Serialize( BinaryWriter writer )
			{
				// Needs a Table with at least one row and column, since tableData returns null
				// otherwise and dat.Length would throw.
				var dat = tableData;
				writer.Write( dat.Length );

				for ( var i = 0;  i < dat.Length;  i++ )
				{
					string l = dat[i];
					writer.Write( l );
				}
			}



			//	-=-=-=-=-=-=-	EnsureComplete		-=-=-=-=-=-=-

			public static void EnsureComplete( ref SeverityTable table, Func<object,BaselineMode,FlightPhase,string[]> getDefaultValuesMethod, object settings, BaselineMode baselineMode, FlightPhase flightPhase )
			{
				if ( table == null )
					table = new SeverityTable();

				// Fills only a null Table; an existing table is kept even if its size differs from
				// the threshold lists.
				if ( table.Table == null )
				{
					table.tableData = getDefaultValuesMethod( settings, baselineMode, flightPhase );		// (Setter will update Table)
				}
			}
		}






		//  ()()()()()()()()()()()()(#)()()()()()()()()()()()()
		//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
		//    TerrainSettings
		//	=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=
		//	()()()()()()()()()()()()()/\()()()()()()()()()()()()

		[XmlRoot("Terrain")]
		public class TerrainSettings
		{
			[XmlIgnore]
			public FlightPhase Phase;


			[XmlAttribute]
			public long maxDescentProjectionSeconds
			{
				get { return MaxDescentProjection.Milliseconds / 1000; }
				set { MaxDescentProjection.Milliseconds = value * 1000; }
			}

			[XmlIgnore]
			public Time MaxDescentProjection = Time.FromMilliseconds( -1 );


			[XmlAttribute( "enabled" )]
			public bool IsEnabled = true;


			[XmlAttribute( "aglInform" )]
			public int _aglInform
			{
				get { return AglInformThreshold._Feet; }
				set { AglInformThreshold._Feet = value; }
			}

			/// <summary>
			/// Starts as Altitude.Null, so EnsureComplete can tell an unset threshold from a real
			/// one and choose the phase default.
			/// </summary>
			[XmlIgnore]
			public Altitude AglInformThreshold = Altitude.Null;

			[XmlAttribute( "aglWarn" )]
			public int _aglWarn
			{
				get { return AglWarnThreshold._Feet; }
				// The setter discards its value, so an aglWarn read from XML or binary never
				// changes AglWarnThreshold, which stays 200 ft.
				set {  }
			}
			[XmlIgnore]
			public readonly Altitude AglWarnThreshold = Altitude.FromFeet( 200 );




			/// <summary>
			/// EnsureComplete keeps this only for Landing_Aligned and Landing_High and nulls it in
			/// every other phase.
			/// </summary>
			public PrematureDescentThresholds PDA;


			public TimeThresholds EtaThresholds;


			public AltitudeThresholds ClearanceThresholds;


			/// <summary>
			/// Its default comes from _defaultTable, which can also reset both threshold lists to
			/// four entries.
			/// </summary>
			public SeverityTable Severities;


			/// <summary>
			/// EnsureComplete keeps these only when the phase's integer value is 3 to 5.
			/// </summary>
			[XmlArrayItem("Threshold")]
			public LowSinkThreshold[] LowSinkThresholds;




			//	-=-=-=-=-=-=-	Serialize		-=-=-=-=-=-=-

			public static TerrainSettings Deserialize( BinaryReader reader )
			{
				// The read order must match Serialize field for field, including the presence
				// flags for PDA, the thresholds and the low-sink list.
				var result = new TerrainSettings();
				result.maxDescentProjectionSeconds = reader.ReadInt64();
				result.IsEnabled = reader.ReadBoolean();
				result._aglInform = reader.ReadInt32();
				result._aglWarn = reader.ReadInt32();


				var usePDA = reader.ReadBoolean();
				result.PDA = usePDA ? PrematureDescentThresholds.Deserialize( reader ) : null;

				var useThresholds = reader.ReadBoolean();
				if ( useThresholds )
				{
					result.EtaThresholds = TimeThresholds.Deserialize( reader );

					result.ClearanceThresholds = AltitudeThresholds.Deserialize( reader );

					result.Severities = SeverityTable.Deserialize( reader );
				}

				var useLowSink = reader.ReadBoolean();
				if ( useLowSink )
				{
					// Written as a count followed by the entries, so exactly that many entries are
					// read.
					var count = reader.ReadInt32();

					var thresholds = new LowSinkThreshold[count];
					for ( int i = 0;  i < count;  i++ )
					{
						var t = LowSinkThreshold.Deserialize( reader );
						thresholds[i] = t;
					}

					result.LowSinkThresholds = thresholds;
				}

				return result;
			}


			/// <summary>
			/// EtaThresholds, ClearanceThresholds and Severities share one presence flag: after the
			/// early return in EnsureComplete for the low phases all three are null, otherwise all
			/// three are set.
			/// </summary>
			public void Serialize( BinaryWriter writer )
			{
				writer.Write( maxDescentProjectionSeconds );

				writer.Write( IsEnabled );

				writer.Write( _aglInform );
				writer.Write( _aglWarn );

				var usePDA = PDA != null;
				writer.Write( usePDA );
				if ( usePDA )
					PDA.Serialize( writer );

				var useThresholds = EtaThresholds != null;
				writer.Write( useThresholds );
				if ( useThresholds )
				{
					EtaThresholds.Serialize( writer );

					ClearanceThresholds.Serialize( writer );

					Severities.Serialize( writer );
				}

				var useLowSink = LowSinkThresholds != null;
				writer.Write( useLowSink );
				
				if ( useLowSink )
				{
					// The count comes first, so Deserialize can size its array before reading the
					// entries.
					writer.Write( LowSinkThresholds.Length );

					var thresholds = LowSinkThresholds;

					for ( int i = 0;  i < thresholds.Length;  i++ )
					{
						thresholds[i].Serialize( writer );
					}
				}
			}



			//	-=-=-=-=-=-=-	Misc		-=-=-=-=-=-=-

			public override string ToString()
			{
				return "TerrainSettings(" + Phase + ")";
			}



			//	-=-=-=-=-=-=-		EnsureComplete		-=-=-=-=-=-=-

			public static void EnsureComplete( ref TerrainSettings settings, BaselineMode baselineMode, FlightPhase flightPhase )
			{
				// A null input is replaced, and this flag records that, so later steps can treat
				// it as a generated baseline: force it on, or disable it entirely in the low
				// phases.
				var createdFakeSettingsAsBaseline = settings == null;
				if ( createdFakeSettingsAsBaseline )
					settings = new TerrainSettings();

				settings.Phase = flightPhase;


				
				// _defaultMaxDescentProjectionSeconds returns 0 for every phase, so an unset
				// projection becomes zero seconds.
				if ( settings.MaxDescentProjection.Milliseconds < 0 )
					settings.MaxDescentProjection = Time.FromSeconds( _defaultMaxDescentProjectionSeconds( baselineMode, flightPhase ) );

				if ( createdFakeSettingsAsBaseline )
					settings.IsEnabled = true;

				// An unset Inform threshold gets 1000 ft in Cruise and 600 ft in every other
				// phase.
				if ( settings.AglInformThreshold.IsNull )
				{
					if ( flightPhase == FlightPhase.Cruise )
						settings.AglInformThreshold = Altitude.FromFeet( 1000 );	// Big term obstructions deserve caution during cruise
					else
						settings.AglInformThreshold = Altitude.FromFeet( 600 );
				}

				// Raises Inform to the fixed 200 ft warn level whenever it is lower, so Inform is
				// never below Warn; a configured 150 ft becomes 200 ft.
				if ( settings.AglInformThreshold < settings.AglWarnThreshold )
					settings.AglInformThreshold = settings.AglWarnThreshold;


				// Low-sink rows apply only when the phase's integer value is 3, 4 or 5, and any
				// other phase drops them. Rows already loaded within that range are kept as they
				// are.
				if ( (int) flightPhase < 3 || (int) flightPhase > 5 )										settings.LowSinkThresholds = null;
				else if ( settings.LowSinkThresholds == null )
				{
					// Takeoff_Low gets three rows and the other phases in range get five. Each row
					// gives AGL feet, then the too-low, sink and critical rates in feet per
					// minute, in LowSinkThreshold constructor order.
					if ( flightPhase == FlightPhase.Takeoff_Low )
					{
						settings.LowSinkThresholds = new LowSinkThreshold[]
						{
							new LowSinkThreshold( 200,	250,	-100,	100 ),
							new LowSinkThreshold( 300,	150,	-150,	-200 ),
							new LowSinkThreshold( 400,	-100,	-250,	-500 ),
						};
					}
					else
					{
						settings.LowSinkThresholds = new LowSinkThreshold[]
						{
							new LowSinkThreshold( 200,	600,	-100,	200 ),
							new LowSinkThreshold( 350,	300,	-150,	-250 ),
							new LowSinkThreshold( 500,	150,	-200,	-700 ),
							new LowSinkThreshold( 700,	 50,	-400,	-1300 ),
							new LowSinkThreshold( 1000,	-500,	-500,	-2200 ),
						};
					}
				}



				if ( flightPhase == FlightPhase.Landing_Aligned || flightPhase == FlightPhase.Landing_High )
				{
					if ( settings.PDA == null )
						settings.PDA = new PrematureDescentThresholds();

					// A glide ratio below 5 is raised to 5, so an explicit small value cannot go
					// under that floor.
					if ( settings.PDA.MaxGlideDistanceRatio < 5 )
						settings.PDA.MaxGlideDistanceRatio = 5;
				}
				else
				{
					settings.PDA = null;
				}


				if ( createdFakeSettingsAsBaseline )
				{
					// Only generated settings stop here: for Takeoff_Low and Landing_Low they end
					// with null ETA, clearance and severity data, so Serialize writes a false
					// flag. Loaded settings in these phases go on to the completion steps below.
					if ( flightPhase == FlightPhase.Takeoff_Low || flightPhase == FlightPhase.Landing_Low )
					{
						settings.IsEnabled = false;
						settings.ClearanceThresholds = null;
						settings.EtaThresholds = null;
						settings.Severities = null;
						return;
					}
				}


				// The ETA and clearance lists must be completed before the severity table, because
				// the default-table callback reads both lists' counts and may overwrite them.
				TimeThresholds.EnsureComplete( ref settings.EtaThresholds, ( a, b ) => _defaultETASeconds( a, b ), baselineMode, flightPhase );
				AltitudeThresholds.EnsureComplete( ref settings.ClearanceThresholds, ( a, b ) => _defaultClearanceFt( a, b ), baselineMode, flightPhase );

				SeverityTable.EnsureComplete( ref settings.Severities, ( a, b, c ) => _defaultTable( a, b, c ), settings, baselineMode, flightPhase );
			}



			//	-=-=-=-=-=-=-	Default Values		-=-=-=-=-=-=-

			private static int _defaultMaxDescentProjectionSeconds( BaselineMode baselineMode, FlightPhase flightPhase )
			{
				return 0;
			}

			/// <summary>
			/// Comma-separated whole seconds, parsed by TimeThresholds._ListValues; each phase
			/// yields four entries, the count _defaultTable requires. A phase without a case logs
			/// an error and falls back to the Cruise list.
			/// </summary>
			private static string _defaultETASeconds( BaselineMode baselineMode, FlightPhase flightPhase )
			{
				switch ( flightPhase )
				{
					case FlightPhase.Cruise:
						return "20,75,180,270";

                    case FlightPhase.Takeoff_High:
                    case FlightPhase.Landing_High:
                        return "10,30,60,90";

					case FlightPhase.Takeoff_Low:
					case FlightPhase.Takeoff_Aligned:
					case FlightPhase.Landing_Low:
					case FlightPhase.Landing_Aligned:
						return "10,15,30,55";
				}
				
				Log.ErrorLimited( "Invalid FlightPhase", flightPhase );
				return _defaultETASeconds( baselineMode, FlightPhase.Cruise );
			}

			private static string _defaultClearanceFt( BaselineMode baselineMode, FlightPhase flightPhase )
			{
				// Comma-separated feet for AltitudeThresholds._ListValues, four entries per phase;
				// the High and low/aligned cases currently return the same list, and unknown
				// phases fall back to Cruise.
				switch ( flightPhase )
				{
					case FlightPhase.Cruise:
						return "1000,600,200,30";

                    case FlightPhase.Takeoff_High:
                    case FlightPhase.Landing_High:
                        return "400,300,200,30";

					case FlightPhase.Takeoff_Low:
					case FlightPhase.Takeoff_Aligned:
					case FlightPhase.Landing_Low:
					case FlightPhase.Landing_Aligned:
                        return "400,300,200,30";
				}
				
				Log.ErrorLimited( "Invalid FlightPhase", flightPhase );
				return _defaultClearanceFt( baselineMode, FlightPhase.Cruise );
			}

			private static string[] _defaultTable( object a, BaselineMode b, FlightPhase c )
			{
				// Casts the object passed through SeverityTable.EnsureComplete and expects both
				// threshold lists to be non-null already, which the call order in
				// TerrainSettings.EnsureComplete provides. The warning is logged on every call,
				// whatever the counts.
				var terrain = a as TerrainSettings;
				Log.Warn( "Unsupported ETA_Threshold count", terrain, b, c );

				// A list whose count is not four is replaced by the phase default, so that it
				// matches the four-by-four default table; a three-entry ETA list in Landing_Low
				// becomes "10,15,30,55".
				if ( terrain.EtaThresholds.List.Count != 4 )
				{
					// This is not a bug. It just means clients are using 2/3-item threshold lists
					terrain.EtaThresholds._ListValues = _defaultETASeconds( b, c );
				}

				if ( terrain.ClearanceThresholds.List.Count != 4 )
				{
					// This is not a bug. It just means clients are using 2/3-item threshold lists
					terrain.ClearanceThresholds._ListValues = _defaultClearanceFt( b, c );
				}

				return _defaultTable( c );
			}

			private static string[] _defaultTable( FlightPhase flightPhase )
			{
				// Each string is one row and each character one cell, decoded by
				// SeverityTable.fromChar: "cwww" is Critical followed by three Warnings, and '-'
				// is Ignore.
				switch ( flightPhase )
				{
					case FlightPhase.Cruise:
						return new string[]
						{
							"ciii",
							"cwww",
							"cwww",
							"-cwi",
						};

					case FlightPhase.Takeoff_High:
					case FlightPhase.Landing_High:
						return new string[]
						{
							"icww",
							"ciii",
							"ciii",
							"-iii",
						};

					case FlightPhase.Takeoff_Low:
					case FlightPhase.Takeoff_Aligned:
                    case FlightPhase.Landing_Low:
					case FlightPhase.Landing_Aligned:
						return new string[]
						{
							"icww",
							"ciii",
							"ciii",
							"-iii",
						};
				}

				// A phase without a case logs an error and falls back to the Cruise table.
				Log.ErrorLimited( "Invalid FlightPhase", flightPhase );
				return _defaultTable( FlightPhase.Cruise );
			}
		}




		/// <summary>
		/// Default limits are 550 ft AGL and a glide ratio of 25; TerrainSettings.EnsureComplete
		/// raises a ratio below 5 to 5.
		/// </summary>
		public class PrematureDescentThresholds
		{
			[XmlAttribute( "maxAGL" )]
			public int _maxAGL_Feet
			{
				get { return MaxAGL._Feet; }
				set { MaxAGL._Feet = value; }
			}

			[XmlIgnore]
			public Altitude MaxAGL = Altitude.FromFeet( 550 );


			[XmlAttribute( "maxGlideRatio" )]
			public int MaxGlideDistanceRatio = 25;



			//	-=-=-=-=-=-=-		Serialize		-=-=-=-=-=-=-

			public static PrematureDescentThresholds Deserialize( BinaryReader reader )
			{
				// Two Int32 reads in Serialize's order: max AGL feet, then the glide ratio.
				return new PrematureDescentThresholds
				{
					_maxAGL_Feet = reader.ReadInt32(),
					MaxGlideDistanceRatio = reader.ReadInt32(),
				};
			}

			public void Serialize( BinaryWriter writer )
			{
				writer.Write( _maxAGL_Feet );
				writer.Write( MaxGlideDistanceRatio );
			}
		}




		/// <summary>
		/// One row of the low-sink table: an AGL plus three vertical speeds, each exposed to XML as
		/// an integer through its raw _Feet or _FPM field.
		/// </summary>
		public class LowSinkThreshold
		{
			[XmlIgnore]
			public Altitude AGL;

			[XmlAttribute( "maxAGL" )]
			public int _aglFeet
			{
				get { return AGL._Feet; }
				set { AGL._Feet = value; }
			}


			[XmlIgnore]
			public VerticalSpeed MinClimb_TooLow;

			[XmlAttribute( "lowFPM" )]
			public int _minClimb_TooLow
			{
				get { return MinClimb_TooLow._FPM; }
				set { MinClimb_TooLow._FPM = value; }
			}



			[XmlIgnore]
			public VerticalSpeed MaxDescent_Sink;

			[XmlAttribute( "sinkFPM" )]
			public int _maxDescent_Sink
			{
				get { return MaxDescent_Sink._FPM; }
				set { MaxDescent_Sink._FPM = value; }
			}


			[XmlIgnore]
			public VerticalSpeed CriticalRate;


			[XmlAttribute( "criticalFPM" )]
			public int _criticalRate
			{
				get { return CriticalRate._FPM; }
				set { CriticalRate._FPM = value; }
			}




			/// <summary>
			/// Takes feet and feet-per-minute values; (200, 250, -100, 100) is the first
			/// Takeoff_Low row built by TerrainSettings.EnsureComplete.
			/// </summary>
			public LowSinkThreshold( int aglFt, int lowFPM, int sinkFPM, int criticalFPM )
			{
				AGL	= Altitude.FromFeet( aglFt );
				MinClimb_TooLow = VerticalSpeed.FromFPM( lowFPM );
				MaxDescent_Sink = VerticalSpeed.FromFPM( sinkFPM );
				CriticalRate = VerticalSpeed.FromFPM( criticalFPM );
			}

			/// <summary>
			/// Used by Deserialize's object initializer, which then sets each field through the
			/// integer properties.
			/// </summary>
			private LowSinkThreshold()
			{
			}


			public override string ToString()
			{
				return "LowSink(AGL:" + AGL + ",Low:" + MinClimb_TooLow + ",Sink:" + MaxDescent_Sink + ")";
			}


			//	-=-=-=-=-=-=-		Serialize		-=-=-=-=-=-=-

			public static LowSinkThreshold Deserialize( BinaryReader reader )
			{
				// Four Int32 reads in Serialize's order: AGL feet, too-low rate, sink rate,
				// critical rate.
				return new LowSinkThreshold
				{
					_aglFeet = reader.ReadInt32(),
					_minClimb_TooLow = reader.ReadInt32(),
					_maxDescent_Sink = reader.ReadInt32(),
					_criticalRate = reader.ReadInt32(),
				};
			}

			public void Serialize( BinaryWriter writer )
			{
				writer.Write( _aglFeet );
				writer.Write( _minClimb_TooLow );
				writer.Write( _maxDescent_Sink );
				writer.Write( _criticalRate );
			}
		}




		public class TimeThresholds
		{
			[XmlIgnore]
			public readonly List<Time> List = new List<Time>();

			/// <summary>
			/// LowestThreshold and HighestThreshold hold the first and last parsed entries, not a
			/// computed minimum and maximum, and only the _ListValues setter updates them.
			/// </summary>
			private Time lowestThreshold;
			[XmlIgnore]
			public Time LowestThreshold
			{
				get { return lowestThreshold; }
			}

			private Time highestThreshold;
			[XmlIgnore]
			public Time HighestThreshold
			{
				get { return highestThreshold; }
			}


			/// <summary>
			/// Expects a non-empty list and a minIndex inside it, and treats the list as ascending.
			/// With 10,15,30,55 s: 60 s returns -1, 40 s with minIndex 0 returns 0, 40 s with
			/// minIndex 3 scans down to 30 and returns 3, and 5 s returns 0.
			/// </summary>
			public int FindThresholdIndex( Time time, int minIndex )
			{
				var ms			= time.Milliseconds;
				var maxMS		= highestThreshold.Milliseconds;

				// Anything beyond the last entry is outside every threshold.
				if ( ms > maxMS )			return -1;


				var ms2			= time.Milliseconds;
				var minMS		= List[minIndex].Milliseconds;
				// A time above the minIndex entry returns minIndex directly, without scanning, so
				// results never go below it on this path.
				if ( ms2 > minMS )			return minIndex;


				// Scans downward from the second-to-last entry and returns the slot just above the
				// first entry the time exceeds.
				for ( var i = List.Count - 2;  i >= 0;  i-- )
				{
					var threshold = List[i];

					if ( time.Milliseconds > threshold.Milliseconds )
					{
						return i + 1;
					}
				}

				return 0;
			}


			/// <summary>
			/// One builder shared by all instances because it is static; each getter call clears it
			/// first, and ToString returns a new string.
			/// </summary>
			private static System.Text.StringBuilder builder = new System.Text.StringBuilder();


			[XmlAttribute( "seconds" )]
			public string _ListValues
			{
				get
				{
					builder.Length = 0;

					var listCount = List.Count;
					if ( listCount > 0 )
					{
						builder.Append( toSeconds( List[0] ) );

						for ( var i = 1;  i < List.Count;  i++ )
						{
							var nextTime = List[i];
							builder.Append( "," + toSeconds( nextTime ) );
						}
					}

					return builder.ToString();
				}

				set
				{
					try
					{
						// Parses whole seconds separated by commas. int.Parse throws on an empty
						// or non-numeric item, as in "10,,30" or "", and a null value throws on
						// Split; the catch below handles both.
						var f		= value.Split( ',' );
						List.Clear();
						var localTime	= Time.Zero;

						var first = true;
						lowestThreshold = Time.Zero;

						for ( var i = 0;  i < f.Length;  )
						{
							var nextTime = Time.FromSeconds( int.Parse( f[i] ) );

							localTime = nextTime;

							if ( first )
							{
								first = false;
								lowestThreshold = localTime;
							}

							List.Add( localTime );

							i++;
						}

						// The last parsed entry becomes HighestThreshold, whatever its size
						// relative to the others.
						highestThreshold = localTime;
					}
					catch ( System.Exception e )
					{
						// On failure the list is emptied, which lets EnsureComplete supply
						// defaults; HighestThreshold keeps its previous value.
						Log.Error( "Failed to parse Threshold", value, e );
						List.Clear();
					}
				}
			}



			//	-=-=-=-=-=-=-	Serialize		-=-=-=-=-=-=-

			public static TimeThresholds Deserialize( BinaryReader reader )
			{
				return new TimeThresholds
				{
					_ListValues = reader.ReadString(),
				};
			}

			public void Serialize( BinaryWriter writer )
			{
				writer.Write( _ListValues );
			}



			//	-=-=-=-=-=-=-		EnsureComplete		-=-=-=-=-=-=-

			private string toSeconds( Time time )
			{
				// The int cast drops any fractional seconds before writing.
				var val = (int) time.ToSeconds();
				return val.ToString();
			}



			public static void EnsureComplete( ref TimeThresholds thresholds, Func<BaselineMode, FlightPhase, string> getDefaultValuesMethod, BaselineMode baselineMode, FlightPhase flightPhase )
			{
				if ( thresholds == null )
					thresholds = new TimeThresholds();

				// Defaults apply only when the list is empty, which covers both a new object and a
				// failed parse.
				if ( thresholds.List.Count == 0 )
				{
					thresholds._ListValues = getDefaultValuesMethod( baselineMode, flightPhase );		// (Setter will update the List)
				}
			}
		}



		public class AltitudeThresholds
		{
			[XmlIgnore]
			public readonly List<Altitude> List = new List<Altitude>();

			private Altitude lowestThreshold;
			[XmlIgnore]
			public Altitude LowestThreshold
			{
				get { return lowestThreshold; }
			}

			private Altitude highestThreshold;
			[XmlIgnore]
			public Altitude HighestThreshold
			{
				get { return highestThreshold; }
			}

			/// <summary>
			/// Same rule as TimeThresholds without minIndex. With the clearance default
			/// "400,300,200,30", HighestThreshold is 30 ft, so 100 ft returns -1, and 20 ft scans
			/// 200, 300 and 400 without a match and returns 0.
			/// </summary>
			public int FindThresholdIndex( Altitude altitude )
			{
				var alt			= altitude.Feet;
				var maxAlt		= highestThreshold.Feet;

				if ( alt > maxAlt )			return -1;

				for ( var i = List.Count - 2;  i >= 0;  i-- )
				{
					var threshold = List[i];

					if ( altitude.Feet > threshold.Feet )
					{
						return i + 1;
					}
				}

				return 0;
			}


			/// <summary>
			/// Shared across instances and cleared at the start of each getter call.
			/// </summary>
			private static System.Text.StringBuilder builder = new System.Text.StringBuilder();


			[XmlAttribute( "feet" )]
			public string _ListValues
			{
				get
				{
					builder.Length = 0;

					var listCount = List.Count;
					if ( listCount > 0 )
					{
						builder.Append( List[0].Feet.ToString() );

						for ( var i = 1;  i < List.Count;  i++ )
						{
							var nextAlt = List[i];
							builder.Append( "," + nextAlt.Feet.ToString() );
						}
					}

					return builder.ToString();
				}

				set
				{
					try
					{
						// Parses whole feet separated by commas; an empty, non-numeric or null
						// value is caught below, logged, and leaves the list empty.
						var				inputAlt	= value.Split( ',' );
						List.Clear();
						var				localAlt	= Altitude.Zero;

						var first = true;
						lowestThreshold = Altitude.Zero;

						for ( var i = 0;  i < inputAlt.Length; )
						{
                            var nextAlt = Altitude.FromFeet( int.Parse( inputAlt[i] ) );

							localAlt	= nextAlt;

							if ( first )
							{
								first = false;
								lowestThreshold = localAlt;
							}

							List.Add( localAlt );

							i++;
						}

						highestThreshold = localAlt;
					}
					catch ( System.Exception e )
					{
						// The list is emptied so that EnsureComplete can refill it;
						// HighestThreshold keeps its previous value.
						Log.Error( "Failed to parse Threshold", value, e );
						List.Clear();
					}
				}
			}


			//	-=-=-=-=-=-=-	Serialize		-=-=-=-=-=-=-

			public static AltitudeThresholds Deserialize( BinaryReader reader )
			{
				return new AltitudeThresholds
				{
					_ListValues = reader.ReadString(),
				};
			}

			public void Serialize( BinaryWriter writer )
			{
				writer.Write( _ListValues );
			}



			//	-=-=-=-=-=-=-		EnsureComplete		-=-=-=-=-=-=-

			public static void EnsureComplete( ref AltitudeThresholds thresholds, Func<BaselineMode, FlightPhase, string> getDefaultValuesMethod, BaselineMode baselineMode, FlightPhase flightPhase )
			{
				if ( thresholds == null )
					thresholds = new AltitudeThresholds();

				// Fills defaults only for an empty list; a loaded list of any length is kept until
				// _defaultTable checks its count.
				if ( thresholds.List.Count == 0 )
				{
					thresholds._ListValues = getDefaultValuesMethod( baselineMode, flightPhase );		// (Setter will update the List)
				}
			}
		}
	}
}
