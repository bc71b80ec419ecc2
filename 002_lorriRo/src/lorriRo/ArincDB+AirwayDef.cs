/*
 * Airway headers hold an ID, coarse bounds, a first point and a compact path stored as signed byte
 * deltas in one static buffer that all headers share. Deserialize reads headers in file order,
 * gives consecutive headers with the same ID rising duplicate indexes, and appends each header's
 * delta bytes to the shared buffer through SetPathOffsets. PathLocations turns the deltas back
 * into coarse coordinates. FindClosestWaypointIndex, FindDefaultPath and
 * FindApproxNauticalMilesOfPath build on it to choose entry and exit waypoints and to score a
 * route. The buffer, its write position and the duplicate tracking are static, so ResetBuffer and
 * the order of reads affect every header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using static lorriRo.Utilities;
using lorriRo.Data;
using System.IO;

namespace lorriRo
{
	public partial class ArincDB
	{
		public partial class AirwayDef : lorriRo.Data.IDataFileItem<AirwayDef.Header, AirwayDef>
		{
			public partial class Header : lorriRo.Data.IDataFileHeader<Header, AirwayDef>, IHasBoundingRegion, IHasByteSize
			{
				/// <summary>
				/// Backing store for every header's path delta bytes; a header keeps only a start
				/// index and a pair count into it. Once nearly full it is replaced by a 65520-byte
				/// array.
				/// </summary>
				private static byte[] pathBuffer = new byte[40000];
				/// <summary>
				/// Next free byte in pathBuffer; SetPathOffsets advances it by each header's byte
				/// count.
				/// </summary>
				private static int bufferPosition = 0;
				private static int headerCounter;
				/// <summary>
				/// Together with duplicateCount this remembers the last ID read, so that a run of
				/// equal IDs gets DupIndex 1, 2, 3 after the first.
				/// </summary>
				private static String5 previousId;
				private static int duplicateCount;
				public String5 ID;
				public Coordinate.CoarseArea CoarseBounds;
				/// <summary>
				/// Only rewinds the write position, so later SetPathOffsets calls overwrite bytes
				/// that existing headers still point at.
				/// </summary>
				public static void ResetBuffer()
				{
					bufferPosition = 0;
				}
				public GeoRectangle Bounds
				{
					get { return this.CoarseBounds.GetArea(); }
					// Stored as two coarse coordinates; the getter rebuilds a GeoRectangle from
					// them.
					set
					{
						this.CoarseBounds.MinCoordinate = new Coordinate.CoarseCoordinate(value.MinCoordinate);
						this.CoarseBounds.MaxCoordinate = new Coordinate.CoarseCoordinate(value.MaxCoordinate);
					}
				}
				int recordOffset;
				public int FilePosition
				{
					get { return this.recordOffset; }
					set { this.recordOffset = value; }
				}
				public Coordinate.CoarseCoordinate FirstLoc;
				/// <summary>
				/// A ushort index, so path data must start below 65536, which the 65520-byte
				/// replacement buffer keeps.
				/// </summary>
				ushort pathStart;
				byte pathPairCount;    // In multiples of 2
				/// <summary>
				/// High nibble is DupIndex and low nibble is ScaleFactor, each 0 to 15; DupIndex 2
				/// with ScaleFactor 3 packs to 0x23.
				/// </summary>
				byte packedIndexes;
				public byte DupIndex
				{
					get { return (byte)(this.packedIndexes >> 4); }
					set { this.packedIndexes = (byte)((this.packedIndexes & 0xF) | (value << 4)); }
				}
				public byte ScaleFactor
				{
					get { return (byte)(this.packedIndexes & 0xF); }
					// The value is not masked, so it must be 0 to 15 or it also sets DupIndex
					// bits.
					set { this.packedIndexes = (byte)((this.packedIndexes & 0xF0) | value); }
				}
				public byte GetPathOffset(int index)
				{
					return pathBuffer[this.pathStart + index];
				}
				public byte[] GetPathOffsets()
				{
					byte[] ret;
					// Two bytes per pair, a latitude delta followed by a longitude delta.
					int retLen = this.pathPairCount * 2;
					ret = new byte[retLen];
					Array.Copy(pathBuffer, this.pathStart, ret, 0, retLen);
					return ret;
				}
				public void SetPathOffsets(byte[] offsets)
				{
					int arrayLen = offsets.Length;
					this.pathStart = (ushort)AirwayDef.Header.bufferPosition;
					// An odd length is rounded down here, so a trailing byte is copied but never
					// read.
					this.pathPairCount = (byte)(arrayLen / 2);
					int newBufferIndex = AirwayDef.Header.bufferPosition + arrayLen;
					// Growth happens when the end position plus another array of the same length
					// would reach the buffer end.
					if ((newBufferIndex + arrayLen) >= AirwayDef.Header.pathBuffer.Length)
					{
						byte[] oldBuffer = AirwayDef.Header.pathBuffer;
						AirwayDef.Header.pathBuffer = new byte[65520];
						Array.Copy(oldBuffer, 0, AirwayDef.Header.pathBuffer, 0, oldBuffer.Length);
					}
					Array.Copy(offsets, 0, AirwayDef.Header.pathBuffer, AirwayDef.Header.bufferPosition, arrayLen);
					AirwayDef.Header.bufferPosition = newBufferIndex;
				}

				public override string ToString()
				{
					if (this.DupIndex == 0)
						return "AW: " + (string)this.ID + " = {count=" + this.pathPairCount + ", bounds=" + this.CoarseBounds + "}";
					else
						return "AW: " + (string)this.ID + " #" + this.DupIndex + " = {count=" + this.pathPairCount + ", bounds=" + this.CoarseBounds + "}";
				}
				/// <summary>
				/// Yields FirstLoc and then one point per pair, so pathPairCount + 1 points in all.
				/// Each byte is read as signed and multiplied by ScaleFactor before being added to
				/// the minutes; with scale 2, bytes 0x05 and 0xFE move latitude +10 and longitude
				/// -4.
				/// </summary>
				public IEnumerable<Coordinate.CoarseCoordinate> PathLocations()
				{
					var log = this.FirstLoc;
					yield return log;
					int scale = this.ScaleFactor;
					// The bound counts bytes, and the body advances i a second time, so each pass
					// consumes one pair.
					for (int i = 0; i < this.pathPairCount << 1; i++)
					{
						int offset = scale * (sbyte)AirwayDef.Header.pathBuffer[this.pathStart + i];
						log.LtMinutes = (short)(log.LtMinutes + offset);
						i++;
						offset = scale * (sbyte)AirwayDef.Header.pathBuffer[this.pathStart + i];
						log.LgMinutes = (short)(log.LgMinutes + offset);
						yield return log;
					}
				}
				/// <summary>
				/// Returns 1 + start-to-entry leg + along-airway distance from entry to exit +
				/// exit-to-target leg. Relevance rates how well that route serves the direct
				/// start-to-target trip.
				/// </summary>
				public int FindApproxNauticalMilesOfPath(Coordinate.CoarseCoordinate startLoc,
					Coordinate.CoarseCoordinate targetLoc,
					int entryIndex, int exitIndex,
					out int relevance,
					bool amplifyDirectPath)
				{
					var selectedRoute = this.PathLocations().ToArray();
					var loc = selectedRoute[entryIndex];
					int entryDist = (startLoc.IsNull) ? 0 : loc.FindApproxNauticalMilesTo(startLoc);
					// Walks in either direction, so exit may come before entry.
					int dir = (exitIndex >= entryIndex) ? 1 : -1;
					int b = entryIndex;
					int i = 0;
					while (b != exitIndex)
					{
						b += dir;
						var c = selectedRoute[b];
						i += loc.FindApproxNauticalMilesTo(c);
						loc = c;
					}
					int j = (!targetLoc.IsNull) ? loc.FindApproxNauticalMilesTo(targetLoc) : 0;
					// The added 1 keeps the divisor at 132 nonzero.
					int total = 1 + entryDist + i + j;
					int a = startLoc.FindApproxNauticalMilesTo(targetLoc);
					// The 12 keeps the divisor positive when both off-airway legs are zero.
					int aDist = 10 * a / (12 + entryDist + j);

					int absDirectRatio = 100 * a / total;
					// Squaring twice sharpens the direct-distance percentage: 90 becomes 81, then
					// 65.
					int relDirectRatio = absDirectRatio * absDirectRatio / 100;
					int cumDirectRatio = relDirectRatio * relDirectRatio / 100;

					int wpRatio = 10 * i / (12 + entryDist + j);
					// Favours a close entry: entryDist 0 gives 100 and 48 gives 20.
					int rDist = (startLoc.IsNull) ? 0 : 1200 / (entryDist + 12);
					relevance = aDist * cumDirectRatio * wpRatio + rDist;
					if (amplifyDirectPath)
					{
						// Doubles relevance when the route is at least 129/128 of the direct
						// distance and longer by at least ScaleFactor + 3 miles.
						if (total >= a * 129 / 128 && (total - a) >= ScaleFactor + 3)
						{
							relevance = relevance * 2;
							// Amplification extends when going from one known waypoint to another within the same airway
							if (Math.Abs(exitIndex - entryIndex) == 1)
							{
								var p0 = selectedRoute[entryIndex].GetCoord();
								var p1 = selectedRoute[exitIndex].GetCoord();
								var course = Geo.FindCourse(p0, p1);
								var airwayChunkDist = Geo.FindDistance(p0, targetLoc.GetCoord(), false);

								var destination = Geo.FindCoordinateAtDistanceAndBearing(p0, airwayChunkDist, course);
								var tailEndPointDist = Geo.FindDistance(targetLoc.GetCoord(), destination, false);
								// Distance along the leg's course divided by twice the target's
								// offset from the projected point: 60000 ft against 2000 ft gives
								// 60000 / 4001 = 14, which is clamped to 10.
								int amplification = (int)airwayChunkDist.Feet / (int)(1 + (2 * tailEndPointDist.Feet));
								if (amplification > 1)
								{
									if (amplification > 10)
									{
										amplification = 10;
									}
									relevance = relevance * amplification;
								}
							}
						}
						else if (entryDist + j <= (i >> 2))
						{
							// Both off-airway legs together are at most a quarter of the airway
							// distance.
							relevance = relevance * 20;
						}
					}
					
					return total;
				}
				/// <summary>
				/// A strict comparison keeps the earliest of equally close points. Index -1 and
				/// int.MaxValue are returned only when no point measures closer than int.MaxValue.
				/// </summary>
				public int FindClosestWaypointIndex(Coordinate.CoarseCoordinate loc, out int distClosestNM, out Coordinate.CoarseCoordinate wpLoc)
				{
					int ret = -1;
					int distNM = int.MaxValue;
					int cur = 0;
					wpLoc = default(Coordinate.CoarseCoordinate);
					foreach (var wp in this.PathLocations())
					{
						int distToEnd = wp.FindApproxNauticalMilesTo(loc);
						if (distToEnd < distNM)
						{
							distNM = distToEnd;
							ret = cur;
							wpLoc = wp;
						}
						cur++;
					}
					distClosestNM = distNM;
					return ret;
				}
				
				public bool FindDefaultPath(Coordinate.CoarseCoordinate startLoc, Coordinate.CoarseCoordinate targetLoc, out int EntryIndex, out int ExitIndex)
				{
					// With no location or no pairs, both indexes are 0 and the result is false.
					if ((startLoc.IsNull && targetLoc.IsNull) || this.pathPairCount == 0)
					{
						EntryIndex = 0;
						ExitIndex = 0;
						return false;
					}
					int shortestInboundSqDist;
					int shortestSqDist = int.MaxValue;
					int entry = -1;
					int exit = -1;
					var pts = this.PathLocations().ToArray();
					if (startLoc.IsValid)
					{
						int i, len;
						Coordinate.CoarseCoordinate loc2;
						for (i = 0, len = pts.Length, loc2 = startLoc; i < len; i++)
						{
							var p = pts[i];
							int sqDist = loc2.FindMinutesSquaredTo(p);
							if (sqDist <= shortestSqDist)
							{
								shortestSqDist = sqDist;
								entry = i;
							}
							else if (sqDist > ((shortestSqDist * 3) >> 1))
							{
								break;
							}
						}
						exit = entry;
					}
					if (targetLoc.IsValid)
					{
						shortestInboundSqDist = int.MaxValue;
						var loc2 = targetLoc;
						for (int i = 0, len = pts.Length; i < len; i++)
						{
							var p = pts[i];
							int sqDist = loc2.FindMinutesSquaredTo(p);
							if (sqDist <= shortestInboundSqDist)
							{
								// A tie replaces exit only while exit is still before entry.
								if (sqDist < shortestInboundSqDist || exit < entry)
								{
									shortestInboundSqDist = sqDist;
									exit = i;
								}
							}
							else if (sqDist > ((shortestInboundSqDist * 3) >> 1))
							{
								break;
							}
						}
					}
					// With only one location valid, entry and exit end up equal.
					if (entry < 0)
						entry = exit;
					if (exit < 0)
						exit = entry;
					EntryIndex = entry;
					ExitIndex = exit;

					if (startLoc.IsValid && targetLoc.IsValid)
					{
						int dir = (exit >= entry) ? 1 : -1;
						var pt = pts[entry];
						int dist = startLoc.FindApproxNauticalMilesTo(pt);
						while (true)
						{
							int newEntry = EntryIndex + dir;
							if (newEntry < 0 || newEntry >= pts.Length)
								break;
							var pt2 = pts[newEntry];
							int toEntry = startLoc.FindApproxNauticalMilesTo(pt2);
							int entryToNext = pt.FindApproxNauticalMilesTo(pt2);
							int nextWpDist = dist + entryToNext;

							// Entry steps toward exit while the start is nearer the next waypoint
							// than 3/4 of the distance via the current one. With dist 40 and leg
							// 20, the next point must be under 45.
							if (toEntry < (nextWpDist * 3) >> 2)
							{
								// Still getting into an airway
								EntryIndex = newEntry;
								dist = toEntry;
								pt = pts[EntryIndex];
							}
							else
								break;
						}
						var pte = pts[ExitIndex];
						while (true)
						{
							dist = targetLoc.FindApproxNauticalMilesTo(pte);
							int newExit = ExitIndex - dir;
							// Stops when the exit would reach or cross the entry.
							if (newExit < 0 || newExit >= pts.Length || (ExitIndex - EntryIndex) * dir <= 0)
								break;
							var pt2 = pts[newExit];
							int toExit = targetLoc.FindApproxNauticalMilesTo(pt2);
							int exitToPrevious = pte.FindApproxNauticalMilesTo(pt2);
							int distExit = dist + exitToPrevious;
							// Exit steps back toward entry when the previous waypoint is within a
							// quarter of the leg (rounded up) of the current distance, or under
							// 3/4 of the distance via the current exit.
							if (toExit <= dist + ((exitToPrevious + 3) >> 2) || toExit < (distExit * 3) >> 2)
							{
								ExitIndex = newExit;
								pte = pts[ExitIndex];
								if (ExitIndex != EntryIndex)
								{
									continue;
								}
							}
							break;
						}
					}
					return true;
				}
				public void Serialize(BinaryWriter writer)
				{
					// The field order here must match Deserialize: ID, file position, bounds,
					// first point, scale, byte count, delta bytes.
					writer.Write(this.ID.EncodedValue);
					writer.Write(this.FilePosition);
					var b = this.Bounds;
					b.Serialize(writer);
					this.FirstLoc.Serialize(writer);
					writer.Write(this.ScaleFactor);
					writer.Write((ushort)(this.pathPairCount << 1));
					writer.Write(this.GetPathOffsets());
				}
				static public Header Deserialize(BinaryReader reader)
				{
					var ret = new Header();
					uint idV = reader.ReadUInt32();
					ret.ID.EncodedValue = idV;
					// Only the previous header is compared, so headers sharing an ID must be
					// adjacent in the file.
					if (ret.ID.EncodedValue != Header.previousId.EncodedValue)
					{
						Header.duplicateCount = 0;
						Header.previousId = ret.ID;
					}
					else
					{
						Header.duplicateCount++;
						ret.DupIndex = (byte)Header.duplicateCount;
					}
					ret.FilePosition = reader.ReadInt32();
					ret.Bounds = GeoRectangle.Deserialize(reader);
					ret.FirstLoc = Coordinate.CoarseCoordinate.Deserialize(reader);
					ret.ScaleFactor = reader.ReadByte();
					ushort pLen = reader.ReadUInt16();
					var pathBuff = reader.ReadBytes(pLen);
					// Appends to the shared buffer, so this must follow ResetBuffer when a new set
					// of headers is loaded.
					ret.SetPathOffsets(pathBuff);
					return ret;
				}
				AirwayDef IDataFileHeader<Header, AirwayDef>.DeserializeItem(BinaryReader reader)
				{
					// The item starts with the header's ID, bounds and duplicate index, and the
					// reader supplies the rest.
					var ret = new AirwayDef()
					{
						ID = this.ID,
						Bounds = this.Bounds,
						DupIndex = this.DupIndex,
					};
					ret.Deserialize(reader);
					return ret;
				}
				public MatchType IsTextMatch(byte[] searchText, bool idOnly)
				{
					bool exact;
					var match = this.ID.PartiallyMatches(searchText, out exact);
					if (match)
					{
						return (exact) ? MatchType.Exact : MatchType.Partial;
					}
					return MatchType.None;
				}
				bool IDataFileHeader<Header, AirwayDef>.IsExactIdMatch(uint idCode)
				{
					// Always false, so lookups by numeric ID code never match airway headers.
					return false;
				}
				public class Serializer : ISerializer<Header>
				{
					ushort formatVersion = 1;
					public ushort SerializationFormat
					{
						get
						{
							return this.formatVersion;
						}
						set
						{
							this.formatVersion = value;
						}
					}

					BinaryReader binaryReader;
					public System.IO.BinaryReader Reader
					{
						get { return binaryReader; }
						set { binaryReader = value; }
					}

					public Serializer() { }
					public Header Deserialize(BinaryReader reader)
					{
						return Header.Deserialize(reader);
					}

					public void Serialize(Header hdr, BinaryWriter writer)
					{
						hdr.Serialize(writer);
					}
				}
				Coordinate IDataFileHeader<Header, AirwayDef>.Location
				{
					// The header's location is the centre of its bounds.
					get { return this.Bounds.GetCenter(); }
				}
				int IDataFileHeader<Header, AirwayDef>.IdLength
				{
					get { return this.ID.Length; }
				}

				GeoRectangle IHasBoundingRegion.GetBoundingRegion()
				{
					return this.Bounds;
				}
				long IHasByteSize.GetByteSize()
				{
					return 24;
				}
			}
		}
	}
}
