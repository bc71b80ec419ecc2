/*
 * Indexes items in a tree of sectors, each split into a 4 by 4 grid of subsectors addressed by a
 * 16-bit mask, with children read lazily from a stream. Each item carries a mask of the cells its
 * localized region touches; small items load with their sector, large ones on demand. Searches
 * derive a Partial mask of touched cells and a Full mask of covered cells, recursing into touched
 * children and taking covered ones whole. Items shared across sectors carry duplicate IDs, cached
 * per tree and reported once per search. The Mark methods set KeepLoaded flags that
 * UnloadExpiredSectors honors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using static lorriRo.Utilities;
using static lorriRo.Platform;

namespace lorriRo.Data
{
	/// <summary>
	/// A sector spans four subsectors per axis, 1 &lt;&lt; (BitShiftSubSectorIndex + 2) base units;
	/// T must report bounds and byte size and be disposable because sectors localize, weigh and
	/// dispose their items.
	/// </summary>
	public class Sector<T> where T : IDisposable, IHasByteSize, IHasBoundingRegion
	{
		/// <summary>
		/// Position of this sector inside its parent's grid, packed as row × 4 + column (0 to 15);
		/// it becomes LocalSectorIndex, whose bit UnloadExpiredSectors clears in the parent's
		/// loaded mask.
		/// </summary>
		private byte _subSectorIndex;
		/// <summary>
		/// Base-2 log of one subsector's width in base units, set two below the sector's own span
		/// shift because four subsectors (2 bits) fill the span. Example: a span shift of 12 (4096
		/// units) gives 10, so each subsector is 1024 units wide.
		/// </summary>
		public readonly byte BitShiftSubSectorIndex;
		/// <summary>
		/// One bit per subsector present in the stored data, read on deserialize; the order of its
		/// set bits is the order of the header records and of the _subSectors slots.
		/// </summary>
		private ushort _loadedSectorFullMask;
		/// <summary>
		/// One bit per child currently in memory, a subset of the full mask; set by LoadSubSector
		/// and the load-all paths, cleared by unloading.
		/// </summary>
		private ushort _loadedSectorMask;
		/// <summary>
		/// Minimum latitude already right-shifted by the subsector shift, so grid row lookups need
		/// only a shift and a subtraction; MinimumCoordinate shifts it back.
		/// </summary>
		private int _minCoordLatitude;
		private int _minCoordLongitude;
		/// <summary>
		/// Number of used slots in _localContents; the array can be longer after Add grows it with
		/// spare room, so loops that must skip unused slots stop at this count.
		/// </summary>
		private int _localContentCount;
		private ItemEntry[] _localContents;
		private LargeItemEntry[] _localLargeContents;
		/// <summary>
		/// Child sectors, one slot per set bit of the full mask in ascending bit order; children
		/// not in memory are null slots.
		/// </summary>
		private Sector<T>[] _subSectors;
		/// <summary>
		/// Packed start index and count of this sector's child records in the tree's shared header
		/// table.
		/// </summary>
		private HeaderRecordSet _headerRecordSet;
		/// <summary>
		/// Retention flag written by the Mark methods and read by UnloadExpiredSectors; only
		/// MarkAllLoadedSectors(false) clears it.
		/// </summary>
		internal bool KeepLoaded;
		/// <summary>
		/// Static on the generic type, so one value is shared by every sector with the same T.
		/// </summary>
		public static SearchStatistics SearchStats;

		/// <summary>
		/// Wraps a sector with a display label and a child list; ItemEntries hands out the owner's
		/// raw array, which may hold default slots past LocalContentCount.
		/// </summary>
		internal class SectorNode
		{
			public Sector<T> OwnerSector;
			public string Label;
			public List<Sector<T>.SectorNode> Children;

			public ItemEntry[] ItemEntries
			{
				get
				{
					return OwnerSector.LocalContents;
				}
			}

			public SectorNode(Sector<T> sector, string label)
			{
				OwnerSector = sector;
				this.Label = label;
			}

			public override string ToString()
			{
				return Label;
			}
		}

		private const int SubSectorShiftBits = 4;
		private const int SubSectorPerLevel = 16;
		private const int BitShiftOneSubSector = 3;
		private static int[] SubSectorIndexBasicMask;
		private static int[] SectorIndexFullMask;
		public SubSectorIndex LocalSectorIndex
		{
			get
			{
				return new SubSectorIndex(_subSectorIndex);
			}
			set
			{
				_subSectorIndex = value.Index;
			}
		}
		public Coordinate1 SubSectorSize
		{
			get
			{
				// Scales 1 shifted by the subsector shift by a fixed degree factor, so each step
				// of the shift doubles the size.
				return Coordinate1.FromDegrees(5.08626302083333E-07 * (double)(1 << (int)this.BitShiftSubSectorIndex));
			}
		}
		public Coordinate1 Size
		{
			get
			{
				// Four subsectors side by side make the whole sector width.
				return Coordinate1.FromBaseUnits(this.SubSectorSize.BaseUnits * 4);
			}
		}
		public Coordinate GetCenter(Coordinate baseOffset)
		{
			Coordinate result = default(Coordinate);
			// The sector is four subsectors, 1 << (shift + 2) units, so half of it is 1 << (shift
			// + 1). Example: shift 10 gives 2048, half of 4096.
			int halfSector = 1 << (this.BitShiftSubSectorIndex + 1);
			// baseOffset moves the result out of the sector's own coordinate frame before the half
			// width is added on both axes.
			result = this.MinimumCoordinate + baseOffset;
			result.Latitude.BaseUnits += halfSector;
			int centerLongitudeUnits = result.Longitude.BaseUnits + halfSector;
			result.Longitude.BaseUnits = centerLongitudeUnits;
			return result;
		}
		public Coordinate MinimumCoordinate
		{
			get
			{
				// Shifting the stored values back gives a coordinate aligned down to a whole
				// subsector. Example: a latitude of 5000 with shift 10 is stored as 4 and read
				// back as 4096.
				return Coordinate.FromBaseUnits(this._minCoordLatitude << (int)this.BitShiftSubSectorIndex, this._minCoordLongitude << (int)this.BitShiftSubSectorIndex);
			}
		}
		public int LocalContentCount
		{
			get
			{
				return this._localContentCount;
			}
			private set
			{
				this._localContentCount = value;
			}
		}
		/// <summary>
		/// Counts large entries whether loaded or not, unlike GetLocalLargeItemCount, which counts
		/// only loaded ones.
		/// </summary>
		public int LocalLargeItemCount
		{
			get
			{
				if (this._localLargeContents == null)
				{
					return 0;
				}
				return this._localLargeContents.Length;
			}
		}
		public ItemEntry[] LocalContents
		{
			get
			{
				return this._localContents;
			}
		}
		public LargeItemEntry[] LargeContents
		{
			get
			{
				return this._localLargeContents;
			}
		}
		/// <summary>
		/// Counts stored children from the header set, loaded or not.
		/// </summary>
		public int SubSectorCount
		{
			get
			{
				return this._headerRecordSet.Count;
			}
		}
		/// <summary>
		/// A small item kept in memory with the mask of cells its region touches in this sector;
		/// DuplicateID 0 marks an item held in one place, any other value links copies held in
		/// several sectors.
		/// </summary>
		public struct ItemEntry : IItemEntry
		{
			public T Item;
			public ushort SubSectorMask;
			public ushort DuplicateID;
			T IItemEntry.Item
			{
				get
				{
					return this.Item;
				}
			}
			public bool IsDuplicate
			{
				get
				{
					return this.DuplicateID > 0;
				}
			}
			ushort IItemEntry.DuplicateID
			{
				get
				{
					return this.DuplicateID;
				}
			}
			/// <summary>
			/// Both branches print the ID, the mask in its grid form and the item; only the leading
			/// label text differs.
			/// </summary>
			public override string ToString()
			{
				if (this.IsDuplicate)
				{
					return StringResources.Lookup(220346) + this.DuplicateID + StringResources.Lookup(220297) + new Sector<T>.SubSectorMask(this.SubSectorMask) + StringResources.Lookup(220306) + this.Item;
				}
				return StringResources.Lookup(220314) + this.DuplicateID + StringResources.Lookup(220297) + new Sector<T>.SubSectorMask(this.SubSectorMask) + StringResources.Lookup(220306) + this.Item;
			}
		}
		/// <summary>
		/// An item left in the stream until needed: DataPosition is where its body starts and
		/// BoundingArea is compared directly with search rectangles, so searches can test it
		/// without loading; Item stays null until LoadLargeItem fills it.
		/// </summary>
		public struct LargeItemEntry : IItemEntry
		{
			public T Item;
			public ushort SubSectorMask;
			public ushort DuplicateID;
			public uint DataPosition;
			public GeoRectangle BoundingArea;
			public const int SerializedByteSize = 24;
			T IItemEntry.Item
			{
				get
				{
					return this.Item;
				}
			}
			public bool IsDuplicate
			{
				get
				{
					return this.DuplicateID > 0;
				}
			}
			ushort IItemEntry.DuplicateID
			{
				get
				{
					return this.DuplicateID;
				}
			}
			public override string ToString()
			{
				if (this.IsDuplicate)
				{
					return StringResources.Lookup(220384) + this.DuplicateID + StringResources.Lookup(220394) + this.DataPosition + StringResources.Lookup(220401) + this.BoundingArea + StringResources.Lookup(7814) + ((this.Item != null) ? this.Item.ToString() : StringResources.Lookup(220409));
				}
				return StringResources.Lookup(220357) + this.DataPosition + StringResources.Lookup(220401) + this.BoundingArea + StringResources.Lookup(7814) + ((this.Item != null) ? this.Item.ToString() : StringResources.Lookup(220409));
			}
			/// <summary>
			/// Reads the fields in the order Serialize writes them, mask, duplicate ID, position,
			/// then the rectangle; Item stays null, so the entry starts unloaded.
			/// </summary>
			internal static LargeItemEntry Deserialize(BinaryReader reader)
			{
				ushort subSectorMask = reader.ReadUInt16();
				ushort duplicateID = reader.ReadUInt16();
				uint dataPosition = reader.ReadUInt32();
				GeoRectangle boundingArea = GeoRectangle.Deserialize(reader);
				return new LargeItemEntry
				{
					SubSectorMask = subSectorMask,
					DuplicateID = duplicateID,
					DataPosition = dataPosition,
					BoundingArea = boundingArea
				};
			}
			internal void Serialize(BinaryWriter writer)
			{
				writer.Write(this.SubSectorMask);
				writer.Write(this.DuplicateID);
				writer.Write(this.DataPosition);
				this.BoundingArea.Serialize(writer);
			}
		}
		/// <summary>
		/// Every member is conditional on GATHER_SEARCH_STATISTICS, so calls to them are omitted
		/// unless the calling code defines that symbol, and the bodies here are empty either way.
		/// </summary>
		public struct SearchStatistics
		{
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void SetTimeElapsed(int timeElapsed)
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementSubSectorsFull()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementSubSectorsPartial()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementSectorsLoaded()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void OnBeforeBytesLoaded(BinaryReader reader)
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void CalculateBytesLoaded(BinaryReader reader, uint additionalBytes, uint largeItemCount)
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementLargeItemsSkipped(BinaryReader reader, uint itemCount)
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementPositionsPerformed()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementDuplicateLoadsSkippedSmall()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementDuplicateLoadsSkippedLarge()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementDuplicateSearchSkipped()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemsLoaded(int amount)
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemsReturned(int amount)
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemBitMaskFullMatches()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemBitMaskExclusions()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemBoundsChecksPositive()
			{
			}
			[Conditional("GATHER_SEARCH_STATISTICS")]
			public void IncrementItemBoundsChecksNegative()
			{
			}
		}
		/// <summary>
		/// Passes a capacity of 0, so the small-item array stays null until Add or deserialization
		/// fills it.
		/// </summary>
		public Sector(Sector<T> parent, byte subSectorIndex, byte fullSpanBaseUnitBitShift, Coordinate minCoordinate) : this(parent, subSectorIndex, fullSpanBaseUnitBitShift, minCoordinate, 0)
		{
		}
		/// <summary>
		/// The right shift of the minimum drops any offset inside a subsector; a positive capacity
		/// preallocates the small-item array.
		/// </summary>
		public Sector(Sector<T> parent, byte subSectorIndex, byte fullSpanBaseUnitBitShift, Coordinate minCoordinate, int initialLocalContentCapacity)
		{
			this._subSectorIndex = subSectorIndex;
			this.BitShiftSubSectorIndex = (byte)(fullSpanBaseUnitBitShift - 2);
			this._minCoordLatitude = minCoordinate.Latitude.BaseUnits >> (int)this.BitShiftSubSectorIndex;
			this._minCoordLongitude = minCoordinate.Longitude.BaseUnits >> (int)this.BitShiftSubSectorIndex;
			if (initialLocalContentCapacity > 0)
			{
				this._localContents = new ItemEntry[initialLocalContentCapacity];
			}
		}

		public override string ToString()
		{
			return this.LocalSectorIndex.ToString() + StringResources.Lookup(36769) + this.LocalContentCount + StringResources.Lookup(36245) + this.SubSectorCount + StringResources.Lookup(36248);
		}
		/// <summary>
		/// Adds with duplicate ID 0, so items added here are never treated as duplicates.
		/// </summary>
		public void Add(T item, SectorTree<T> tree)
		{
			this.Add(item, 0, tree);
		}
		private void Add(T item, ushort duplicateID, SectorTree<T> tree)
		{
			// Regions are moved into the tree's localized frame before the cell test, the same
			// frame search areas use.
			GeoRectangle geoRectangle = item.GetBoundingRegion();
			Coordinate minimumCoordinate = tree.Settings.MinCoordinate;
			GeoRectangle.AdjustAreaToLocalizedCoordinates(ref geoRectangle, minimumCoordinate);
			// Example: with shift 10 and sector minimum 0, a region from 1500 to 3000 on both axes
			// covers rows and columns 1 to 2, giving cells 5, 6, 9 and 10 and mask 0x0660.
			ushort subSectorBits = this.CalculateSubSectorBits(ref geoRectangle);
			// A zero mask means the region misses every cell of this sector, so the item is logged
			// and not stored.
			if (subSectorBits == 0)
			{
				Log.Error(StringResources.Lookup(220199), new object[]
				{
					item.GetBoundingRegion(),
					geoRectangle,
					item,
					this
				});
				return;
			}
			// The count is raised before the capacity check so the new item's slot is inside the
			// array being checked.
			this.LocalContentCount++;
			if (this._localContents == null || this.LocalContentCount > this._localContents.Length)
			{
				// Growth adds SplitMaxCountLocalContent spare slots beyond the count so a run of
				// adds does not reallocate each time; Trim later cuts them off.
				this.EnsureLocalContentLargeEnoughForAdditions(this.LocalContentCount + tree.Settings.SplitMaxCountLocalContent);
			}
			ItemEntry value = new ItemEntry
			{
				Item = item,
				SubSectorMask = subSectorBits,
				DuplicateID = duplicateID
			};
			this._localContents[this.LocalContentCount - 1] = value;
		}
		/// <summary>
		/// Entries arrive boxed through IItemEntry, so nothing here changes the stored entry. With
		/// unloadAll false a duplicate is parked in duplicateItems by ID instead of disposed, since
		/// other sectors can hold the same object; a later entry with the same ID overwrites the
		/// first. duplicateItems must be supplied whenever unloadAll is false and duplicates may
		/// appear.
		/// </summary>
		private void TryUnloadItemEntry(IItemEntry itemEntry, bool unloadAll, Dictionary<ushort, T> duplicateItems)
		{
			object item = itemEntry.Item;
			if (item == null)
			{
				return;
			}
			if (!unloadAll && itemEntry.IsDuplicate)
			{
				duplicateItems[itemEntry.DuplicateID] = itemEntry.Item;
				return;
			}
			itemEntry.Item.Dispose();
		}
		/// <summary>
		/// Returns the number of sectors emptied, this one plus every loaded descendant. The full
		/// mask and header record set are kept, so the children can later be read again from the
		/// stream.
		/// </summary>
		public int Unload(bool unloadAll, Dictionary<ushort, T> duplicateItems = null)
		{
			int unloadCount = 1;
			if (this._localContents != null)
			{
				ItemEntry[] localContents = this._localContents;
				for (int i = 0; i < localContents.Length; i++)
				{
					ItemEntry itemEntry = localContents[i];
					this.TryUnloadItemEntry(itemEntry, unloadAll, duplicateItems);
				}
				// The loops above cover the whole array, including spare slots past the count;
				// those hold default entries with a null item, which TryUnloadItemEntry skips.
				this._localContents = null;
			}
			if (this._localLargeContents != null)
			{
				LargeItemEntry[] localLargeContents = this._localLargeContents;
				for (int j = 0; j < localLargeContents.Length; j++)
				{
					LargeItemEntry itemEntry2 = localLargeContents[j];
					this.TryUnloadItemEntry(itemEntry2, unloadAll, duplicateItems);
				}
				this._localLargeContents = null;
			}
			this.LocalContentCount = 0;
			// The child visitor only reaches each non-null child; the unloading is done by the
			// recursive Unload, whose result is summed through the captured counter.
			this.UnloadSubSectors(delegate(Sector<T> subSector)
			{
				unloadCount += subSector.Unload(unloadAll, duplicateItems);
			});
			this._subSectors = null;
			this._loadedSectorMask = 0;
			return unloadCount;
		}
		/// <summary>
		/// Shrinks the small-item array of this sector and every loaded descendant to exactly its
		/// count; children are visited, not unloaded.
		/// </summary>
		public void Trim()
		{
			this.TrimLocalContents();
			this.UnloadSubSectors(delegate(Sector<T> subSector)
			{
				subSector.Trim();
			});
		}
		/// <summary>
		/// Reallocates only when spare slots exist; a count of zero frees the array because the
		/// resize helper returns null for zero.
		/// </summary>
		private void TrimLocalContents()
		{
			if (this._localContents == null)
			{
				return;
			}
			if (this._localContents.Length <= this.LocalContentCount)
			{
				return;
			}
			this.EnsureLocalContentLargeEnoughForAdditions(this.LocalContentCount);
		}
		/// <summary>
		/// Sets the array length to exactly count, growing or shrinking: it allocates a fresh array
		/// (null for zero) and copies the first min(old length, count) entries. Example: old length
		/// 8 and count 3 keeps entries 0 to 2; old length 3 and count 8 copies three and leaves
		/// five default slots.
		/// </summary>
		private void EnsureLocalContentLargeEnoughForAdditions(int count)
		{
			ItemEntry[] localContents = this._localContents;
			this._localContents = ((count > 0) ? new ItemEntry[count] : null);
			int copyCount = (localContents != null) ? localContents.Length : 0;
			if (copyCount <= 0 || count <= 0)
			{
				return;
			}
			if (copyCount >= count)
			{
				copyCount = count;
			}
			Array.Copy(localContents, this._localContents, copyCount);
		}
		/// <summary>
		/// Converts the rectangle to row and column ranges in subsector units relative to this
		/// sector, clamps them into the 0 to 3 grid and returns false when nothing is left. The out
		/// values are the packed cell indexes (row × 4 + column) of the low and high corners.
		/// </summary>
		private bool SectorResidesWithinArea(ref GeoRectangle searchArea, out int minXSubSector, out int minYSubSector)
		{
			int minRow = (searchArea.MinCoordinate.Latitude.BaseUnits >> (int)this.BitShiftSubSectorIndex) - this._minCoordLatitude;
			int minColumn = (searchArea.MinCoordinate.Longitude.BaseUnits >> (int)this.BitShiftSubSectorIndex) - this._minCoordLongitude;
			int maxRow = (searchArea.MaxCoordinate.Latitude.BaseUnits >> (int)this.BitShiftSubSectorIndex) - this._minCoordLatitude;
			int maxColumn = (searchArea.MaxCoordinate.Longitude.BaseUnits >> (int)this.BitShiftSubSectorIndex) - this._minCoordLongitude;
			// Each side is clamped only toward its own edge; a range wholly above or below the
			// grid ends with max under min once the other side is clamped, which the final test
			// rejects. Example: rows 5 to 7 keep min 5 and clamp max to 3.
			if (minRow < 0)
			{
				minRow = 0;
			}
			{
				if (maxRow > 3)
				{
					maxRow = 3;
				}
			}
			if (minColumn < 0)
			{
				minColumn = 0;
			}
			{
				if (maxColumn > 3)
				{
					maxColumn = 3;
				}
			}
			minXSubSector = (minRow << 2) + minColumn;
			minYSubSector = (maxRow << 2) + maxColumn;
			if (maxRow < minRow)
			{
				return false;
			}
			return maxColumn >= minColumn;
		}
		private ushort CalculateSubSectorBits(ref GeoRectangle c)
		{
			int minCell;
			int maxCell;
			return this.CalculateSubSectorBits(ref c, out minCell, out maxCell);
		}
		/// <summary>
		/// Builds the rectangle of touched cells by ANDing the table of cells at or beyond the low
		/// corner with the table of cells at or before the high corner. Example: corners 5 and 11
		/// give rows 1 to 2, columns 1 to 3, mask 0x0EE0.
		/// </summary>
		private ushort CalculateSubSectorBits(ref GeoRectangle c, out int x, out int y)
		{
			if (!this.SectorResidesWithinArea(ref c, out x, out y))
			{
				return 0;
			}
			// After a true result both cells already lie in 0 to 15, so these guards only keep the
			// table lookups in range.
			if (y < 0 || x > 15)
			{
				return 0;
			}
			if (y > 15)
			{
				y = 15;
			}
			if (x < 0)
			{
				x = 0;
			}
			return (ushort)(Sector<T>.SubSectorIndexBasicMask[x] & Sector<T>.SectorIndexFullMask[y]);
		}
		/// <summary>
		/// Partial holds every cell the rectangle touches; Full holds the cells it covers
		/// completely, which are the inner cells once the outermost touched row and column on each
		/// side are dropped.
		/// </summary>
		private SubSectorMask CalculateSubSectorMask(ref GeoRectangle c)
		{
			ushort partialMask = 0;
			ushort fullMask = 0;
			int minLongitude = c.MinCoordinate.Longitude.BaseUnits;
			int maxLongitude = c.MaxCoordinate.Longitude.BaseUnits;
			// When the minimum longitude lies above the maximum, the minimum is moved down by a
			// fixed amount so the range runs upward; through the ref parameter the change stays in
			// the caller's rectangle, so later intersection tests see it.
			if (minLongitude > maxLongitude)
			{
				c.MinCoordinate.Longitude.BaseUnits = minLongitude - 707788800;
			}
			int minRow = (c.MinCoordinate.Latitude.BaseUnits >> (int)this.BitShiftSubSectorIndex) - this._minCoordLatitude;
			int minColumn = (c.MinCoordinate.Longitude.BaseUnits >> (int)this.BitShiftSubSectorIndex) - this._minCoordLongitude;
			int maxRow = (c.MaxCoordinate.Latitude.BaseUnits >> (int)this.BitShiftSubSectorIndex) - this._minCoordLatitude;
			int maxColumn = (c.MaxCoordinate.Longitude.BaseUnits >> (int)this.BitShiftSubSectorIndex) - this._minCoordLongitude;
			// A rectangle edge that falls inside a row or column touches it only in part, so the
			// covered range starts one cell in from each edge.
			int innerMinRow = minRow + 1;
			int innerMinColumn = minColumn + 1;
			int innerMaxRow = maxRow - 1;
			int innerMaxColumn = maxColumn - 1;
			// Where the rectangle runs past a side of the sector it covers the whole edge row or
			// column, so the inner bound becomes the clamped edge. Example: rows -2 to 5 and
			// columns 1 to 3 give Partial on columns 1 to 3 of every row and Full only on column
			// 2, cells 2, 6, 10 and 14.
			if (minRow < 0)
			{
				// Both bounds beyond the same side means no overlap, so an empty mask is returned
				// at once.
				if (maxRow < 0)
				{
					return SubSectorMask.Zero;
				}
				minRow = 0;
				innerMinRow = 0;
			}
			if (minColumn < 0)
			{
				if (maxColumn < 0)
				{
					return SubSectorMask.Zero;
				}
				minColumn = 0;
				innerMinColumn = 0;
			}
			if (maxRow > 3)
			{
				if (minRow > 3)
				{
					return SubSectorMask.Zero;
				}
				maxRow = 3;
				innerMaxRow = 3;
			}
			if (maxColumn > 3)
			{
				if (minColumn > 3)
				{
					return SubSectorMask.Zero;
				}
				maxColumn = 3;
				innerMaxColumn = 3;
			}
			int minCell = (minRow << 2) + minColumn;
			int maxCell = (maxRow << 2) + maxColumn;
			partialMask = (ushort)(Sector<T>.SubSectorIndexBasicMask[minCell] & Sector<T>.SectorIndexFullMask[maxCell]);
			// A range one cell wide makes the inner bounds cross, so Full stays zero.
			if (innerMaxRow >= innerMinRow && innerMaxColumn >= innerMinColumn)
			{
				int innerMinCell = (innerMinRow << 2) + innerMinColumn;
				int innerMaxCell = (innerMaxRow << 2) + innerMaxColumn;
				fullMask = (ushort)(Sector<T>.SubSectorIndexBasicMask[innerMinCell] & Sector<T>.SectorIndexFullMask[innerMaxCell]);
			}
			return new SubSectorMask(partialMask, fullMask);
		}
		/// <summary>
		/// Unloads nothing itself: it runs the action on each non-null child and serves as the
		/// shared visitor for unloading, trimming, marking and content collection.
		/// </summary>
		private void UnloadSubSectors(Action<Sector<T>> action)
		{
			if (this._subSectors == null)
			{
				return;
			}
			Sector<T>[] subSectors = this._subSectors;
			for (int i = 0; i < subSectors.Length; i++)
			{
				Sector<T> sector = subSectors[i];
				if (sector != null)
				{
					action(sector);
				}
			}
		}
		/// <summary>
		/// Sets KeepLoaded on this sector and on loaded descendants the area touches, descending
		/// cell by cell. The count starts at 1 for this sector only when it was not already marked,
		/// plus what the child calls return; 0 when the area misses the sector.
		/// </summary>
		public int MarkLoadedSectorsInArea(ref GeoRectangle searchArea)
		{
			SubSectorMask subSectorMask = this.CalculateSubSectorMask(ref searchArea);
			ushort partial = subSectorMask.Partial;
			if (partial == 0)
			{
				return 0;
			}
			int count = this.KeepLoaded ? 0 : 1;
			this.KeepLoaded = true;
			// With no loaded child in a touched cell there is nothing further to mark.
			if ((this._loadedSectorMask & subSectorMask.Partial) == 0)
			{
				return count;
			}
			// slot is the _subSectors index, advancing on every bit of the full mask while the
			// loaded and search tests decide whether that slot is visited; the loop stops once the
			// bit exceeds the loaded mask, since no higher child can be loaded.
			int slot = -1;
			for (int i = 0; i < 16; i++)
			{
				int bit = 1 << i;
				if (bit > this._loadedSectorMask)
				{
					break;
				}
				if ((this._loadedSectorFullMask & bit) == 0)
				{
					continue;
				}
				slot++;
				if ((this._loadedSectorMask & bit) == 0 || (bit & subSectorMask.Partial) == 0)
				{
					continue;
				}
				Sector<T> sector = this._subSectors[slot];
				if (sector == null)
				{
					continue;
				}
				// A wholly covered child is kept with all its loaded descendants, with no further
				// geometry checks.
				if ((bit & subSectorMask.Full) != 0)
				{
					count += sector.MarkAllLoadedSectors(true);
				}
				else
				{
					count += sector.MarkLoadedSectorsInArea(ref searchArea);
				}
			}
			return count;
		}
		/// <summary>
		/// Applies keepIt to this sector and every loaded descendant, so false clears retention
		/// across the whole subtree.
		/// </summary>
		public int MarkAllLoadedSectors(bool keepIt)
		{
			int count = (!keepIt || !this.KeepLoaded) ? 1 : 0;
			this.KeepLoaded = keepIt;
			this.UnloadSubSectors(delegate(Sector<T> subSector)
			{
				subSector.KeepLoaded = keepIt;
				count += subSector.MarkAllLoadedSectors(keepIt);
			});
			return count;
		}
		/// <summary>
		/// An unmarked sector is unloaded whole, duplicates parked in duplicateItems; a marked one
		/// recurses and detaches each child left unmarked, clearing its loaded bit and nulling its
		/// slot. Flags are only read here, so they stay set for the next pass.
		/// </summary>
		public int UnloadExpiredSectors(Dictionary<ushort, T> duplicateItems)
		{
			if (!this.KeepLoaded)
			{
				return this.Unload(false, duplicateItems);
			}
			int count = 0;
			if (this._subSectors != null)
			{
				for (int i = 0; i < this._subSectors.Length; i++)
				{
					Sector<T> sector = this._subSectors[i];
					if (sector != null)
					{
						count += sector.UnloadExpiredSectors(duplicateItems);
						if (!sector.KeepLoaded)
						{
							SubSectorIndex localSectorIndex = sector.LocalSectorIndex;
							this._loadedSectorMask = (ushort)(this._loadedSectorMask & ~localSectorIndex.SubSectorMaskValue);
							this._subSectors[i] = null;
						}
					}
				}
				// Once no child remains loaded the array is released; EnsureSubSectorArrayCreated
				// rebuilds it on the next load.
				if (this._loadedSectorMask == 0)
				{
					this._subSectors = null;
				}
			}
			return count;
		}
		/// <summary>
		/// Removes from the dictionary every duplicate ID still used by an entry in a loaded
		/// descendant, so what remains are parked items referenced nowhere below; this sector's own
		/// entries are not checked, only its children's and deeper.
		/// </summary>
		public void RemoveLoadedDuplicatesFromList(Dictionary<ushort, T> duplicateItems)
		{
			int count = duplicateItems.Count;
			if (count == 0)
			{
				return;
			}
			if (this._subSectors == null)
			{
				return;
			}
			int index = 0;
			while (index < this._subSectors.Length)
			{
				Sector<T> sector = this._subSectors[index];
				if (sector != null)
				{
					// The whole array is scanned, including spare slots past the count; those
					// default entries have ID 0 and never match.
					ItemEntry[] localContents = sector.LocalContents;
					if (localContents != null)
					{
						for (int i = 0; i < localContents.Length; i++)
						{
							ItemEntry itemEntry = localContents[i];
							if (itemEntry.IsDuplicate)
							{
								if (duplicateItems.ContainsKey(itemEntry.DuplicateID))
								{
									duplicateItems.Remove(itemEntry.DuplicateID);
								}
							}
						}
					}
					LargeItemEntry[] largeContents = sector.LargeContents;
					if (largeContents != null)
					{
						for (int j = 0; j < largeContents.Length; j++)
						{
							LargeItemEntry itemEntry2 = largeContents[j];
							if (itemEntry2.IsDuplicate)
							{
								if (duplicateItems.ContainsKey(itemEntry2.DuplicateID))
								{
									duplicateItems.Remove(itemEntry2.DuplicateID);
								}
							}
						}
					}
					sector.RemoveLoadedDuplicatesFromList(duplicateItems);
				}
				index++;
			}
		}
		/// <summary>
		/// Appends the item to the caller's result list; no filtering happens here.
		/// </summary>
		private void AddMatch(T item, SearchResult result, SectorTree<T> tree, bool largeEntry)
		{
			result.ItemsFound.Add(item);
		}
		[Conditional("SECTOR_DEBUG")]
		public static void DebugCheckItem(DebugCheckReason reason, T item, SectorTree<T> tree)
		{
		}
		[Conditional("GATHER_SEARCH_STATISTICS")]
		internal static void ClearSearchStatistics()
		{
		}
		[Conditional("GATHER_SEARCH_STATISTICS")]
		internal static void RecordSearchStatistics(string name, SearchResult searchResult, int startingCount)
		{
		}
		/// <summary>
		/// Each call starts an empty duplicate dictionary, so small duplicates are skipped within
		/// one enumeration only.
		/// </summary>
		public IEnumerable<T> EnumerateAllContent(bool includeSmallItems, bool includeLargeItems)
		{
			return new ContentEnumerable(this, new Dictionary<ushort, bool>(), includeSmallItems, includeLargeItems);
		}
		/// <summary>
		/// The loaded mask never holds a bit the full mask lacks, so equality means every stored
		/// child is in memory.
		/// </summary>
		public bool AreAllSubSectorsLoaded
		{
			get
			{
				return this._loadedSectorFullMask == this._loadedSectorMask;
			}
		}
		/// <summary>
		/// Sums over EnumerateAllContent, so only items in memory count and small duplicates are
		/// counted once per call.
		/// </summary>
		public long GetLoadedContentByteSize(bool includedSmallItems, bool includeLargeItems)
		{
			long size = 0L;
			int count = 0;
			foreach (T current in this.EnumerateAllContent(includedSmallItems, includeLargeItems))
			{
				long byteSize = current.GetByteSize();
				size += byteSize;
				count++;
			}
			return size;
		}
		/// <summary>
		/// Counts large entries whose item is still null in this sector and every loaded
		/// descendant; children not in memory are not visited.
		/// </summary>
		public int GetNonLoadedLargeItemCount()
		{
			int count = 0;
			if (this._localLargeContents != null)
			{
				LargeItemEntry[] localLargeContents = this._localLargeContents;
				for (int i = 0; i < localLargeContents.Length; i++)
				{
					LargeItemEntry largeItemEntry = localLargeContents[i];
					if (largeItemEntry.Item == null)
					{
						count++;
					}
				}
			}
			if (this._subSectors != null)
			{
				Sector<T>[] subSectors = this._subSectors;
				for (int i = 0; i < subSectors.Length; i++)
				{
					Sector<T> sector = subSectors[i];
					if (sector != null)
					{
						count += sector.GetNonLoadedLargeItemCount();
					}
				}
			}
			return count;
		}
		/// <summary>
		/// Small items up to the count are summed as loaded, since they are always read with their
		/// sector; large items count only when loaded.
		/// </summary>
		public long GetLocalContentByteSize()
		{
			long size = 0L;
			for (int index = 0; index < this.LocalContentCount; index++)
			{
				ItemEntry itemEntry = this._localContents[index];
				long byteSize = itemEntry.Item.GetByteSize();
				size += byteSize;
			}
			return size + this.GetLocalLargeContentByteSize();
		}
		public long GetLocalLargeContentByteSize()
		{
			long size = 0L;
			if (this._localLargeContents != null)
			{
				LargeItemEntry[] localLargeContents = this._localLargeContents;
				for (int i = 0; i < localLargeContents.Length; i++)
				{
					LargeItemEntry largeItemEntry = localLargeContents[i];
					if (largeItemEntry.Item != null)
					{
						long byteSize = largeItemEntry.Item.GetByteSize();
						size += byteSize;
					}
				}
			}
			return size;
		}
		/// <summary>
		/// Each of these getters walks the whole loaded subtree; GetLoadedContentCounts returns all
		/// three numbers from one walk.
		/// </summary>
		public int GetLoadedItemCount()
		{
			int sectorCount;
			int itemCount;
			int largeItemCount;
			this.GetLoadedContentCounts(out sectorCount, out itemCount, out largeItemCount);
			return itemCount + largeItemCount;
		}
		public int GetLocalLargeItemCount()
		{
			int count = 0;
			if (this._localLargeContents != null)
			{
				LargeItemEntry[] localLargeContents = this._localLargeContents;
				for (int i = 0; i < localLargeContents.Length; i++)
				{
					LargeItemEntry largeItemEntry = localLargeContents[i];
					if (largeItemEntry.Item != null)
					{
						count++;
					}
				}
			}
			return count;
		}
		public int GetLoadedLargeItemCount()
		{
			int sectorCount;
			int itemCount;
			int largeItemCount;
			this.GetLoadedContentCounts(out sectorCount, out itemCount, out largeItemCount);
			return largeItemCount;
		}
		public int GetLoadedSectorCount()
		{
			int sectorCount;
			int itemCount;
			int largeItemCount;
			this.GetLoadedContentCounts(out sectorCount, out itemCount, out largeItemCount);
			return sectorCount;
		}
		public void GetLoadedContentCounts(out int sectorCount, out int itemCount, out int largeItemCount)
		{
			sectorCount = 0;
			itemCount = 0;
			largeItemCount = 0;
			this.CountContents(ref sectorCount, ref itemCount, ref largeItemCount);
		}
		/// <summary>
		/// Small items are counted from the count field, large ones only when loaded; every visited
		/// sector, this one included, adds one to sectorCount.
		/// </summary>
		private void CountContents(ref int sectorCount, ref int itemCount, ref int largeItemCount)
		{
			itemCount += this.LocalContentCount;
			if (this._localLargeContents != null)
			{
				LargeItemEntry[] localLargeContents = this._localLargeContents;
				for (int i = 0; i < localLargeContents.Length; i++)
				{
					LargeItemEntry largeItemEntry = localLargeContents[i];
					if (largeItemEntry.Item != null)
					{
						largeItemCount++;
					}
				}
			}
			sectorCount++;
			if (this._subSectors != null)
			{
				Sector<T>[] subSectors = this._subSectors;
				for (int i = 0; i < subSectors.Length; i++)
				{
					Sector<T> sector = subSectors[i];
					if (sector != null)
					{
						sector.CountContents(ref sectorCount, ref itemCount, ref largeItemCount);
					}
				}
			}
		}
		/// <summary>
		/// Gathers the sectors the area reaches exactly relativeDepth levels below this one,
		/// reading children as needed. Touched sectors with local items on the way are listed as
		/// partial parents with their masks; wholly covered children go to GetFullSectors; at the
		/// last level a touched child becomes a partial leaf. A depth of 0 is logged and ignored.
		/// </summary>
		public void GetSectors(int relativeDepth, ref GeoRectangle searchArea, SectorTree<T> tree, SectorResults results)
		{
			if (relativeDepth == 0)
			{
				Log.Error(StringResources.Lookup(220274), new object[]
				{
					relativeDepth,
					this
				});
				return;
			}
			SubSectorMask subSectorMask = this.CalculateSubSectorMask(ref searchArea);
			ushort partial = subSectorMask.Partial;
			if (partial == 0)
			{
				return;
			}
			if (this.LocalContentCount > 0 || (this._localLargeContents != null && this._localLargeContents.Length > 0))
			{
				results.PartialParentSectorsFound.Add(this, subSectorMask);
			}
			// This test uses the full mask, so children not yet in memory are included and read.
			if ((this._loadedSectorFullMask & subSectorMask.Partial) == 0)
			{
				return;
			}
			int slot = -1;
			int childDepth = relativeDepth - 1;
			int bitIndex = 0;
			while (bitIndex < 16)
			{
				int bit = 1 << bitIndex;
				if (bit > this._loadedSectorFullMask)
				{
					break;
				}
				if ((this._loadedSectorFullMask & bit) != 0)
				{
					slot++;
					if ((bit & subSectorMask.Partial) != 0)
					{
						// Records are found by slot, the position among the full-mask bits,
						// matching header order; a wholly covered child is read with all its
						// nested content in one pass.
						HeaderRecord record = this._headerRecordSet.GetRecord(slot, tree.Headers);
						bool isFull = (bit & subSectorMask.Full) != 0;
						this.GetOrLoadSubSector(slot, record, tree, isFull);
						// The child is taken from its array slot rather than from the load call's
						// return value.
						Sector<T> sector = this._subSectors[slot];
						if (isFull)
						{
							sector.GetFullSectors(childDepth, tree, results);
						}
						else if (childDepth == 0)
						{
							results.PartialLeafSectorsFound.Add(sector);
						}
						else
						{
							sector.GetSectors(childDepth, ref searchArea, tree, results);
						}
					}
				}
				bitIndex++;
			}
		}
		/// <summary>
		/// At depth 0 this sector is a full leaf. Otherwise every child is read, the local array is
		/// trimmed so its length equals the count, the sector is listed as a full parent if it
		/// holds any items, and each child continues one level lower.
		/// </summary>
		private void GetFullSectors(int relativeDepth, SectorTree<T> tree, SectorResults results)
		{
			if (relativeDepth == 0)
			{
				results.FullLeafSectorsFound.Add(this);
				return;
			}
			this.EnsureAllSubSectorsAreLoaded(tree);
			this.TrimLocalContents();
			if (this.LocalContentCount > 0 || (this._localLargeContents != null && this._localLargeContents.Length != 0))
			{
				results.FullParentSectorsFound.Add(this);
			}
			int depth = relativeDepth - 1;
			this.UnloadSubSectors(delegate(Sector<T> subSector)
			{
				subSector.GetFullSectors(depth, tree, results);
			});
		}
		/// <summary>
		/// Derives this sector's masks from the area, then runs the masked search.
		/// </summary>
		public void Search(ref GeoRectangle searchArea, SearchResult result, SectorTree<T> tree)
		{
			SubSectorMask subSectorMask = this.CalculateSubSectorMask(ref searchArea);
			this.Search(ref searchArea, result, tree, subSectorMask);
		}
		/// <summary>
		/// Adds local matches first, then visits each stored child the area touches, reading it if
		/// absent; wholly covered children return all their content without geometry tests, others
		/// are searched again with masks computed for their own grid.
		/// </summary>
		public void Search(ref GeoRectangle searchArea, SearchResult result, SectorTree<T> tree, SubSectorMask searchMask)
		{
			if (searchMask.Partial == 0)
			{
				return;
			}
			this.SearchLocalItems(ref searchArea, result, tree, searchMask);
			if ((this._loadedSectorFullMask & searchMask.Partial) == 0)
			{
				return;
			}
			int slot = -1;
			// slot counts the array slots: it only advances on bits present in the full mask.
			for (int i = 0; i < 16; i++)
			{
				int bit = 1 << i;
				if (bit > this._loadedSectorFullMask)
				{
					break;
				}
				if ((this._loadedSectorFullMask & bit) == 0)
				{
					continue;
				}
				slot++;
				if ((bit & searchMask.Partial) == 0)
				{
					continue;
				}
				HeaderRecord record = this._headerRecordSet.GetRecord(slot, tree.Headers);
				bool isFull = (bit & searchMask.Full) != 0;
				// A covered child is read with all nested content, so the whole subtree arrives in
				// one sequential pass before GetAllContent walks it.
				this.GetOrLoadSubSector(slot, record, tree, isFull);
				Sector<T> sector = this._subSectors[slot];
				if (isFull)
				{
					sector.GetAllContent(result, tree, true);
				}
				else
				{
					sector.Search(ref searchArea, result, tree);
				}
			}
		}
		/// <summary>
		/// An item is taken outright when all its cells lie in Full; if it only shares cells with
		/// Partial its region is tested. Example: an item with mask 0x0060 (cells 5 and 6) and a
		/// Full mask holding both cells is taken with no region test.
		/// </summary>
		internal void SearchLocalItems(ref GeoRectangle searchArea, SearchResult result, SectorTree<T> tree, SubSectorMask searchMask)
		{
			Coordinate minCoordinate = tree.Settings.MinCoordinate;
			int localContentCount = this.LocalContentCount;
			for (int i = 0; i < localContentCount; i++)
			{
				ItemEntry itemEntry = this._localContents[i];
				ushort subSectorMask = itemEntry.SubSectorMask;
				if ((searchMask.Partial & subSectorMask) == 0)
				{
					continue;
				}
				if ((searchMask.Full & subSectorMask) != subSectorMask)
				{
					// Small items are in memory, so their region comes from the item and is
					// localized as Add localized it.
					GeoRectangle boundingRegion = itemEntry.Item.GetBoundingRegion();
					GeoRectangle.AdjustAreaToLocalizedCoordinates(ref boundingRegion, minCoordinate);
					if (!searchArea.Intersects(boundingRegion))
					{
						continue;
					}
				}
				// Duplicate IDs are checked after the geometry test, so an ID is only recorded for
				// an item that matched.
				if (itemEntry.IsDuplicate)
				{
					if (result.DuplicatesFound.IsIncluded(itemEntry.DuplicateID))
					{
						continue;
					}
					result.DuplicatesFound.Add(itemEntry.DuplicateID);
				}
				this.AddMatch(itemEntry.Item, result, tree, false);
			}
			int largeCount = (this._localLargeContents != null) ? this._localLargeContents.Length : 0;
			for (int j = 0; j < largeCount; j++)
			{
				LargeItemEntry largeItemEntry = this._localLargeContents[j];
				ushort subSectorMask2 = largeItemEntry.SubSectorMask;
				if ((searchMask.Partial & subSectorMask2) == 0)
				{
					continue;
				}
				// Large items are tested against their stored BoundingArea, so a miss costs no
				// read from the stream.
				if ((searchMask.Full & subSectorMask2) != subSectorMask2 && !searchArea.Intersects(largeItemEntry.BoundingArea))
				{
					continue;
				}
				if (largeItemEntry.IsDuplicate)
				{
					if (result.DuplicatesFound.IsIncluded(largeItemEntry.DuplicateID))
					{
						continue;
					}
					result.DuplicatesFound.Add(largeItemEntry.DuplicateID);
				}
				// Only matching, not yet reported large items are read; LoadLargeItem writes the
				// item into the array slot and into this local copy through the ref.
				if (largeItemEntry.Item == null)
				{
					this.LoadLargeItem(ref largeItemEntry, j, tree, true);
				}
				this.AddMatch(largeItemEntry.Item, result, tree, true);
			}
		}
		/// <summary>
		/// Returns true when this call read nothing (item already loaded or taken from the tree's
		/// duplicate cache) and false after a fresh read, so callers can pass the result as the
		/// next call's seek flag. With seekToDataPosition false the body is read from the current
		/// position, which is right only when the stream already stands at DataPosition.
		/// </summary>
		private bool LoadLargeItem(ref LargeItemEntry largeItemEntry, int index, SectorTree<T> tree, bool seekToDataPosition)
		{
			object item = largeItemEntry.Item;
			if (item != null)
			{
				return true;
			}
			bool reusedDuplicate = false;
			if (largeItemEntry.IsDuplicate)
			{
				SectorTree<T>.DuplicateEntry duplicateEntry;
				if (tree.DuplicatesLoaded.TryGetValue(largeItemEntry.DuplicateID, out duplicateEntry))
				{
					reusedDuplicate = true;
					largeItemEntry.Item = duplicateEntry.Item;
				}
			}
			if (!reusedDuplicate)
			{
				ISerializer<T> serializer = tree.Serializer;
				BinaryReader reader = serializer.Reader;
				if (seekToDataPosition)
				{
					reader.BaseStream.Position = (long)largeItemEntry.DataPosition;
				}
				largeItemEntry.Item = serializer.Deserialize(reader);
				// A freshly read duplicate is cached in the tree with its localized bounds so
				// later entries with the same ID reuse this object; Dictionary.Add throws on a key
				// already present, which the lookup above rules out.
				if (largeItemEntry.IsDuplicate)
				{
					GeoRectangle boundingArea = largeItemEntry.Item.GetBoundingRegion();
					GeoRectangle.AdjustAreaToLocalizedCoordinates(ref boundingArea, tree.Settings.MinCoordinate);
					SectorTree<T>.DuplicateEntry value = default(SectorTree<T>.DuplicateEntry);
					value.Item = largeItemEntry.Item;
					value.BoundingArea = boundingArea;
					tree.DuplicatesLoaded.Add(largeItemEntry.DuplicateID, value);
				}
			}
			// The entry is a struct copy, so writing it back into the array slot is what keeps the
			// loaded item.
			this._localLargeContents[index] = largeItemEntry;
			return reusedDuplicate;
		}
		/// <summary>
		/// Returns everything in this sector, and with getNestedContent in its descendants too,
		/// reading all missing children and large items; duplicates are reported once per result.
		/// </summary>
		public void GetAllContent(SearchResult result, SectorTree<T> tree, bool getNestedContent)
		{
			this.EnsureAllSubSectorsAreLoaded(tree);
			// Trimming makes the array length equal the count, so the loop below, which runs over
			// the whole array, meets no spare default slots.
			this.TrimLocalContents();
			if (this.LocalContentCount > 0)
			{
				ItemEntry[] localContents = this._localContents;
				for (int i = 0; i < localContents.Length; i++)
				{
					ItemEntry itemEntry = localContents[i];
					if (itemEntry.IsDuplicate)
					{
						if (result.DuplicatesFound.IsIncluded(itemEntry.DuplicateID))
						{
							continue;
						}
						result.DuplicatesFound.Add(itemEntry.DuplicateID);
					}
					this.AddMatch(itemEntry.Item, result, tree, false);
				}
			}
			if (this._localLargeContents != null && this._localLargeContents.Length != 0)
			{
				// The first large item always seeks, since the child reads above can leave the
				// stream anywhere.
				bool seekToDataPosition = true;
				for (int j = 0; j < this._localLargeContents.Length; j++)
				{
					LargeItemEntry largeItemEntry = this._localLargeContents[j];
					// The seekToDataPosition carries forward: after an item was read in place the next one is
					// also read without seeking, and after a duplicate was reused from the tree
					// cache the next one seeks to its own DataPosition.
					seekToDataPosition = this.LoadLargeItem(ref largeItemEntry, j, tree, seekToDataPosition);
					if (largeItemEntry.IsDuplicate)
					{
						if (result.DuplicatesFound.IsIncluded(largeItemEntry.DuplicateID))
						{
							continue;
						}
						result.DuplicatesFound.Add(largeItemEntry.DuplicateID);
					}
					this.AddMatch(largeItemEntry.Item, result, tree, false);
				}
			}
			if (getNestedContent)
			{
				this.UnloadSubSectors(delegate(Sector<T> subSector)
				{
					subSector.GetAllContent(result, tree, getNestedContent);
				});
			}
		}
		/// <summary>
		/// Reads every missing child with its nested content, in header order, and marks all of
		/// them loaded. The subtraction is zero exactly when both masks are equal, because the
		/// loaded mask is a subset of the full mask.
		/// </summary>
		public void EnsureAllSubSectorsAreLoaded(SectorTree<T> tree)
		{
			if (this._loadedSectorFullMask - this._loadedSectorMask <= 0)
			{
				return;
			}
			this.EnsureSubSectorArrayCreated();
			int slot = -1;
			using (IEnumerator<HeaderRecord> enumerator = this._headerRecordSet.GetRecords(tree.Headers).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					HeaderRecord current = enumerator.Current;
					slot++;
					if (this._subSectors[slot] == null)
					{
						this._subSectors[slot] = this.DeserializeSubSector(current, tree, true);
					}
				}
			}
			this._loadedSectorMask = this._loadedSectorFullMask;
		}
		/// <summary>
		/// A child whose bit is clear in the loaded mask is read and put in the given array slot;
		/// getNestedContent decides whether its descendants and large items come with it.
		/// </summary>
		private Sector<T> GetOrLoadSubSector(int arrayIndex, HeaderRecord headerRecord, SectorTree<T> tree, bool getNestedContent)
		{
			SubSectorIndex subSectorIndex = new SubSectorIndex((byte)headerRecord.SubSectorIndex);
			if ((subSectorIndex.SubSectorMask & this._loadedSectorMask) == 0)
			{
				return this.LoadSubSector(arrayIndex, headerRecord, tree, getNestedContent);
			}
			int slot = 0;
			for (int i = 0; i < headerRecord.SubSectorIndex; i++)
			{
				if ((this._loadedSectorMask & (1 << i)) != 0)
				{
					slot++;
				}
			}
			return this._subSectors[slot];
		}
		/// <summary>
		/// The array size comes from the header record count, not from the mask, so it is the same
		/// whichever child is read first.
		/// </summary>
		private Sector<T> LoadSubSector(int arrayIndex, HeaderRecord headerRecord, SectorTree<T> tree, bool getNestedContent)
		{
			SubSectorIndex subSectorIndex = new SubSectorIndex((byte)headerRecord.SubSectorIndex);
			Sector<T> sector = this.DeserializeSubSector(headerRecord, tree, getNestedContent);
			this._loadedSectorMask = (ushort)(this._loadedSectorMask | subSectorIndex.SubSectorMaskValue);
			this.EnsureSubSectorArrayCreated();
			this._subSectors[arrayIndex] = sector;
			return sector;
		}
		/// <summary>
		/// The child spans one of this sector's cells, so this sector's subsector shift becomes the
		/// child's span shift. The seek is skipped when the stream already stands at the record's
		/// position.
		/// </summary>
		private Sector<T> DeserializeSubSector(HeaderRecord headerRecord, SectorTree<T> tree, bool getNestedContent)
		{
			SubSectorIndex subSectorIndex = new SubSectorIndex((byte)headerRecord.SubSectorIndex);
			Coordinate minCoordinate = this.GetSubSectorMinimumCoordinate(subSectorIndex);
			if (tree.Serializer.Reader.BaseStream.Position != (long)headerRecord.DataPosition)
			{
				tree.Serializer.Reader.BaseStream.Position = (long)headerRecord.DataPosition;
			}
			return Sector<T>.Deserialize(this, tree, headerRecord, this.BitShiftSubSectorIndex, minCoordinate, getNestedContent);
		}
		/// <summary>
		/// Example: with shift 10 and index 6 (row 1, column 2) the child starts 1024 units up and
		/// 2048 units across from this sector's minimum.
		/// </summary>
		private Coordinate GetSubSectorMinimumCoordinate(SubSectorIndex subSectorIndex)
		{
			int cellSize = 1 << (int)this.BitShiftSubSectorIndex;
			Coordinate1 latitude = Coordinate1.FromBaseUnits(this.MinimumCoordinate.Latitude.BaseUnits + subSectorIndex.LatitudeIndex * cellSize);
			Coordinate1 longitude = Coordinate1.FromBaseUnits(this.MinimumCoordinate.Longitude.BaseUnits + subSectorIndex.LongitudeIndex * cellSize);
			return new Coordinate(latitude, longitude);
		}
		public static Sector<T> Deserialize(Sector<T> parent, SectorTree<T> tree, HeaderRecord header, byte bitShiftBaseUnits, Coordinate minCoordinate, bool getNestedContent)
		{
			return Sector<T>.Deserialize(parent, tree, header, bitShiftBaseUnits, minCoordinate, getNestedContent, false);
		}
		/// <summary>
		/// Record layout: a UInt16 full mask, a UInt32 header record set, then the local contents.
		/// With getNestedContent every child is read next from the current position in header order
		/// without seeking, so the subtree arrives fully loaded with both masks equal.
		/// </summary>
		private static Sector<T> Deserialize(Sector<T> parent, SectorTree<T> tree, HeaderRecord header, byte bitShiftBaseUnits, Coordinate minCoordinate, bool getNestedContent, bool doSkipToEnd)
		{
			BinaryReader reader = tree.Serializer.Reader;
			byte b = (byte)header.SubSectorIndex;
			Sector<T> sector = new Sector<T>(parent, b, bitShiftBaseUnits, minCoordinate);
			sector._loadedSectorFullMask = reader.ReadUInt16();
			sector._headerRecordSet = HeaderRecordSet.Deserialize(reader);
			Sector<T>.DeserializeLocalContents(sector, tree, getNestedContent);
			if (!getNestedContent)
			{
				return sector;
			}
			HeaderRecordSet headerRecordSet = sector._headerRecordSet;
			int count = headerRecordSet.Count;
			if (count <= 0)
			{
				return sector;
			}
			List<Sector<T>> list = new List<Sector<T>>(count);
			Coordinate1 subSectorSize = sector.SubSectorSize;
			for (int i = 0; i < count; i++)
			{
				// Child records come straight from the tree's header table at this sector's range,
				// one per stored child.
				HeaderRecord headerRecord = tree.Headers[headerRecordSet.Index + i];
				SubSectorIndex subSectorIndex = new SubSectorIndex((byte)headerRecord.SubSectorIndex);
				Coordinate1 latitude = Coordinate1.FromBaseUnits(minCoordinate.Latitude.BaseUnits + subSectorIndex.LatitudeIndex * subSectorSize.BaseUnits);
				Coordinate1 longitude = Coordinate1.FromBaseUnits(minCoordinate.Longitude.BaseUnits + subSectorIndex.LongitudeIndex * subSectorSize.BaseUnits);
				Coordinate subSectorMinimum = new Coordinate(latitude, longitude);
				// Each level down removes two bits from the span shift, the four-by-four split.
				// Example: a span shift of 12 here gives children a span shift of 10.
				Sector<T> subSector = Sector<T>.Deserialize(sector, tree, headerRecord, (byte)(bitShiftBaseUnits - 2), subSectorMinimum, true, false);
				list.Add(subSector);
			}
			sector._subSectors = list.ToArray();
			sector._loadedSectorMask = sector._loadedSectorFullMask;
			return sector;
		}
		/// <summary>
		/// Layout: a UInt16 small count; per small item a UInt16 mask, a UInt16 duplicate ID, for
		/// duplicates a UInt16 byte size, then the body; a UInt16 large count and that many fixed
		/// large entries; a UInt32 end position only when the large count is nonzero; then the
		/// large item bodies.
		/// </summary>
		private static void DeserializeLocalContents(Sector<T> result, SectorTree<T> tree, bool getNestedContent)
		{
			ISerializer<T> serializer = tree.Serializer;
			BinaryReader br = serializer.Reader;
			Dictionary<ushort, SectorTree<T>.DuplicateEntry> duplicatesLoaded = tree.DuplicatesLoaded;
			int localCount = br.ReadUInt16();
			if (localCount > 0)
			{
				result._localContents = new ItemEntry[localCount];
				for (int i = 0; i < localCount; i++)
				{
					ushort subSectorMask = br.ReadUInt16();
					ushort duplicateID = br.ReadUInt16();
					T item;
					if (duplicateID != 0)
					{
						ushort byteSize = br.ReadUInt16();
						SectorTree<T>.DuplicateEntry duplicateEntry;
						// A duplicate already cached reuses the cached object, but its stored copy
						// must still be passed over to reach the next entry.
						if (duplicatesLoaded.TryGetValue(duplicateID, out duplicateEntry))
						{
							item = duplicateEntry.Item;
							// A size of 65535 is passed over by running the serializer and
							// discarding the result; sizes up to 1024 are read into a throwaway
							// buffer, and larger ones are skipped by moving the position.
							if (byteSize == 65535)
							{
								serializer.Deserialize(br);
							}
							else if (byteSize <= 1024)
							{
								br.ReadBytes((int)byteSize);
							}
							else
							{
								br.BaseStream.Position += byteSize;
							}
						}
						else
						{
							// The first copy of a duplicate read anywhere in the tree becomes the
							// shared object, cached with its localized bounds.
							item = serializer.Deserialize(br);
							GeoRectangle boundingArea = item.GetBoundingRegion();
							GeoRectangle.AdjustAreaToLocalizedCoordinates(ref boundingArea, tree.Settings.MinCoordinate);
							duplicateEntry = default(SectorTree<T>.DuplicateEntry);
							duplicateEntry.Item = item;
							duplicateEntry.BoundingArea = boundingArea;
							duplicatesLoaded.Add(duplicateID, duplicateEntry);
						}
					}
					else
					{
						item = serializer.Deserialize(br);
					}
					result._localContents[i] = new ItemEntry
					{
						Item = item,
						SubSectorMask = subSectorMask,
						DuplicateID = duplicateID
					};
				}
				// The count comes from the UInt16 read above, so it never exceeds 65535.
				result.LocalContentCount = (ushort)localCount;
			}
			ushort largeCount = br.ReadUInt16();
			if (largeCount > 0)
			{
				result._localLargeContents = new LargeItemEntry[(int)largeCount];
				for (int j = 0; j < largeCount; j++)
				{
					result._localLargeContents[j] = LargeItemEntry.Deserialize(br);
				}
			}
			// The end position lies past the large bodies; it is present only when there are large
			// entries.
			uint endPosition = (largeCount > 0) ? br.ReadUInt32() : 0u;
			bool seekToDataPosition = true;
			if (getNestedContent)
			{
				// After the end position the stream stands at the first large body, so the first
				// read needs no seek, and after each fresh read the next body follows directly.
				seekToDataPosition = false;
				for (int k = 0; k < largeCount; k++)
				{
					LargeItemEntry largeItemEntry = result._localLargeContents[k];
					seekToDataPosition = result.LoadLargeItem(ref largeItemEntry, k, tree, seekToDataPosition);
				}
			}
			// A seek is needed when the bodies were not read, or when the last call read nothing,
			// so the stream ends past this sector's data either way.
			if (largeCount > 0 && seekToDataPosition)
			{
				br.BaseStream.Position = (long)endPosition;
			}
		}
		/// <summary>
		/// Sizes the array to the header record count, one slot per stored child; an array already
		/// of that length is kept with its loaded children.
		/// </summary>
		private int EnsureSubSectorArrayCreated()
		{
			int count = this._headerRecordSet.Count;
			if (this._subSectors == null || this._subSectors.Length != count)
			{
				this._subSectors = new Sector<T>[count];
			}
			return count;
		}
		/// <summary>
		/// For each cell the first table gets the bits of all cells at or beyond it on both axes
		/// and the second those at or before it, so ANDing two corner entries gives the rectangle
		/// between them. Example: for cell 5 (row 1, column 1) the first holds cells 5 to 7, 9 to
		/// 11 and 13 to 15, the second cells 0, 1, 4 and 5.
		/// </summary>
		static Sector()
		{
			Sector<T>.SubSectorIndexBasicMask = new int[16];
			Sector<T>.SectorIndexFullMask = new int[16];
			for (ushort latitudeIndex = 0; latitudeIndex <= 3; latitudeIndex++)
			{
				int index = latitudeIndex * 4;
				for (ushort longitudeIndex = 0; longitudeIndex <= 3; longitudeIndex++)
				{
					int mask = 0;
					for (ushort i = latitudeIndex; i <= 3; i++)
					{
						for (ushort j = longitudeIndex; j <= 3; j++)
						{
							mask |= new SubSectorIndex(i, j).SubSectorMaskValue;
						}
					}
					Sector<T>.SubSectorIndexBasicMask[index] = mask;
					mask = 0;
					for (ushort i = 0; i <= latitudeIndex; i++)
					{
						for (ushort j = 0; j <= longitudeIndex; j++)
						{
							mask |= new SubSectorIndex(i, j).SubSectorMaskValue;
						}
					}
					Sector<T>.SectorIndexFullMask[index] = mask;
					index++;
				}
			}
		}
		/// <summary>
		/// A sparse set of 16-bit IDs: the top four bits pick a first-level array, the next four a
		/// second-level array, the next four a 16-bit word and the low four a bit in it. Example:
		/// ID 0x1234 lives in Flags[1][2][3] as bit 4. Branches are allocated only by Add, so a
		/// lookup in a missing branch returns false.
		/// </summary>
		public class DuplicateFlags
		{
			public ushort[][][] Flags;
			public DuplicateFlags()
			{
				this.Clear();
			}
			public bool IsIncluded(ushort duplicateID)
			{
				ushort[][] level1 = this.Flags[duplicateID >> 12];
				if (level1 == null)
				{
					return false;
				}
				ushort[] level2 = level1[duplicateID >> 8 & 15];
				if (level2 == null)
				{
					return false;
				}
				ushort bits = level2[duplicateID >> 4 & 15];
				int bit = 1 << (duplicateID & 15);
				return (bits & bit) != 0;
			}
			/// <summary>
			/// Replaces the top level, dropping all branches at once instead of clearing them.
			/// </summary>
			public void Clear()
			{
				this.Flags = new ushort[16][][];
			}
			public void Add(ushort duplicateID)
			{
				int index1 = duplicateID >> 12;
				ushort[][] level1 = this.Flags[index1];
				if (level1 == null)
				{
					level1 = new ushort[16][];
					this.Flags[index1] = level1;
				}
				int index2 = duplicateID >> 8 & 15;
				ushort[] level2 = level1[index2];
				if (level2 == null)
				{
					level2 = new ushort[16];
					level1[index2] = level2;
				}
				int index3 = duplicateID >> 4 & 15;
				ushort bits = level2[index3];
				bits |= (ushort)(1 << (duplicateID & 15));
				level2[index3] = bits;
			}
		}
		/// <summary>
		/// Packs a child count into the top 5 bits and a start index into the low 27 bits of one
		/// UInt32.
		/// </summary>
		public struct HeaderRecordSet
		{
			private uint _value;
			public int Count
			{
				get
				{
					return (int)(this._value >> 27);
				}
			}
			public int Index
			{
				get
				{
					return (int)(this._value & 134217727u);
				}
			}
			/// <summary>
			/// The parts are added, not masked, so the index must stay below 2^27 or it spills into
			/// the count, and the count must stay below 32. Example: count 3 and index 100 pack to
			/// (3 &lt;&lt; 27) + 100.
			/// </summary>
			public HeaderRecordSet(uint count, uint index) : this((count << 27) + index)
			{
			}
			private HeaderRecordSet(uint value)
			{
				this._value = value;
			}
			public override string ToString()
			{
				return StringResources.Lookup(220372) + this.Index + StringResources.Lookup(52432) + this.Count + StringResources.Lookup(36248);
			}
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(this._value);
			}
			public static HeaderRecordSet Deserialize(BinaryReader reader)
			{
				uint value = reader.ReadUInt32();
				return new HeaderRecordSet(value);
			}
			/// <summary>
			/// The offset must be below Count; a larger one still reads a record from the shared
			/// table beyond this sector's range.
			/// </summary>
			public HeaderRecord GetRecord(int subSectorOffset, HeaderRecord[] records)
			{
				int recordIndex = this.Index + subSectorOffset;
				return records[recordIndex];
			}
			public IEnumerable<HeaderRecord> GetRecords(HeaderRecord[] records)
			{
				return new RecordRangeEnumerable(records, this.Index, this.Count);
			}
			internal class RecordRangeEnumerable : IEnumerable<HeaderRecord>
			{
				public HeaderRecord[] Records;
				public int StartIndex;
				public int EndIndex;
				/// <summary>
				/// End is inclusive, so a count of 0 puts it below the start and the loop yields
				/// nothing.
				/// </summary>
				public RecordRangeEnumerable(HeaderRecord[] records, int startIndex, int count)
				{
					this.Records = records;
					this.StartIndex = startIndex;
					this.EndIndex = startIndex + count - 1;
				}
				IEnumerator<HeaderRecord> IEnumerable<HeaderRecord>.GetEnumerator()
				{
					for (int i = this.StartIndex; i <= this.EndIndex; i++)
					{
						yield return this.Records[i];
					}
				}
				IEnumerator IEnumerable.GetEnumerator()
				{
					return ((IEnumerable<HeaderRecord>)this).GetEnumerator();
				}
			}
		}
		/// <summary>
		/// Packs a cell index in the top 4 bits and a stream position in the low 28 bits, so
		/// positions above 268435455 cannot be stored; the constructor masks both parts to fit.
		/// </summary>
		public struct HeaderRecord
		{
			private const uint DataPositionMask = 268435455u;
			private const int SubSectorIndexShift = 28;
			private uint _value;
			public uint SubSectorIndex
			{
				get
				{
					return this._value >> SubSectorIndexShift;
				}
			}
			public uint DataPosition
			{
				get
				{
					return this._value & DataPositionMask;
				}
			}
			public HeaderRecord(byte subSectorIndex, uint dataPosition)
			{
				this._value = ((uint)(subSectorIndex & 15) << SubSectorIndexShift) + (dataPosition & DataPositionMask);
			}
			public override string ToString()
			{
				return StringResources.Lookup(220380) + this.SubSectorIndex + StringResources.Lookup(36245) + this.DataPosition + StringResources.Lookup(36248);
			}
			private HeaderRecord(uint value)
			{
				this._value = value;
			}
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(this._value);
			}
			public static HeaderRecord Deserialize(BinaryReader reader)
			{
				return new HeaderRecord(reader.ReadUInt32());
			}
			/// <summary>
			/// The UInt32 at the current position points to the header table, which is read there
			/// as an Int32 count and that many UInt32 records; afterwards the stream is put back
			/// just after the pointer. The table's byte count is added to the platform memory
			/// tally.
			/// </summary>
			internal static HeaderRecord[] ReadHeaders(BinaryReader reader)
			{
				uint headerPosition = reader.ReadUInt32();
				long position = reader.BaseStream.Position;
				reader.BaseStream.Position = (long)headerPosition;
				int count = reader.ReadInt32();
				int byteCount = count * 4;
				Platform.Memory.SectorHeaderBytes += byteCount;
				HeaderRecord[] records = new HeaderRecord[count];
				byte[] buffer;
				Stream stream = Utilities.MemoryStreams.GetShared(StringResources.Lookup(220961), reader.BaseStream, byteCount, false, out buffer);
				try
				{
					// When the shared helper returns the base stream itself, the existing reader
					// is reused and that stream is left open; any other stream is disposed
					// afterwards.
					BinaryReader binaryReader = (stream == reader.BaseStream) ? reader : new BinaryReader(stream);
					for (int i = 0; i < count; i++)
					{
						records[i] = new HeaderRecord(binaryReader.ReadUInt32());
					}
				}
				finally
				{
					if (stream != reader.BaseStream)
					{
						stream.Dispose();
					}
				}
				reader.BaseStream.Position = position;
				return records;
			}
			/// <summary>
			/// Writes the table part ReadHeaders expects at the pointed position, an Int32 count
			/// then each packed record; the pointer itself is not written here.
			/// </summary>
			internal static void WriteHeaders(BinaryWriter writer, HeaderRecord[] records)
			{
				writer.Write(records.Length);
				for (int i = 0; i < records.Length; i++)
				{
					HeaderRecord headerRecord = records[i];
					headerRecord.Serialize(writer);
				}
			}
		}
		/// <summary>
		/// Yields only items already in memory; unloaded large items are skipped and nothing is
		/// read from the file. The duplicate dictionary is shared with every child, so duplicates
		/// are skipped across the whole subtree.
		/// </summary>
		private class ContentEnumerable : IEnumerable<T>
		{
			private Sector<T> _sector;
			private IDictionary<ushort, bool> _duplicatesFound;
			private bool _includeSmallItems;
			private bool _includeLargeItems;
			public ContentEnumerable(Sector<T> sector, IDictionary<ushort, bool> duplicatesFound, bool includeSmallItems, bool includeLargeItems)
			{
				this._sector = sector;
				this._duplicatesFound = duplicatesFound;
				this._includeSmallItems = includeSmallItems;
				this._includeLargeItems = includeLargeItems;
			}
			public IEnumerator<T> GetEnumerator()
			{
				if (this._includeSmallItems)
				{
					// Small items stop at the count, so spare slots are never yielded.
					for (int i = 0; i < this._sector.LocalContentCount; i++)
					{
						ItemEntry itemEntry = this._sector._localContents[i];
						if (itemEntry.IsDuplicate)
						{
							if (this._duplicatesFound.ContainsKey(itemEntry.DuplicateID))
							{
								continue;
							}
							this._duplicatesFound.Add(itemEntry.DuplicateID, true);
						}
						yield return itemEntry.Item;
					}
				}
				if (this._includeLargeItems && this._sector._localLargeContents != null)
				{
					LargeItemEntry[] largeContents = this._sector._localLargeContents;
					for (int j = 0; j < largeContents.Length; j++)
					{
						LargeItemEntry largeItemEntry = largeContents[j];
						// Large items are yielded only when loaded, with no duplicate lookup.
						if (largeItemEntry.Item != null)
						{
							yield return largeItemEntry.Item;
						}
					}
				}
				if (this._sector._subSectors != null)
				{
					Sector<T>[] subSectors = this._sector._subSectors;
					for (int k = 0; k < subSectors.Length; k++)
					{
						Sector<T> subSector = subSectors[k];
						if (subSector != null)
						{
							// Children are walked through nested enumerators sharing one
							// dictionary, so each level of depth adds an enumerator to the chain.
							foreach (T item in new ContentEnumerable(subSector, this._duplicatesFound, this._includeSmallItems, this._includeLargeItems))
							{
								yield return item;
							}
						}
					}
				}
			}
			IEnumerator IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}
		}
		/// <summary>
		/// Output of GetSectors in four groups: wholly covered parents with local items, partly
		/// touched parents with local items and the mask to filter them, and the fully or partly
		/// covered sectors reached at the requested depth.
		/// </summary>
		public class SectorResults
		{
			public List<Sector<T>> FullParentSectorsFound = new List<Sector<T>>();
			public SectorFoundList PartialParentSectorsFound = new SectorFoundList();
			public List<Sector<T>> FullLeafSectorsFound = new List<Sector<T>>();
			public List<Sector<T>> PartialLeafSectorsFound = new List<Sector<T>>();
			public class SectorFoundList : List<SectorFound>
			{
				public void Add(Sector<T> sector, Sector<T>.SubSectorMask searchMask)
				{
					SectorFound item = new SectorFound(sector, searchMask);
					base.Add(item);
				}
			}
			public class SectorFound
			{
				public Sector<T> Sector;
				public Sector<T>.SubSectorMask LocalSearchMask;
				public SectorFound(Sector<T> sector, Sector<T>.SubSectorMask mask)
				{
					this.Sector = sector;
					this.LocalSearchMask = mask;
				}
			}
		}
		/// <summary>
		/// Wraps a caller-supplied list and a fresh DuplicateFlags, so reusing one result across
		/// searches keeps suppressing duplicates already reported.
		/// </summary>
		public class SearchResult
		{
			public List<T> ItemsFound;
			public readonly DuplicateFlags DuplicatesFound;
			public SearchResult(List<T> itemsFound)
			{
				this.ItemsFound = itemsFound;
				this.DuplicatesFound = new DuplicateFlags();
			}
			public long ByteSize
			{
				get
				{
					long size = 0L;
					foreach (T current in this.ItemsFound)
					{
						size += current.GetByteSize();
					}
					return size;
				}
			}
		}
		/// <summary>
		/// Packs row × 4 + column into one byte. Example: index 9 is row 2, column 1 and has mask
		/// bit 512.
		/// </summary>
		public struct SubSectorIndex
		{
			internal byte PackedIndex;
			public byte Index
			{
				get
				{
					return this.PackedIndex;
				}
			}
			public ushort LongitudeIndex
			{
				get
				{
					return (ushort)(this.PackedIndex & 3);
				}
			}
			public ushort LatitudeIndex
			{
				get
				{
					return (ushort)(this.PackedIndex >> 2);
				}
			}
			public SubSectorIndex(ushort latitudeIndex, ushort longitudeIndex) : this((byte)((latitudeIndex << 2) + longitudeIndex))
			{
			}
			public SubSectorIndex(byte index)
			{
				this.PackedIndex = index;
			}
			public override string ToString()
			{
				return StringResources.Lookup(220981) + this.LatitudeIndex + StringResources.Lookup(36245) + this.LongitudeIndex + StringResources.Lookup(36853);
			}
			public int SubSectorMask
			{
				get
				{
					return 1 << (int)this.PackedIndex;
				}
			}
			public ushort SubSectorMaskValue
			{
				get
				{
					return (ushort)(1 << (int)this.PackedIndex);
				}
			}
		}
		/// <summary>
		/// The one-value constructors set Partial and Full alike, and the uint form keeps only the
		/// low 16 bits.
		/// </summary>
		public struct SubSectorMask
		{
			public static readonly SubSectorMask Zero;
			public ushort Partial;
			public ushort Full;
			private static int _includedCount;
			public SubSectorMask(uint maskValue) : this((ushort)(maskValue & 65535u))
			{
			}
			public SubSectorMask(ushort maskValue) : this(maskValue, maskValue)
			{
			}
			public SubSectorMask(ushort partialMaskValue, ushort fullMaskValue)
			{
				this.Partial = partialMaskValue;
				this.Full = fullMaskValue;
			}
			public override string ToString()
			{
				string newLine = Environment.NewLine;
				// DescribeBit tallies included bits in the static counter, which is reset first
				// and read last; this relies on the left-to-right evaluation of the array
				// initializer.
				SubSectorMask._includedCount = 0;
				return string.Concat(new object[]
				{
					StringResources.Lookup(220930), this.Partial, StringResources.Lookup(34939), this.Full, StringResources.Lookup(46708), newLine,
					StringResources.Lookup(44544), this.DescribeBit(1), StringResources.Lookup(36245), this.DescribeBit(2), StringResources.Lookup(36245), this.DescribeBit(4), StringResources.Lookup(36245), this.DescribeBit(8), StringResources.Lookup(36853), newLine,
					StringResources.Lookup(44544), this.DescribeBit(16), StringResources.Lookup(36245), this.DescribeBit(32), StringResources.Lookup(36245), this.DescribeBit(64), StringResources.Lookup(36245), this.DescribeBit(128), StringResources.Lookup(36853), newLine,
					StringResources.Lookup(44544), this.DescribeBit(256), StringResources.Lookup(36245), this.DescribeBit(512), StringResources.Lookup(36245), this.DescribeBit(1024), StringResources.Lookup(36245), this.DescribeBit(2048), StringResources.Lookup(36853), newLine,
					StringResources.Lookup(44544), this.DescribeBit(4096), StringResources.Lookup(36245), this.DescribeBit(8192), StringResources.Lookup(36245), this.DescribeBit(16384), StringResources.Lookup(36245), this.DescribeBit(32768), StringResources.Lookup(220936), SubSectorMask._includedCount
				});
			}
			public int GetInclusionCount()
			{
				return MathUtil.FindBitCount(this.Partial);
			}
			public bool IsIncluded(SubSectorIndex index)
			{
				return (this.Partial & index.SubSectorMaskValue) != 0;
			}
			private string DescribeBit(ushort bit)
			{
				if ((this.Partial & bit) == 0)
				{
					return StringResources.Lookup(46263);
				}
				SubSectorMask._includedCount++;
				if ((this.Full & bit) == 0)
				{
					return StringResources.Lookup(55701);
				}
				return StringResources.Lookup(36803);
			}
		}
		public enum DebugCheckReason
		{
			Balance = 0,
			BalanceDup = 1,
			BalanceLarge = 2,
			Serialize = 3,
			Deserialized = 4,
			LoadLarge = 5,
			LoadSmall = 6,
			Found = 7,
			FoundDup = 8
		}
		/// <summary>
		/// Lets unload code treat both entry kinds alike; reading through it works on a boxed copy
		/// of the struct, so it is read-only.
		/// </summary>
		public interface IItemEntry
		{
			T Item
			{
				get;
			}
			bool IsDuplicate
			{
				get;
			}
			ushort DuplicateID
			{
				get;
			}
		}
	}
}
