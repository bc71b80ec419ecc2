/*
 * Models one NEXRAD block of up to 128 bins, each holding a 3-bit value. Deserialize reads the
 * 20-bit block number from an IFRAME and turns it into an ID. SetIdentifier then calls
 * SetCoordRanges, which fills MinCoord, MaxCoord and BinWidthBaseUnits. Deserialize then decodes
 * the run-length bins. GetBin depends on those bounds to turn a coordinate into a bin index.
 * Non-CONUS blocks span 5 index steps in each direction, so their height, width and bin width are
 * scaled by 5.
 */
using System;
using lorriRo.Data;
namespace lorriRo.Adsb
{
	/// <summary>
	/// Contains up to 128 NEXRAD bins in a 4x32 grid.
	/// </summary>
	public class NexradBlock
	{
		/// <summary>
		/// Each bin holds a 3-bit value.
		/// Bins are numbered from left to right in lines from top to bottom,
		/// and bins don't span across line endings.
		/// </summary>
		public class BinsData
		{
			/// <summary>
			/// 16 ints hold 8 bins each, and each bin takes a 4-bit slot of which 3 bits are used:
			/// 16 × 8 = 128 bins.
			/// </summary>
			private int[] _data = new int[16];
			
			public int Length => 128;

			public byte this[int index]
			{
				get
				{
					int element = _data[index >> 3];
					// For index 13, the element is 13 >> 3 = 1 and the shift is (13 & 7) << 2 =
					// 20.
					int shift = (index & 7) << 2;
					return (byte) ((element >> shift) & 7);
				}
				set
				{
					int element = _data[index >> 3];
					int shift = (index & 7) << 2;
					// The value is ORed in without clearing the slot first, so each bin is meant
					// to be written once. Deserialize writes with a rising index, so it writes
					// each bin at most once.
					element |= value << shift;
					_data[index >> 3] = element;
				}
			}
		}

		/// <summary>
		/// A NEXRAD block is identified by a latitude index and a longitude index in the range 0 to 449.
		/// </summary>
		public struct ID
		{
			public ushort LtIndex;
			public ushort LgIndex;

			/// <summary>
			/// For LtIndex 2 and LgIndex 10, the block number is 910; FromBlockNumber reverses this
			/// as 910 / 450 = 2 and 910 - 900 = 10.
			/// </summary>
			public uint BlockNumber => LtIndex * 450u + LgIndex;

			/// <param name="isConus">If false, both indices are rounded down to a multiple of 5.</param>
			public ID(bool isConus, ushort ltIndex, ushort lgIndex)
			{
				if (!isConus)
				{
					// 7 becomes 5, so every non-CONUS ID sits on a 5-step grid.
					ltIndex = (ushort) ((ltIndex / 5) * 5);
					lgIndex = (ushort) ((lgIndex / 5) * 5);
				}
				LtIndex = ltIndex;
				LgIndex = lgIndex;
			}

			public override string ToString() { return "ID L" + LtIndex + " G" + LgIndex + "."; }

			public static ID FromBlockNumber(bool isConus, uint blockNumber)
			{
				ushort ltIndex = (ushort) (blockNumber / 450u);
				ushort lgIndex = (ushort) (blockNumber - ltIndex * 450u);
				return new ID(isConus, ltIndex, lgIndex);
			}
		}

		/// <summary> Data contained by the block. </summary>
		public BinsData Bins;
		public Coordinate MinCoord, MaxCoord;
		public int BinWidthBaseUnits;
		private ID id;
		/// <summary>
		/// A bin is 2^15 base units tall, and a block is 4 bins tall, or 2^17 units. A narrow bin
		/// is 2^14 × 3 = 49152 units wide and a wide bin is 98304.
		/// </summary>
		public const int BinHeightBaseUnitShifts = 15;
		public const int BlockHeightBaseUnits = (1 << BinHeightBaseUnitShifts) << 2;
		public const int BlockHeightBaseUnitShifts = BinHeightBaseUnitShifts + 2;
		public const int BinWidthBaseUnitsLo = (1 << (BinHeightBaseUnitShifts - 1)) * 3;
		public const int BinWidthBaseUnitsHi = BinWidthBaseUnitsLo * 2;
		
		public ID Identifier => id;
		public bool IsEmpty => Bins == null;

		public void SetIdentifier(bool isConus, ID id)
		{
			// The default ID has block number 0, so a new block always computes its ranges. Only a
			// repeat of the same nonzero number skips the work.
			if (this.id.BlockNumber == id.BlockNumber && this.id.BlockNumber != 0)
				return;
			this.id = id;
			SetCoordRanges(isConus);
		}

		public override string ToString()
		{
			if (!IsEmpty)
				return "To '" + id + "' coordinates are " + MinCoord + " / " + MaxCoord + ".";
			return "Unfilled '" + id + "' coordinates are " + MinCoord + " / " + MaxCoord + ".";
		}

		/// <param name="maxLg"> Out maximum longitude. </param>
		public static ID GetBlockNumber(bool isConus, Coordinate coord, out Coordinate1 maxLg)
		{
			const int BaseUnitsPerRevolution = 707788800;
			// The absolute latitude is used, so latitudes of equal size on either side of zero get
			// the same ltIndex.
			int lat = coord.Latitude.BaseUnits;
			var absLat = Coordinate1.FromBaseUnits(lat >= 0 ? lat : -lat);
			var lng = coord.Longitude;
			bool neg = false;
			if (lng.BaseUnits < 0)
			{
				// Negative longitudes are moved up by one revolution so the division sees 0 to one
				// revolution. For example, -1 becomes 707788799, which divided by 1572864 gives
				// index 449.
				lng.BaseUnits += BaseUnitsPerRevolution;
				neg = true;
			}
			// Below latitude index 900 (one sixth of a revolution), blocks use the narrow bin width.
			// From there on they use the wide width.
			int bw = (absLat.BaseUnits >> BlockHeightBaseUnitShifts) < 900 ?
				BinWidthBaseUnitsLo * 32 : BinWidthBaseUnitsHi * 32;
			ushort lngIndex = (ushort) (lng.BaseUnits / bw);
			ushort ltIndex = (ushort) (absLat.BaseUnits >> BlockHeightBaseUnitShifts);
			var id = new ID(isConus, ltIndex, lngIndex);
			// maxLg is the last base unit of the column that holds the coordinate. It is moved
			// back below zero if the input longitude was negative.
			maxLg = Coordinate1.FromBaseUnits_DontNormalize(
				lngIndex * bw + bw - 1);
			if (neg)
				maxLg.BaseUnits -= BaseUnitsPerRevolution;
			return id;
		}

		public static int GetBinWidthBaseUnits(int ltIndex)
		{
			// Uses the same 900 threshold as SetCoordRanges.
			return ltIndex < 900 ? BinWidthBaseUnitsLo : BinWidthBaseUnitsHi;
		}

		public byte GetBin(Coordinate coord, bool isConus)
		{
			const int BaseUnitsPerRevolution = 707788800;
			if (Bins == null)
				return 0;
			// Adjust longitude to be not less than ours.
			int lg = coord.Longitude.BaseUnits, minLg = MinCoord.Longitude.BaseUnits;
			// Lifts the coordinate by one revolution when it lies below MinCoord, so the shift
			// below is not negative for blocks moved to negative longitudes.
			if (lg < minLg)
				coord.Longitude.BaseUnits = lg + BaseUnitsPerRevolution;

			// Rows count down from MaxCoord because bins are numbered top to bottom. For a
			// latShift of 70000, 70000 >> 15 gives row 2. For a longShift of 100000 and a width of
			// 49152, the column is 2. The bin is then 2 × 32 + 2 = 66. The coordinate must lie
			// inside the block, or the index leaves 0..127 and the indexer throws.
			int latShift = MaxCoord.Latitude.BaseUnits - coord.Latitude.BaseUnits;
			int longShift = coord.Longitude.BaseUnits - MinCoord.Longitude.BaseUnits;
			int lat = latShift >> BinHeightBaseUnitShifts;
			if (!isConus)
				lat /= 5;
			int lng = longShift / BinWidthBaseUnits;
			int bin = lat * 32 + lng;
			byte retv = Bins[bin];
			// Value 1 is reported as 0. Deserialize stores only values of 2 and up.
			if (retv == 1)
				retv = 0;
			return retv;
		}

		private void SetCoordRanges(bool isConus)
		{
			const int BaseUnitsPerRevolution = 707788800;
			int ltIndex = id.LtIndex;
			var ltMin = Coordinate1.FromBaseUnits(ltIndex * BlockHeightBaseUnits);
			int binW = ltIndex >= 900 ? BinWidthBaseUnitsHi : BinWidthBaseUnitsLo;
			BinWidthBaseUnits = binW;
			int height = BlockHeightBaseUnits;
			var width = Coordinate1.FromBaseUnits(32 * binW);
			int widthUnits = width.BaseUnits;
			if (!isConus)
			{
				height *= 5;
				// BinWidthBaseUnits is set to the unscaled width first and then scaled too, so
				// GetBin divides by the 5× bin width.
				widthUnits *= 5;
				BinWidthBaseUnits *= 5;
			}
			MaxCoord.Latitude = Coordinate1.FromBaseUnits(ltMin.BaseUnits + height);
			MinCoord.Latitude = ltMin;
			// The unscaled width is used here because a non-CONUS LgIndex is already a multiple of
			// 5.
			var lgMin = Coordinate1.FromBaseUnits_DontNormalize(id.LgIndex * width.BaseUnits);
			MinCoord.Longitude = lgMin;
			MaxCoord.Longitude = Coordinate1.FromBaseUnits_DontNormalize(lgMin.BaseUnits + widthUnits);
			// A block that starts past half a revolution is moved to negative longitudes. With
			// narrow bins, LgIndex 300 gives 471859200, which becomes -235929600.
			if (lgMin.BaseUnits > BaseUnitsPerRevolution / 2)
			{
				MinCoord.Longitude.BaseUnits -= BaseUnitsPerRevolution;
				MaxCoord.Longitude.BaseUnits -= BaseUnitsPerRevolution;
			}
			// Adds a revolution to MaxCoord if it wrapped below MinCoord, so MaxCoord is always
			// greater.
			if (MaxCoord.Longitude.BaseUnits < MinCoord.Longitude.BaseUnits)
				MaxCoord.Longitude.BaseUnits += BaseUnitsPerRevolution;
		}

		/// <summary>
		/// Deserializes a NEXRAD IFRAME.
		/// </summary>
		public static NexradBlock Deserialize(bool isConus, byte[] iframe,
			out int preparedHour, out int preparedMinute)
		{
			try
			{
				NexradBlock block = new NexradBlock();
				uint val = iframe[6];
				// Bytes 6–8 form a big-endian 24-bit value. Bit 23 marks a full block, and the low
				// 20 bits hold the block number.
				val = val << 8 | iframe[7];
				val = val << 8 | iframe[8];
				bool full = (val & 0x800000u) != 0;
				val &= 0xFFFFFu;
				uint pos = 9;
				int index = 0;
				InfoFrame.GetUtcTime(iframe, out preparedHour, out preparedMinute);
				block.SetIdentifier(isConus, ID.FromBlockNumber(isConus, val));
				if (full)
				{
					while (pos < iframe.Length)
					{
						var header = iframe[pos];
						// Each byte after byte 8 is one run: the top 5 bits give length - 1 (1 to
						// 32) and the low 3 bits give the value. For example, 0x1A gives a run of
						// 4 with value 2.
						int runLength = (header >> 3) + 1;
						var binValue = (byte) (header & 0x7);
						if (index + runLength > 128)
						{
							Log.WarnLimited("NEXRAD run exceeds the block; index={0}, runLength={1}, hasBins={2}",
								index, runLength, block.Bins != null);
							return null;
						}
						// Runs below 2 only advance the index. A block made only of such runs
						// keeps Bins null and reports IsEmpty.
						if (binValue >= 2)
						{
							if (block.Bins == null)
								block.Bins = new BinsData();
							while (runLength > 0)
							{
								block.Bins[index++] = binValue;
								--runLength;
							}
						}
						else
							index += runLength;
						++pos;
					}
				}
				return block;
			}
			catch (Exception ex)
			{
				// Any exception, such as an IFRAME shorter than 9 bytes, is logged. The time
				// outputs are zeroed and null is returned.
				Log.Warn("Failed to parse NEXRAD IFRAME. buf.Length={0}", iframe.Length, ex);
				preparedHour = 0;
				preparedMinute = 0;
			}
			return null;
		}
	}
}
