using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Data
{
	/// <summary>
	/// Searchable index entry of a DataFile record: kept in memory, points at the item in the file.
	/// </summary>
	public interface IDataFileHeader<H, D>
	{
		bool IsExactIdMatch(uint idCode);
		Coordinate Location { get; }
		D DeserializeItem(BinaryReader reader);
		MatchType IsTextMatch(byte[] searchText, bool idOnly);
		int IdLength { get; }
		int FilePosition { get; set; }
	}

	/// <summary>
	/// Record stored in a DataFile; makes its own header when the file is written.
	/// </summary>
	public interface IDataFileItem<H, D>
	{
		Coordinate Location { get; }
		H CreateHeader();
		MatchType IsTextMatch(byte[] searchText, bool idOnly, MatchType hdrMatchResult);
		void Serialize(BinaryWriter writer);
	}

	/// <summary>
	/// Reads and writes the headers of a DataFile or the items of a SectorTree.
	/// </summary>
	public interface ISerializer<T>
	{
		ushort SerializationFormat { get; set; }
		BinaryReader Reader { get; set; }
		T Deserialize(BinaryReader reader);
		void Serialize(T item, BinaryWriter writer);
	}

	/// <summary>
	/// A serializer that reads a whole header list at once; the list comes presized to the record count.
	/// </summary>
	public interface ISerializerAll<T>
	{
		void DeserializeAll(BinaryReader reader, List<T> items);
	}

	/// <summary>
	/// Custom data block written after the headers of a DataFile or SectorTree.
	/// </summary>
	public interface IDataSerializer
	{
		ushort SerializationFormat { get; set; }
		void Serialize(BinaryWriter writer);
		void Deserialize(BinaryReader reader);
	}

	/// <summary>
	/// User of a shared FileResource: switched off while the file is replaced, and told when it was.
	/// </summary>
	public interface IFileResourceUser
	{
		void Enable();
		void Disable();
		bool IsEnabled { get; }
		void OnResourceUpdated();
	}

	/// <summary>
	/// Store of items searched by area.
	/// </summary>
	public interface ISpatialDatabase<T>
	{
		bool IsEnabled { get; }
		bool IsCorrupt { get; }
		bool IsActive { get; set; }
		Action<List<T>> Filter { get; set; }
		void Search(MathUtil.DistanceFromLineCalculator dfl, ref List<T> bpItemsFound);
		void Search(Coordinate point, ref List<T> itemsFound);
		void Search(Coordinate point, Coordinate searchDistance, ref List<T> itemsFound);
		void Search(GeoRectangle searchArea, ref List<T> items);
	}

	/// <summary>
	/// Entry of the recent-items history.
	/// </summary>
	public interface IHistoryItem : IEquivalence
	{
		bool IgnoreAdd { get; }
		bool IsLoaded { get; }
		IHistoryItem Load();
		void Serialize(StreamWriter writer);
	}
}
