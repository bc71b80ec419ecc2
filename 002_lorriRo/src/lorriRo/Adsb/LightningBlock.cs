/*
 * Tracks lightning strike values per coarse map cell across four rotating time slots, and reduces
 * each cell to one byte: a capped strike index in the low bits and a polarity flag in bit 7.
 * LightningImageData stores one LightningRecord per cell hash. AddStrikeResult writes the slot
 * named by CurrentIndex, IncrementIndex moves to the next slot and drops cells whose four slots
 * are all zero, and GetResults folds each record into a LightningResult. LightningBlock maps a
 * block number to latitude and longitude indexes and to grid sizes in base units.
 * SetPreparationTime turns an hour and minute into a UTC time held within limits.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Adsb
{
    /// <summary>
    /// The LightningRecordValues block
    /// </summary>
    public struct LightningRecordValues
    {
        /// <summary>
        /// Four byte slots, one per time step. The indexer and Reset send index 0, 1 and 2 to their
        /// own fields, and any other value, negative ones included, to Record3.
        /// </summary>
        public const int RecordCount = 4;
        public byte Record0, Record1, Record2, Record3;
        public byte this[int index]
        {
            get { switch (index) { case 0: return Record0; case 1: return Record1; case 2: return Record2; default: return Record3; } }
            set { switch (index) { case 0: Record0 = value; break; case 1: Record1 = value; break; case 2: Record2 = value; break; default: Record3 = value; break; } }
        }
        /// <summary>
        /// Zeroes one slot and reports whether all four slots are now zero; IncrementIndex uses
        /// that to decide a record can be dropped.
        /// </summary>
        public bool Reset(int index)
        {
            switch (index)
            {
                case 0: Record0 = 0; break;
                case 1: Record1 = 0; break;
                case 2: Record2 = 0; break;
                default: Record3 = 0; break;
            }
            return Record0 == 0 && Record1 == 0 && Record2 == 0 && Record3 == 0;
        }
        /// <summary>
        /// Adds the four slots as ints, keeps the low seven bits capped at 6, and sets bit 7 when
        /// the sum reaches 128. Example: slots 130 and 5 sum to 135; 135 &amp; 127 is 7, which is
        /// capped to 6, and since 135 &gt;= 128 the result is 128 | 6 = 134.
        /// </summary>
        public byte GetAccumulatedResult()
        {
            var accumulatedStrikeCountPlus1 = Record0 + Record1 + Record2 + Record3;
            var strikes = accumulatedStrikeCountPlus1 & 127;
            if (strikes >= 7) strikes = 6;
            if (accumulatedStrikeCountPlus1 >= 128)
                return (byte)(128 | strikes);
            return (byte)strikes;
        }
        /// <summary>
        /// Reads one slot only, unlike LightningRecord.StrikesIndex, which uses the accumulated
        /// value.
        /// </summary>
        public int StrikesIndex(int index)
        {
            return this[index] & 7;
        }
        public bool IsPositive(int index)
        {
            return ((this[index] & 128) != 0);
        }
    }
    /// <summary>
    /// Pairs the four time slots of one cell with its location; both properties recompute the
    /// accumulated byte on each read.
    /// </summary>
    public struct LightningRecord
    {
        public LightningRecordValues Values;
        public Coordinate.CoarseCoordinate Location;
        public int StrikesIndex { get { return (Values.GetAccumulatedResult() & 7); } }
        public bool IsPositive { get { return ((Values.GetAccumulatedResult() & 128) != 0); } }
        public LightningResult ToResult()
        {
            return new LightningResult { Location = this.Location, StrikesPolarityValue = this.Values.GetAccumulatedResult() };
        }
    }
    /// <summary>
    /// Uses the same bit layout as GetAccumulatedResult: the low three bits are the strikes index
    /// and bit 7 is the polarity flag.
    /// </summary>
    public struct LightningResult
    {
        public byte StrikesPolarityValue;
        public Coordinate.CoarseCoordinate Location;
        public int StrikesIndex { get { return (StrikesPolarityValue & 7); } }
        public bool IsPositive { get { return ((StrikesPolarityValue & 128) != 0); } }
    }
    public static class LightningBlock
    {
        /// <summary>
        /// Bins are 1 &lt;&lt; 15 base units tall and a block is 1 &lt;&lt; 17, so a block is four
        /// bins high; both block widths are 32 times their bin width.
        /// </summary>
        public const int BinHeightBaseUnitShifts = 15;
        public const int BlockHeightBaseUnits = 1 << 17;
        public const int BlockHeightBaseUnitShifts = BinHeightBaseUnitShifts + 2;
        public const int BinWidthBaseUnitsLo = 49152;
        public const int BlockWidthBaseUnitsLo = 1572864;
        public const int BinWidthBaseUnitsHi = 98304;
        public const int BlockWidthBaseUnitsHi = 3145728;
        /// <summary>
        /// Latitude index 900 splits the narrow and wide column widths, the same test
        /// GetCornerCoordinate uses.
        /// </summary>
        public static int GetBinWidthBaseUnits(int ltIndex) { return ((ltIndex < 900) ? BinWidthBaseUnitsLo : BinWidthBaseUnitsHi); }
        public static ushort[] StrikeCountMins = new ushort[] { 0, 1, 2, 3, 6, 11, 16, ushort.MaxValue };
        static Coordinate GetCornerCoordinate(uint blockNumber, out int binWidthBaseUnits)
        {
            var id = LightningBlock.ID.FromBlockNumber(blockNumber);
            var yCorner = Coordinate1.FromBaseUnits((int)id.LtIndex * BlockHeightBaseUnits);
            // The corner is the block's top edge: for LtIndex 2 it is 2 * 131072 + 131072 = 393216
            // base units.
            yCorner.BaseUnits = yCorner.BaseUnits + BlockHeightBaseUnits;
            int blockWidthBaseUnits;
            if (id.LtIndex < 900)
            {
                binWidthBaseUnits = BinWidthBaseUnitsLo;
                blockWidthBaseUnits = BlockWidthBaseUnitsLo;
            }
            else
            {
                binWidthBaseUnits = BinWidthBaseUnitsHi;
                blockWidthBaseUnits = BlockWidthBaseUnitsHi;
            }
            var xCorner = Coordinate1.FromBaseUnits((int)id.LgIndex * blockWidthBaseUnits);
            return new Coordinate(yCorner, xCorner);
        }
        /// <summary>
        /// BlockNumber packs the two indexes as LtIndex * 450 + LgIndex and FromBlockNumber
        /// reverses it, e.g. 901 gives LtIndex 2 and LgIndex 1; the round trip holds while LgIndex
        /// is below 450.
        /// </summary>
        public struct ID
        {
            public ushort LtIndex, LgIndex;
            public uint BlockNumber { get { return (LtIndex * 450u + LgIndex); } }
            public ID(ushort ltIndex, ushort lgIndex) { LtIndex = ltIndex; LgIndex = lgIndex; }
            public override string ToString()
            {
                return "[id: " + LtIndex + "," + LgIndex + "]";
            }
            public static LightningBlock.ID FromBlockNumber(uint blockNumber)
            {
                var ltIndex = (ushort)(blockNumber / 450);
                var lgIndex = (ushort)(blockNumber - (ltIndex * 450L));
                return new ID(ltIndex, lgIndex);
            }
        }
    }
    public class LightningImageData
    {
        /// <summary>
        /// Static, so the playback times set in SetPreparationTime keep rising across all
        /// instances.
        /// </summary>
        static DateTime PreviousFromFile = System.DateTime.MinValue;
        int m_preparationHour;
        int m_preparationMinute;
        DateTime m_preparationTime;
        bool m_wasTimeSet;
        public int PreparationHour { get { return m_preparationHour; } private set { m_preparationHour = value ; } }
        public int PreparationMinute { get { return m_preparationMinute; } private set { m_preparationMinute = value; } }
        public DateTime PreparationTime { get { return m_preparationTime; } set { m_preparationTime = value; } }
        public bool WasTimeSet { get { return m_wasTimeSet; } private set { m_wasTimeSet = value; } }
        /// <summary>
        /// Slot 0 to 3 written by AddStrikeResult; IncrementIndex advances it.
        /// </summary>
        public int CurrentIndex;
        /// <summary>
        /// Keyed by CoarseCoordinate.Hash. StrikesNext is the swap target that IncrementIndex
        /// empties after each swap.
        /// </summary>
        public Dictionary<int, LightningRecord> Strikes = new Dictionary<int, LightningRecord>();
        public Dictionary<int, LightningRecord> StrikesNext = new Dictionary<int, LightningRecord>();		
        public void AddStrikeResult(Coordinate.CoarseCoordinate cc, byte value)
        {
            var hash = cc.Hash;
            LightningRecord record;
            // A missing cell starts as a default record with all slots zero, and its location is
            // set only here, on first sight.
            if (!Strikes.TryGetValue(hash, out record))
                record.Location = cc;
            record.Values[this.CurrentIndex] = value;
            // LightningRecord is a struct, so the modified copy must be written back for the
            // change to stick.
            this.Strikes[hash] = record;
        }
        public List<LightningResult> GetResults()
        {
            var result = new List<LightningResult>(Strikes.Count);
            lock (this.Strikes)
            {
                foreach (var kvp in this.Strikes)
                {
                    var record = kvp.Value;
                    // Builds each result the same way LightningRecord.ToResult does.
                    result.Add(new LightningResult { Location = record.Location, StrikesPolarityValue = record.Values.GetAccumulatedResult() });
                }
            }
            return result;
        }
        /// <summary>
        /// Advances CurrentIndex, swaps the two dictionaries and clears the slot at the new index
        /// of every old record. Records that still have a nonzero slot are carried into the fresh
        /// Strikes. The record cleared by Reset is the one stored.
        /// </summary>
        public void IncrementIndex()
        {
            // Wraps 3 back to 0.
            this.CurrentIndex = (this.CurrentIndex + 1) % LightningRecordValues.RecordCount;
            var temp = Strikes;
            Strikes = StrikesNext;
            StrikesNext = temp;
            foreach (var kvp in temp)
            {
                var record = kvp.Value;
                // Reset acts on the local copy; a record whose slots are all zero after clearing
                // is not carried over.
                if (record.Values.Reset(CurrentIndex)) continue;
                Strikes.Add(kvp.Key, record);
            }
            // temp is now StrikesNext, so it is emptied for the next swap.
            temp.Clear();
        }
        public void SetPreparationTime(int hour, int minute)
        {
            // PreparationHour and PreparationMinute keep the raw arguments, before normalization.
            this.WasTimeSet = true;
            this.PreparationHour = hour;
            this.PreparationMinute = minute;
            var now = Time.UtcNow;
            int dayOffset = 0;
            // Normalizes minutes, then hours, counting whole-day carries: hour 0, minute -5
            // becomes 23:55 with dayOffset -1.
            while (minute < 0)
            {
                minute += 60;
                hour--;
            }
            while (minute >= 60)
            {
                minute -= 60;
                hour++;
            }
            while (hour < 0)
            {
                hour += 24;
                dayOffset--;
            }
            while (hour >= 24)
            {
                hour -= 24;
                dayOffset++;
            }
            if (dayOffset != 0)
            {
                now = now.AddDays(dayOffset);
                Log.Warn("Lightning preparation time moved by {0} day(s) to {1}:{2}", dayOffset, hour, minute);
            }
            Log.Warn("Lightning preparation time {0}:{1}", hour, minute);
            // Builds today's UTC date, shifted by dayOffset, at the normalized hour and minute.
            now = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0, DateTimeKind.Utc);
            // During playback the computed time is discarded and replaced by 30 minutes before
            // now, never earlier than the previous playback value plus one minute.
            if (AdsbDevice.Playback != null)
            {
                now = Time.UtcNow - TimeSpan.FromMinutes(30);
                if (now < PreviousFromFile) now = PreviousFromFile;
                PreviousFromFile = now + TimeSpan.FromMinutes(1);
            }
            else
            {
                // Live times are held within the last five minutes: anything earlier is raised to
                // that limit.
                var error = Time.UtcNow - TimeSpan.FromMinutes(5);
                if (now < error) now = error;
                else if (now > Time.UtcNow) now = Time.UtcNow;// Future is not allowed
            }
            this.PreparationTime = now;
        }
    }
}
