/*
 * Builds, once per process, the fixed option lists a filed plan offers for equipment,
 * surveillance, ADS-B, flight type, special handling and wake turbulence, and turns codes back
 * into their descriptive text. Each list entry begins with its code followed by " - ", and the
 * lookup methods rely on that layout to find a code and strip it off. GetSurveilAdsbDescription
 * reads a combined string: a surveillance letter followed by zero or more ADS-B codes.
 * ToggleSurveilAdsbOption edits that same combined string so that only one option of each pair
 * stays set. AirportPair carries an origin and destination for a warning dialog.
 */
using System;
using System.Xml.Serialization;
using System.Data.SqlClient;

namespace lorriRo
{
	#region FlightPlan

	public partial class FlightPlan
	{
		public partial class FiledPlan
		{
			#region Option Lists

			/// <summary>
			/// Runs once, before any static member of FiledPlan is first used, so every lookup
			/// below sees filled arrays; string-table entries are mixed in with literal text in the
			/// same lists.
			/// </summary>
			static FiledPlan()
			{
				ActiveFilepath = Constants.UserDir + StringTable.Lookup(61956);

				// Searched by no method in this file; each entry keeps the code-first layout of
				// the other lists.
				SpecialEquipOptions_PBN = new string[] {
				"/A - RNAV above FL245 (Loran and VORstandard RNAV not"
				+" prohibited)",

				"/B - RNAV .30 RNP and GNSS below FL245 (Loran and"
				+" VORstandard RNAV not prohibited)",

				"/C - RNAV MNPS conforming jet below FL245 (Loran and"
				+" VORstandard RNAV not prohibited)",

				"/D -	United States Intial Phase RNAV Specification,"
				+" allows domestic and/or oceanic navigation within NAS airspace",

				"/E -	United States Phase I RNAV Specification, allows"
				+" domestic and/or oceanic navigation within NAS airspace",

				"/F -	US healthy GPS and at least two operational ATC"
				+" approved navigation systems, in-flight assessment of GNSS"
				+" accuracy, around DRYS, SISTERS or CAUSE waypoints, etc",

				"/G - GNSS (Loran and VORstandard RNAV not prohibited)",

				"/L -	Full GNSS (Loran and VORstandard RNAV prohibited)",

				StringTable.Lookup(63960),

				StringTable.Lookup(63530),

				StringTable.Lookup(63551),

				StringTable.Lookup(63512),

				StringTable.Lookup(63593),

				StringTable.Lookup(63611),

				StringTable.Lookup(63568),

				StringTable.Lookup(63657),

				StringTable.Lookup(63668),

				StringTable.Lookup(63626),

				StringTable.Lookup(63713),

				StringTable.Lookup(63739),

				StringTable.Lookup(63705),

				StringTable.Lookup(64295),

				StringTable.Lookup(64260),

				StringTable.Lookup(64359)};

				// Searched by GetSpecialEquipDescription with StartsWith, so when two entries
				// share a code, as the two "Z" entries do, only the earlier one is ever returned.
				SpecialEquipOptions = new string[]
				{
				"/ - Slash. No designator required (OPTIONAL)",

				"C - RVSM capable. Equipped with TCAS and altimetry system that"
				+" meets RVSM standards and designed to operate safely in the"
				+" RVSM envelope (FL 290-410)",

				"W - RVSM capable only (MANDATORY) - reciprocal of /P",

				"Z - RVSM capable only: Use of Y severely curtailed - reciprocal"
				+" of /Y",

				"H - MNPS capable (Z10 deg to W070 deg only)",

				"X - MNPS capable: Use of Y severely curtailed - reciprocal of /Y",

				"M - MNPS not capable (Z10 deg to W070 deg only)",

				"" +"Z - MNPS not capable: Use of Z, Y, or X severely curtailed"
				+" - reciprocal of /X",

				"NG - Duplicate indicator (NAT ONLY)",

				"S - Standard: VHF RTF, ADF, VOR, ILS, TACAN",

				"SG - Duplicate indicator (NAT ONLY)",

				"J1 - CPDLC ATN VDL Mode 2",

				"J2 - CPDLC FANS 1/A HFDL",

				"J4 - CPDLC FANS 1/A VDL Mode 4",

				"J5 - CPDLC FANS 1/A SATCOM (INMARSAT)",

				"J6 - CPDLC FANS 1/A SATCOM (MTSAT)",

				"J7 - CPDLC FANS 1/A SATCOM (Iridium)",

				"D1 - ADS-C with ATN (ND attribute in ICAO Item 10a shall not be inserted unless item 10a also includes SDE at the minimum mandatory level in all relevant domains)",

				"G1 - ADS-C with FANS 1/A",

				"V - VHF voice offered on a remote VHF voice system. Specification: voice channel allocated by at least one of the following EMARSSVGCS MEL 19-10",

				"B1 - CPDLC RCP 400",

				"B2 - CPDLC RCP 240",

				"E3 - ADS-C RCP 400",

				"E2 - ADS-C RCP 240",

				"V1 - VHF Voice RCP 400",

				"E1 - Basic level of capability within the ADS-C domain (ND entry in ICAO Item 10a shall not be made unless item 10a also includes SDE at the minimum mandatory level)",

				StringTable.Lookup(65236),

				StringTable.Lookup(65246),

				StringTable.Lookup(63786),

				StringTable.Lookup(63798),

				StringTable.Lookup(63807),

				StringTable.Lookup(63752),

				StringTable.Lookup(63854)
				};

				// GetSurveilEquipDescription compares only the first character of each entry, so
				// the order here decides which entry a letter such as 'E' finds.
				SurveilEquipOptions =
				new string[]
				{
				"N - (no surveillance equipment or serviceable surveillance equipment is carried)",

				"D1 - EHS + DME",

				"A - Transponder– Mode A (4 digits – 4096 codes)",

				"E1 - EHS + ADS-B 1000",

				"B - Transponder – Mode A (4 digits – 4096 codes) and Mode C",

				"E2 - EHS + ADS-B 1090",

				"E3 - EHS + ADS-B (ES)",

				"H1 - ADS-C EPP + FOM + NIC + NACP",

				"S1 - SSR Selective interrogation capability",

				"S2 - SSR Airborne ACAS capability"
				};

				// Each entry starts with its full code, which GetSurveilAdsbDescription looks for
				// in the input, then trims up to the text after the code and " - ".
				SurveilAdsbOptions =
				new string[]
				{
				"ADSB-NUC_1 - NUC<1",

				"ADSB-NUC_2 - NUC=1",

				"ADSB-NUC_3 - NUC=2",

				"ADSB-NUC_4 - NUC=3",

				"ADSB-NUC_5 - NUC=5",

				"ADSB-NUC_6 - NUC=6",

				"ADSB-NACv_1 - NACv=1",

				"ADSB-NACv_2 - NACV=2"
				};

				// GetFlightTypeDescription matches only the first character of each entry and
				// returns the whole entry.
				FlightTypeOptions =
				new string[]
				{
				"S - Scheduled air service. International air service as defined in Article 96 of the Chicago Convention which complies with all the conditions laid down therein, including the filing of flight plans and the maintenance of a regular flight schedule.",

				"N - Non scheduled air transport operation. All other air transport operations, international or in accordance with the provisions of Article 5 of the Chicago Convention.",

				"G - General aviation. Such aviation all other than scheduled air services and non scheduled air transport operations.",

				"M - Military. Air transport operation conducted by Military.",

				"X - Other. All flights which do not fit in any of the definitions referred to above."
				};

				SpecialHandlingOptions =
				new string[]
				{
				"O - Ops involving transport of tags/valuables and/or postal consignments (yellow mail bag)",

				"A - Aircraft type No 1 operating continuously astride the polar areas",

				"F - Aircraft type No 2 operating continuously astride the polar areas",

				"B - Returning to Norway and Orland Airport, Torp flying expedition flight in Norway and also arctic flights via Norway",

				"NONRVSM - RVSM capable aircraft unable to fly in RVSM airspace",

				"OAT - Regular programme flights operated according to a status agreement among certain Scandinavian States and the Russian Federation Alaska_1: Anchorage arrival",

				"W - Carriage of special dangerous goods or animals (e.g. horses, lions, etc.)",

				"E1 - Combat or training mission (exercise) with Type 1 (reduced levels of separation and route structure application is possible when possible for the safe conduct of the mission)",

				"E2 - Combat or training mission (exercise) with Type 2 (reduced levels of separation and route structure application is possible when possible for the safe conduct of the mission)",

				"E3 - Combat or training mission (exercise) with Type 3 (reduced levels of separation and route structure application is possible when possible for the safe conduct of the mission)",

				"E4 - Combat or training mission (exercise) with Type 4 (specific to each exercise agreed at High level)",

				"HEAD - Head of State, including other members of the delegation according to local Protocol (aircraft commander shall communicate this information to ATC at least 30 minutes before departure)",

				"HUM - Flight in support of a humanitarian relief operation (including but not limited to mercy, fire fighting, rescue and medical flights for medical evacuation). This aircraft is exempt from air traffic flow management measures except when the aerodrome capacity is reduced",

				StringTable.Lookup(64743)
				};

				// Ordered by weight class, from light to super.
				WakeTurbulenceOptions =
				new string[]
				{
				"L - less than 7,000kg (light)",

				"M - between 7,000kg to 136,000kg (medium)",

				"H - greater than 136,000kg (heavy)",

				"J - greater than 136,000kg but has a wingspan greater than 225 feet (super)"
				};
			}

			#endregion	// Option Lists


			#region Options

			/// <summary>
			/// Returns the description alone, without its code prefix. It takes the text from three
			/// characters after the first space, skipping " - ": for "W - RVSM capable only" the
			/// space is at 1, so the result starts at 4 with "RVSM capable only". When there is no
			/// space, the space is the first character, or too little text follows it, the full
			/// text is returned, so an empty code gives "".
			/// </summary>
			public static string GetSpecialEquipDescriptionOnly (string code)
			{
				string meaning = FiledPlan.GetSpecialEquipDescription(
					code);
				int slash = meaning.IndexOf(' ');
				
				if (slash <= 0 || slash + 3 > meaning.Length)
					return meaning;
				
				return meaning.Substring(slash + 3);
			}

			public static string GetSpecialEquipDescription (string code)
			{
				string[] options;
				int i = 0;
				string meaning = null;
				
				if (String.IsNullOrEmpty(code))
					return "";
				
				// Answers "PBN" before the list search with a fixed surveillance text.
				if (code == "PBN")
					return "N - (no surveillance equipment or serviceable surveillance equipment is carried)";
				
				// Any code containing "FLIRT" is returned unchanged, with no lookup.
				if (code.Contains("FLIRT"))
					return code;
				
				// The trailing space makes the match exact on the code: "J1" becomes "J1 ", which
				// matches "J1 - CPDLC ATN VDL Mode 2" but would not match an entry whose code only
				// starts with "J1".
				code = code + " ";
				options = FiledPlan.SpecialEquipOptions;
				
				while (i < options.Length)
				{
					meaning = options[i];
					
					if (meaning.StartsWith(code))
						return meaning;
					
					++i;
				}
				
				// The code here already ends in a space, so an unknown code "Q" gives "Q -".
				return code + "-";
			}

			/// <summary>
			/// Edits the combined setting in place. An absent code is appended, after its partner
			/// is removed; a present code is removed from every place it occurs. When the setting
			/// has one character or none, as when it holds only a surveillance letter, no partner
			/// is looked for. A null setting throws when Contains is called.
			/// </summary>
			public static void ToggleSurveilAdsbOption(
				ref string currentSetting, string code)
			{
				string canonical;

				if (!currentSetting.Contains(code))
				{
					// Only one option of each pair may be set at a time
					if (currentSetting.Length > 1)
					{
						// "ADSB-NUC_3" and "ADSB-NACv_1" exclude each other; setting "ADSB-NACv_1"
						// also removes "ADSB-NACv_2".
						if (code == "ADSB-NUC_3")
						{
							canonical = "ADSB-NACv_1";
						}
						else if (code == "ADSB-NACv_1")
						{
							currentSetting = currentSetting.Replace(
								"ADSB-NACv_2", "");
							canonical = "ADSB-NUC_3";
						}
						else if (code.EndsWith("_1"))
						{
							// For example "ADSB-NUC_1" pairs with "ADSB-NUC_2".
							canonical = code.Replace('1', '2');
						}
						else
						{
							// "ADSB-NUC_2" pairs with "ADSB-NUC_1". A code with no '2' in it, such
							// as "ADSB-NUC_4", maps to itself; since it is not yet in the setting,
							// nothing is removed.
							canonical = code.Replace('2', '1');
						}
						
						if (currentSetting.Contains(canonical))
						{
							currentSetting = currentSetting.Replace(
								canonical, "");
						}
					}
					
					currentSetting = currentSetting + code;
				}
				else
				{
					currentSetting = currentSetting.Replace(code, "");
				}
			}

			/// <summary>
			/// The first character selects the surveillance description; each following
			/// ADS-B code is then looked up in the ADS-B list.
			/// </summary>
			public static string GetSurveilAdsbDescription(string code)
			{
				string[] options;
				string meaning=null;
				int i = 1;
				string initial;
				string partialMeaning=null;

				if (String.IsNullOrEmpty(code))
				{
					return "";
				}
				
				// A string that starts directly with an ADS-B code has no surveillance letter in
				// front of it, so it gets no description at all.
				if (code.StartsWith("ADSB-"))
				{
					return "";
				}
				
				// For example "BADSB-NUC_2ADSB-NACv_1" takes 'B' here. The loop then matches
				// "ADSB-NUC_2" at 1 and moves i to 11, then matches "ADSB-NACv_1" and moves i to
				// 22. The result is the Mode A and Mode C transponder text followed by ": NUC=1,
				// NACv=1".
				string daStar = GetSurveilEquipDescription(code[0]);

				// i starts after the first character; each option's code (its text before the
				// first space) is tried at i, and i steps past the one found, or one character on.
				while (i < code.Length)
				{
					initial = null;
					meaning = null;
					
					options = FlightPlan.FiledPlan.SurveilAdsbOptions;
					for (Int32 j = 0; j < options.Length; j++)
					{
						initial = options[j].Substring(0, options[j].IndexOf(' '));
						// Compares at most the length of the option's code, starting at i; when
						// fewer characters remain, the strings differ and the option does not
						// match.
						if (String.CompareOrdinal(code, i, initial, 0, initial.Length) == 0)
						{
							meaning = options[j];
							break;
						}
					}
					
					if (meaning != null)
					{
						// Each match adds its description, the text after its code and " - ".
						if (partialMeaning == null)
							partialMeaning = meaning.Substring(initial.Length + 3);
						else
							partialMeaning = partialMeaning + ", " +
							meaning.Substring(initial.Length + 3);
					}
					
					i += meaning != null ? initial.Length : 1;
				}
				
				// With no ADS-B code matched, only the surveillance description is returned.
				if (partialMeaning == null)
					return daStar;

				return daStar + ": " + partialMeaning;
			}

			/// <summary>
			/// Finds the first entry whose first character equals the letter and drops its first
			/// four characters, which is "X - " for one-letter codes. For a two-character code such
			/// as "D1 - EHS + DME", the result keeps a leading space. An unknown letter gives "-".
			/// </summary>
			private static string GetSurveilEquipDescription(char letter)
			{
				string meaning;
				string[] options = FlightPlan.FiledPlan.SurveilEquipOptions;
				
				for (int i = 0; i < options.Length; ++i)
				{
					meaning = options[i];
					
					if (meaning[0] == letter)
						return meaning.Substring(4);
				}
				
				return "-";
			}
			#endregion

			#region Flight Types

			/// <summary>
			/// The match is case-sensitive, and a known letter returns the whole entry with its
			/// code; an unknown letter comes back marked with an asterisk, so 'Q' gives "Q*".
			/// </summary>
			public static string GetFlightTypeDescription(char letter)
			{
				string meaning;
				string[] options;

				options = FlightPlan.FiledPlan.FlightTypeOptions;
				
				for (int i = 0; i < options.Length; ++i)
				{
					meaning = options[i];
					
					if (meaning[0] == letter)
						return meaning;
				}
				
				return letter.ToString() + "*";
			}
			#endregion	// Flight Types

			#region Airport Pair

			/// <summary>
			/// Holds the two airport headers used to build the warning text; it has no other
			/// behavior.
			/// </summary>
			internal sealed class AirportPair
			{
				public Airport.Header Origin;
				public Airport.Header Destination;

				/// <summary>
				/// Both Origin and Destination must be set before this is called, since their
				/// codes are read directly.
				/// </summary>
				internal void ShowAirportPairWarning()
				{
					// The message is assembled from string-table fragments placed around the two
					// airport codes. It is shown modally with no owner window and only an OK
					// button.
					iMessageBox.ShowModal(null,
						StringTable.Lookup(64014) + Origin.AirportCode
						+ StringTable.Lookup(64127) + Destination.AirportCode
						+ StringTable.Lookup(64177),
						StringTable.Lookup(64204), iMessageBox.Buttons.OK);
				}
			}

			#endregion	// Airport Pair
		}
	}

	#endregion	// FlightPlan
}
