/*
 * Holds one airport's winds-aloft report: its reporting time, a list of per-altitude forecast
 * levels and a location. It also moves the report to and from a binary stream. Serialize and
 * Deserialize share one layout: the airport string, the date as an OLE Automation double, the
 * level count or -1, each level, then a location block, and SectorSerializer reuses that layout. A
 * bounding rectangle around the location is computed on first request and cached.
 * Parser.ParseFromADSB builds a report from line-split text, decoding the time group and each
 * altitude's direction, speed and optional temperature. It drops levels that fail checks and
 * returns null when the message as a whole cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using static lorriRo.Utilities;

namespace lorriRo
{
	public partial class Weather
	{
		public partial class WindsAloft : IDisposable, IBinSerializable, IHasBoundingRegion, IHasByteSize
		{
			public GeoRectangle GetBoundingRegion()
			{
				// A zero max latitude is the "not yet computed" signal, so a rectangle whose first
				// corner has latitude exactly zero is rebuilt on every call. A cached rectangle is
				// not refreshed if Location changes later.
				if (boundingRegion.MaxCoordinate.Latitude.BaseUnits == 0)
				{
					ComputeBoundingRegion();
				}
				return boundingRegion;
			}

			private void ComputeBoundingRegion()
			{
				double latitudeCos = this.Location.Latitude.CosOf();
				// The longitude half-width is 163840 base units divided by cos(latitude), so it
				// widens toward the poles. Where the cosine is 0.5, xOffset is 327680.
				int xOffset = (int)(163840d / latitudeCos);

				Coordinate l = this.Location;
				Coordinate1 left = Coordinate1.FromBaseUnits(l.Latitude.BaseUnits - 163840);
				Coordinate1 right = Coordinate1.FromBaseUnits(l.Longitude.BaseUnits - xOffset);
				Coordinate max = new Coordinate(left, right);
				Coordinate1 top = Coordinate1.FromBaseUnits(l.Latitude.BaseUnits + 163840);
				Coordinate1 bottom = Coordinate1.FromBaseUnits(l.Longitude.BaseUnits + xOffset);
				Coordinate min = new Coordinate(top, bottom);
				// The first argument gets the lower latitude and longitude, the second the higher
				// ones, despite the local names.
				this.boundingRegion = new GeoRectangle(max, min);
			}

			public string Airport;
			public DateTime DateReported_UTC;
			public List<WindsAloftForcastLevel> Forcasts;
			public Coordinate Location;
			private GeoRectangle boundingRegion;


			public void Dispose() { }



			long IHasByteSize.GetByteSize()
			{
				const int dateSize = 8;
				// Sums the airport string, 8 bytes for the date, the levels at
				// WindsAloftForcastLevel.ByteSize each, and a further 8 bytes.
				var size = ByteSize.CalculateSize(this,
					ByteSize.OfString(Airport) +
					dateSize +
					ByteSize.OfListOwned(Forcasts, WindsAloftForcastLevel.ByteSize) +
					8);
				return size;
			}


			public WindsAloft()
			{
				// Starting with an empty list lets the parser add levels directly without a null
				// check.
				this.Forcasts = new List<WindsAloftForcastLevel>();
			}

			public void BinSerialize(BinaryWriter writer)
			{
				this.Serialize(writer);
			}
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(this.Airport);
				// ToOADate keeps only millisecond precision, and FromOADate returns an unspecified
				// Kind, so a round trip does not preserve the UTC kind.
				writer.Write(this.DateReported_UTC.ToOADate());
				if (this.Forcasts == null)
					writer.Write(-1);
				else
				{
					writer.Write(this.Forcasts.Count);
					foreach (var f in Forcasts)
						f.BinSerialize(writer);
				}
				BinSerializer.AddObject(this.Location, writer);
			}

			public void BinDeserialize(BinaryReader reader)
			{
				this.Deserialize(reader);
			}
			public void Deserialize(BinaryReader reader)
			{
				this.Airport = reader.ReadString();
				this.DateReported_UTC = DateTime.FromOADate(reader.ReadDouble());
				var count = reader.ReadInt32();
				// A count of -1 leaves Forcasts as it was. On a freshly constructed object that is
				// an empty list, so a null list comes back as an empty one.
				if (count >= 0)
				{
					Forcasts = new List<WindsAloftForcastLevel>();
					for (int i = 0; i < count; i++)
					{
						var f = new WindsAloftForcastLevel();
						f.BinDeserialize(reader);
						Forcasts.Add(f);
					}
				}

				// A nonzero marker byte means a location body follows; zero leaves Location as
				// Coordinate.Null.
				if (reader.ReadByte() != 0)
				{
					this.Location = Coordinate.Null;
					this.Location.BinDeserialize(reader);
				}
				else
					this.Location = Coordinate.Null;

			}

			public class WindsAloftForcastLevel : IBinSerializable
			{
				public int Altitude;//in feet
				public int Direction;//in degrees
				public int Speed;//in knots
				public int? DegreesCelsius;

				public override string ToString()
				{
					if (this.DegreesCelsius != null)
						return string.Format("@{0}ft {1}@{2} {3:0}°C", this.Altitude, Direction, this.Speed, this.DegreesCelsius.Value);
					else
						return string.Format("@{0}ft {1}@{2}", this.Altitude, Direction, this.Speed);
				}


				public void BinSerialize(BinaryWriter writer)
				{ this.Serialize(writer); }
				/// <summary>
				/// Layout: three Int32 values, a Boolean presence flag, then the temperature as
				/// Int32 only when the flag is true.
				/// </summary>
				public void Serialize(BinaryWriter writer)
				{
					writer.Write(this.Altitude);
					writer.Write(Direction);
					writer.Write(this.Speed);
					if (this.DegreesCelsius != null)
					{
						writer.Write(true);
						writer.Write(this.DegreesCelsius.Value);
					}
					else
					{
						writer.Write(false);
					}
				}
				public void BinDeserialize(BinaryReader reader)
				{ this.Deserialize(reader); }
				public void Deserialize(BinaryReader reader)
				{ this.Altitude = reader.ReadInt32(); Direction = reader.ReadInt32(); this.Speed = reader.ReadInt32(); if (reader.ReadBoolean()) this.DegreesCelsius = reader.ReadInt32(); else this.DegreesCelsius = null; }

				/// <summary>
				/// A fixed per-level size used by WindsAloft.GetByteSize.
				/// </summary>
				public static readonly long ByteSize = 32;
			}

			public class SectorSerializer : lorriRo.Data.ISerializer<WindsAloft>
			{
				public ushort SerializationFormat { get { return this.formatVersion; } set { this.formatVersion = value; } }
				ushort formatVersion = 1;

				public BinaryReader Reader
				{
					get;
					set;
				}


				public WindsAloft Deserialize(BinaryReader reader)
				{
					WindsAloft winds = new WindsAloft();
					winds.Deserialize(reader);
					return winds;
				}

				public void Serialize(WindsAloft winds, BinaryWriter writer)
				{
					// A null report writes nothing at all, so no record appears in the stream for
					// it.
					if (winds != null)
					{
						winds.Serialize(writer);
					}
				}
			}

			public partial class Parser
			{
				private static char[] lineSeparators;
				private static char[] altitudeSeparators;

				public WindsAloft ParseFromADSB(string text)
				{
					try
					{
						WindsAloft winds = new WindsAloft();

						DateTime date = DateTime.UtcNow.Date;
						// After the prefix is removed, lines[1] is the airport, lines[2] the
						// six-digit time group, and level data starts at lines[4]. Input too short
						// for these indexes throws, is caught below, and yields null.
						var lines = text.Replace("__TEL\r\nDATA BASED ON ", "").Split(lineSeparators).Where(NonEmptyFilter.Instance.IsNonEmpty).ToArray();
						winds.Airport = lines[1];
						string dayHourMin = lines[2];
						if (dayHourMin.Length < 6)
						{
							Log.WarnLimited("Insufficient data for date time, {0}", text);
							return null;
						}
						int hour = int.Parse(dayHourMin.Substring(0, 2));
						int day = int.Parse(dayHourMin.Substring(2, 2));
						int min = int.Parse(dayHourMin.Substring(4, 2));
						// hour holds the first two digits, the day of the month that BuildUtcDateTime
						// is given; a day past today's is from last month.
						if (hour > date.Day)
							date = date.AddMonths(-1);
						winds.DateReported_UTC = BuildUtcDateTime(date.Year, date.Month, hour, day, min);

						int pos = 3;
						// Levels come in two equal runs: altitudes first, then speed-temperature
						// groups. With 10 lines, numLevels is 3, altitudes are lines[4..6] and
						// groups are lines[7..9]; lines[3] is never read.
						int numLevels = (lines.Length - 4) / 2;
						if (numLevels > 20)
							return null;
						int errors = 0;
						for (int i = 0; i < numLevels; i++)
						{
							++pos;
							var levelStr = lines[pos];
							var speedTempStr = lines[pos + numLevels];
							try
							{
								int AGL;

								bool valid = true;
								foreach (var dataChar in levelStr)
								{
									if (dataChar < '0' || dataChar > '9')
									{
										Log.WarnLimited("Invalid character in level '{0}' in '{1}'", levelStr, text);
										valid = false;
										break;
									}
								}
								// A level is accepted only with an all-digit altitude of at most 6
								// characters and a group whose first four characters are digits.
								// Failing levels are left out without counting as errors.
								if (speedTempStr.Length < 4 || levelStr.Length > 6)
								{
									valid = false;
									Log.WarnLimited("Invalid speed-temp '{0}' in level '{1}' in '{2}'", speedTempStr, levelStr, text);
								}
								else
								{
									for (int j = 0; j < 4; j++)
									{
										if (!char.IsDigit(speedTempStr[j]))
										{
											Log.WarnLimited("Invalid wind-speed-temp '{2}' at character '{0}' in '{1}'", j, speedTempStr, text);
											valid = false;
											break;
										}
									}
								}

								if (valid)
								{
									AGL = int.Parse(levelStr);
									int direction;
									int speed;
									// The group "9900" stands for light and variable winds and is
									// stored as direction 0, speed 0.
									if (speedTempStr.StartsWith("9900"))
									{
										//Light and Variable
										direction = 0;
										speed = 0;
									}
									else
									{
										var directionStr = speedTempStr.Substring(0, 2);
										var speedStr = speedTempStr.Substring(2, 2);
										direction = int.Parse(directionStr) * 10;

										speed = int.Parse(speedStr);

										//Handle the 50 deg wind
										if (direction > 360)
										{
											direction -= 500;
											speed += 100;
										}
									}

									int? temperature = null;

									// A temperature is read only when the group has at least 6
									// characters. If one of altitudeSeparators appears, the digits
									// after it are parsed and negated when that character is '-'.
									// Otherwise the two digits after the wind, as in "270545",
									// give -45.
									if (speedTempStr.Length >= 6)
									{
										int tempSepIdx = speedTempStr.IndexOfAny(altitudeSeparators);
										if (tempSepIdx != -1)
										{
											var tempStr = speedTempStr.Substring(tempSepIdx + 1);
											temperature = int.Parse(tempStr);
											if (speedTempStr[tempSepIdx] == '-')
												temperature = temperature.HasValue ? -temperature : null;
										}
										else
										{
											temperature = -int.Parse(speedTempStr.Substring(4, 2));
										}
									}

									winds.Forcasts.Add(new WindsAloft.WindsAloftForcastLevel
									{
										Altitude = AGL,
										DegreesCelsius = temperature,
										Direction = direction,
										Speed = speed
									});
								}
							}
							catch (Exception ex)
							{
								// A level that throws is skipped and parsing goes on. Only the
								// first failure is logged in detail, and a total is logged
								// afterwards when more than one occurred.
								++errors;
								if (errors <= 1)
									Log.WarnLimited("Error parsing PIREP at {0}, {1}, {2}, {3}, {4}", pos, levelStr, speedTempStr, text, ex);
							}
						}
						if (errors > 1)
							Log.WarnLimited("Total of {0} pirep parsing errors", errors);
						return winds;
					}
					catch (Exception ex)
					{
						Log.ErrorLimited("Error parsing winds-aloft {0}, {1}", text, ex);
						return null;
					}
				}
			}
		}
	}
}
