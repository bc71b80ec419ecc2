/*
 * Defines compact in-memory forms of forecast data, and loads the bitmaps used to draw wind barbs.
 * Weather phenomena are bit flags, and cloud layers and change groups are byte enums. Cloud stores
 * its height in a ushort, with 0 reserved as the null marker. Temperature stores its time as a
 * signed 16-bit minute offset from a base moment fixed once per process, with Int16.MinValue
 * reserved as null. Both structs write and read their fields through BinaryWriter and BinaryReader
 * in a fixed order. WindBarbRenderer's static constructor builds three five-image sets, each
 * sharing alpha factors taken from a masked circle bitmap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using InvariantCulture = System.Globalization.CultureInfo;
using InvariantString = System.String;
using StringSearch = System.StringComparison;
using BitConv = System.BitConverter;

namespace lorriRo
{
	public partial class Weather
	{
		public partial class Taf : Data.IDataFileItem<Taf.Stub, Taf>, IHasBoundingRegion, IHasByteSize
		{
			public partial class Change : IHasByteSize
			{
				// Clouds and Temperatures are defined once, in Weather.TafChange.cs.
			}
			
			/// <summary>
			/// Each phenomenon takes one bit of the 32-bit uint, so one value can combine several;
			/// bit 31 needs the unsigned literal because 1 &lt;&lt; 31 does not fit a signed int.
			/// </summary>
			[Flags]
			public enum TafWeather : uint
			{
				None = 0,
				
				Patches = 1 << 0, 
				Blowing = 1 << 1, 
				Mist = 1 << 2, 
				LowDrifting = 1 << 3, 
				DustStorm = 1 << 4,
				Dust = 1 << 5, 
				Drizzle = 1 << 6,
				FunnelCloud = 1 << 7, 
				Fog = 1 << 8,
				Smoke = 1 << 9, 
				Freezing = 1 << 10,
				Hail = 1 << 11, 
				SmallHail = 1 << 12,
				Haze = 1 << 13, 
				IceCrystals = 1 << 14, 
				Shallow = 1 << 15, 
				IcePellets = 1 << 16,
				SandSwhirls = 1 << 17, 
				Partial = 1 << 18,
				Spray = 1 << 19,
				Rain = 1 << 20,
				Sand = 1 << 21, 
				SnowGrains = 1 << 22, 
				Showers = 1 << 23,
				Snow = 1 << 24,
				Squalls = 1 << 25, 
				Sandstorm = 1 << 26, 
				Thunderstorm = 1 << 27,
				VolcanicAsh = 1 << 28, 
				InVicinity = 1 << 29,
				Light = 1u << 30, 
				Heavy = 1u << 31,
				
				/// <summary>
				/// Unknown is marked by setting both intensity bits at once.
				/// </summary>
				Unknown = Light | Heavy,

				/// <summary>
				/// An empty phenomenon slot: no weather bits.
				/// </summary>
				Null = None
			}

			/// <summary>
			/// Backed by a byte because Cloud.Serialize writes the numeric value as one byte, so
			/// reordering members changes stored data.
			/// </summary>
			public enum TafCloudAmount : byte
			{
				NoSignificantWeather,
				Few,
				Scattered,
				Broken,
				Overcast,
				VerticalVisibility,
				SkyClear
			}

			public struct Cloud
			{
				public static Cloud Null;
				public static readonly long ByteSize = 4;
				public TafCloudAmount Amount;
				ushort heightValue;
				public bool HasNoSignificantWeather;

				/// <summary>
				/// Null is already all-zero by default; setting it here keeps the null marker
				/// (height 0) explicit.
				/// </summary>
				static Cloud()
				{
					Null.heightValue = 0;
					Null.Amount = TafCloudAmount.NoSignificantWeather;
				}

				/// <summary>
				/// Null and valid are exact opposites, since the Height setter never stores 0.
				/// </summary>
				public bool IsNull
				{
					get { return heightValue == 0; }
				}

				public bool IsValid
				{
					get { return heightValue > 0; }
				}

				public override string ToString()
				{
					if (IsNull)
						return "NULL Cloud";
					else
						return "Cloud: " + Amount + " at " + Height + " feet.";
				}

				public int Height { 
					get {
						return heightValue;
					}
					set {
						// Clamping keeps assigned heights out of the null marker and inside
						// ushort, e.g. 0 or -5 become 1 and 70000 becomes 65535.
						heightValue = (ushort)MathUtil.Clamp (value, 1, ushort.MaxValue);
					}
				}

				public string ToNiceString()
				{
					return DisplayString(false);
				}

				public string DisplayString(bool useAbbrev)
				{
					string append = useAbbrev ? "" : " [AGL]";

					// Rounds to the nearest hundred feet for the three-digit code, e.g. 2550 gives
					// 26 ("026") and 2549 gives 25 ("025").
					int hundreds = (Height + 50) / 100;
					string offset = useAbbrev ? hundreds.ToString("000") : "at " + Altitude.FromFeet(Height).ToPrettyString();

					if (Amount == TafCloudAmount.SkyClear)
						return useAbbrev ? "CLR" : "Sky Clear";
					else if (Amount == TafCloudAmount.NoSignificantWeather)
					{
						// Records the flag on this struct instance as a side effect and shows
						// nothing for this layer.
						HasNoSignificantWeather = true;
						return "";
					}

					if (Amount == TafCloudAmount.VerticalVisibility)
						return (useAbbrev ? "VV" : "Vertical Visibility") + offset + append;
					else if (Amount == TafCloudAmount.Broken)
						return (useAbbrev ? "BKN" : "Broken") + offset + append;
					else if (Amount == TafCloudAmount.Few)
						return "Few" + offset + append;
					else if (Amount == TafCloudAmount.Overcast)
						return (useAbbrev ? "OVC" : "Overcast") + offset + append;
					else if (Amount == TafCloudAmount.Scattered)
						return (useAbbrev ? "SCT" : "Scattered") + offset + append;
					
					// Reached only for byte values outside the named amounts, such as an unchecked
					// value from Deserialize.
					return "";
				}

				public void Serialize(System.IO.BinaryWriter writer)
				{
					// Layout is one byte of amount followed by two bytes of height, and
					// Deserialize reads them in the same order.
					writer.Write((Byte)Amount);
					writer.Write(heightValue);
				}

				public void Deserialize(System.IO.BinaryReader reader)
				{
					// The byte is cast without a range check, so any stored value becomes an
					// amount.
					Amount = (TafCloudAmount)reader.ReadByte();
					// Bypasses the Height setter, so a stored height of 0 stays the null marker.
					heightValue = reader.ReadUInt16();
				}
			}

			public enum ChangeKind : byte 
			{
				Initial,
				FromGroup,
				Becoming,
				Temporary,
				Persistent
			}

			/// <summary>
			/// The minute offset covers about ±22.75 days (32767 minutes) around baseDate; times
			/// further out are clamped.
			/// </summary>
			public struct Temperature
			{
				public static Temperature Null;
				static readonly DateTime baseDate;
				public static readonly long ByteSize = 4;
				public short DegreesCelsius;
				short encodedMinutes;

				static Temperature()
				{
					// baseDate is the current time rounded to the nearest minute, computed once
					// when the type is first used, so offsets are relative to that moment.
					DateTime now = Time.Now;
					DateTime today = new DateTime(2012, 1, 1, 0, 0, 0); // use Jan 2012 as our start (and the day is a sunday if that matters)
					TimeSpan elapsed = now - today;

					// now convert from TimeSpan to the nearest minute(for our purposes we might need to go down to 10 minute granularity)
					Int32 min = (Int32)Math.Round(elapsed.TotalMinutes);

					// Int16.MinValue is the null marker, and the Date setter can never produce it.
					Null.encodedMinutes = Int16.MinValue;

					baseDate = today.AddMinutes((double)min);
				}

				public override string ToString()
				{
					if (IsNull)
						return "NULL Temperature";
					else
						return "Temperature: " + DegreesFahrenheit + "F valid at " + Date.ToShortTimeString() + " UTC";
				}

				public bool IsNull
				{
					get { return encodedMinutes == Int16.MinValue; }
				}

				public bool IsValid
				{
					get { return encodedMinutes != Int16.MinValue; }
				}

				public DateTime Date { 
					get { return baseDate.AddMinutes(encodedMinutes); }
					set { 

						TimeSpan elapsed = value - baseDate;

						// now convert from TimeSpan to the nearest minute(for our purposes we might need to go down to 10 minute granularity)
						Int32 min = (Int32)Math.Round(elapsed.TotalMinutes);

						// The lower clamp bound is MinValue + 1, so a real date never turns into
						// null; e.g. 40000 minutes after baseDate is stored as 32767.
						encodedMinutes = (Int16)MathUtil.Clamp(min, Int16.MinValue + 1, Int16.MaxValue);
					}
				}

				/// <summary>
				/// Reading and writing through CoarseDate limits the time to whatever precision
				/// CoarseDate keeps.
				/// </summary>
				public CoarseDate CourseDate {
					get { return new CoarseDate(Date);  }
					set { Date = value.ToNullableDate().Value; }
				}

				public int DegreesFahrenheit {
					// Integer arithmetic with a bias of 3 before the division, e.g. 20 °C gives (3
					// + 180) / 5 + 32 = 36 + 32 = 68.
					get { return (3 + 9 * DegreesCelsius) / 5 + 32; }
				}

				public string ToNiceString()
				{
					// Truncates the Fahrenheit value toward zero after the floating-point
					// conversion, e.g. 20 °C gives 68.
					return ((int)(1.8 * DegreesCelsius + 32)).ToString() + " °F (" + DegreesCelsius.ToString() + " °C)";
				}

				public void Serialize(System.IO.BinaryWriter writer)
				{
					// Writes the four-byte coded date first, then the two-byte Celsius value.
					writer.Write (CourseDate.CodedValue);
					writer.Write (DegreesCelsius);
				}

				public void Deserialize(System.IO.BinaryReader reader)
				{
					// Must read in the same order Serialize writes.
					CourseDate = new CoarseDate { CodedValue = reader.ReadUInt32 () };
					DegreesCelsius = reader.ReadInt16 ();
				}
			}
		}

		public partial class WindBarbRenderer
		{
			public int CircleDiameter;
			public int LineLength;
			public int CircleOffset;
			public int TextXOffset;
			public bool OmitText = false;
			
			public static AlphaBitmap[] DotImages;
			public static AlphaBitmap[] OldDotImages;
			public static AlphaBitmap[] TafImages;

			static iColor TextColor = new iColor (iColors.Black, iColors.Gray_Light);
			
			public WindBarbRenderer (int circleRadius, int lineLength)
			{
				// For a radius of 5 and a line length of 20, CircleDiameter is 10, CircleOffset is
				// 4 + 20 - 5 = 19 and TextXOffset is 4 + 5 + 20 = 29.
				CircleDiameter = 2 * circleRadius;
				LineLength = lineLength;
				CircleOffset = 4 + LineLength - circleRadius;
				TextXOffset = 4 + circleRadius + LineLength;
			}
			
			static WindBarbRenderer ()
			{
				Log.Info (StringTable.Lookup (9237));

				string directory = Constants.ImagesDir + "DotWinds\\";
				
				// The circle is loaded first with no factors, and its mask supplies the alpha
				// factors shared by the other four images in this set.
				AlphaBitmap circle = LoadNightBitmap ("circle", directory, null, false);
				circle.LoadImageMask (directory + StringTable.Lookup (9219));
				
				// store the factors for reuse
				byte[,] factors = circle.AlphaFactors;

				AlphaBitmap arrow = LoadNightBitmap (StringTable.Lookup (9278), directory, factors, false);
				AlphaBitmap priority = LoadNightBitmap (StringTable.Lookup (9690), directory, factors, false);
				AlphaBitmap foreground = LoadNightBitmap (StringTable.Lookup (9694), directory, factors, false);
				AlphaBitmap dot = LoadNightBitmap (StringTable.Lookup (9273), directory, factors, false);
				
				// The position of each image is the same in all three arrays: dot, circle, arrow,
				// priority, foreground.
				DotImages = new AlphaBitmap[] {
						dot,
						circle,
						arrow,
						priority,
						foreground
					};

				// Second set loads the "_n" files while reusing the factors from the first
				// circle's mask.
				circle = LoadNightBitmap ("circle", directory, factors, true);
				arrow = LoadNightBitmap (StringTable.Lookup (9278), directory, factors, true);
				priority = LoadNightBitmap (StringTable.Lookup (9690), directory, factors, true);
				foreground = LoadNightBitmap (StringTable.Lookup (9694), directory, factors, true);
				dot = LoadNightBitmap (StringTable.Lookup (9273), directory, factors, true);

				OldDotImages = new AlphaBitmap[] {
						dot,
						circle,
						arrow,
						priority,
						foreground
					};
				
				// Third set uses another file prefix and a different mask, so its factors are
				// recomputed from this circle.
				circle = LoadBitmap ("circle", directory, null);
				circle.LoadImageMask (directory + StringTable.Lookup (9260));
				factors = circle.AlphaFactors;
				arrow = LoadBitmap (StringTable.Lookup (9278), directory, factors);
				priority = LoadBitmap (StringTable.Lookup (9690), directory, factors);
				foreground = LoadBitmap (StringTable.Lookup (9694), directory, factors);
				dot = LoadBitmap (StringTable.Lookup (9273), directory, factors);

				TafImages = new AlphaBitmap[] {
						dot,
						circle,
						arrow,
						priority,
						foreground
					};
			}
			
			static AlphaBitmap LoadBitmap (string baseName, string directory, byte[,] factors)
			{
				return CreateBitmap (StringTable.Lookup (9337) + baseName, directory, factors, false);
			}

			static AlphaBitmap LoadNightBitmap (string baseName, string directory, byte[,] factors, bool defaultAsNight)
			{
				// Appends the looked-up suffix to the base name; LoadBitmap prepends a prefix
				// instead.
				return CreateBitmap (baseName + StringTable.Lookup (9341),
					directory,
					factors,
					defaultAsNight);
			}

			static AlphaBitmap CreateBitmap (string baseName, string directory, byte[,] factors, bool defaultAsNight)
			{
				AlphaBitmap ret = new AlphaBitmap (
					directory + baseName + (defaultAsNight ? "_n" : "") + ".bmp");
			
				if (ret == null)
				{
					Log.Error ("Wind image {0} is null", baseName);
					return new AlphaBitmap (baseName, 18, 18);
				}

				// For a circle loaded with null factors, LoadImageMask in the static constructor
				// supplies them afterwards.
				ret.AlphaFactors = factors;
				
				ret.UsesNightModeBitmap = true;

				return ret;
			}
		}
	}
}
