/*
 * Holds the tuning values for a sector tree: a depth limit, split thresholds by item count and by
 * byte size, a data size cap in kilobytes and a memory-stream flag. The static presets are
 * properties, so every read builds a fresh instance with default values, and the presets differ
 * from one another only in UseMemoryStream. The detail-set arrays are filled once when the type
 * initializes, so their elements are shared by every reader of that array. Serialize and
 * Deserialize round-trip six integers in a fixed order.
 */
namespace lorriRo.Data
{
  using System.IO;


  /// <summary>Settings object which is the appropriate argument to a
  /// QuadtreeManager constructor.  This determines the construction and
  /// initialization parameters, until a time when these arguments are best
  /// set in some other manner.
  /// </summary>
  /// <remarks>
  /// Currently it is also the location of pre-built QuadtreeManager objects.
  /// These seem like the only reasonable place for things like the static
  /// pre-built declarations.
  /// </remarks>
  public class SectorTreeSettings
  {
    public readonly Coordinate MinCoordinate;

    /// <summary>
    /// Each access returns a new object, so changing the returned settings does not affect later
    /// reads of the same preset.
    /// </summary>
    public static SectorTreeSettings DefaultSingleResolutionSmall =>
      new SectorTreeSettings {UseMemoryStream = true};

    public static SectorTreeSettings DefaultSingleResolution =>
      new SectorTreeSettings();

    public static SectorTreeSettings VeryLowResolution =>
      new SectorTreeSettings {UseMemoryStream = true};

    public static SectorTreeSettings LowResolution =>
      new SectorTreeSettings();

    public static SectorTreeSettings MediumResolution =>
      new SectorTreeSettings();

    public static SectorTreeSettings HighResolution =>
      new SectorTreeSettings();

    public int LargeItemByteSize = 512;

    public int MaxTreeDepth = 5;
    public int SplitMaxCountLocalContent = 30;
    public int SplitMinCountLocalContent = 3;
    /// <summary>
    /// 32 KB, that is 1024 * 32 = 32768 bytes.
    /// </summary>
    public int SplitMaxByteSizeLocalContent = 1024*32;
    public int SplitMinByteSizeLocalContent = 512;

    public int MaxDataSizeKB = 100;

    public bool UseMemoryStream;


    /// <summary>
    /// MemberwiseClone makes a shallow field-by-field copy, so the readonly MinCoordinate keeps the
    /// source's value instead of being set again by a constructor.
    /// </summary>
    public SectorTreeSettings Clone()
    {
      return MemberwiseClone() as SectorTreeSettings;
    }


    private SectorTreeSettings(Coordinate minimumCoordinate)
    {
      MinCoordinate = minimumCoordinate;
    }


    public SectorTreeSettings()
      : this(GeoRectangle.FullBoundingArea.MinCoordinate)
    {}


    /// <summary>
    /// MinCoordinate, LargeItemByteSize and UseMemoryStream are not written, and a reader must
    /// consume the six Int32 values in exactly this order.
    /// </summary>
    public void Serialize(BinaryWriter writer)
    {
      writer.Write(MaxTreeDepth);
      writer.Write(SplitMaxCountLocalContent);
      writer.Write(SplitMinCountLocalContent);
      writer.Write(SplitMaxByteSizeLocalContent);
      writer.Write(SplitMinByteSizeLocalContent);
      writer.Write(MaxDataSizeKB);
    }


    /// <summary>
    /// Fields that are not in the stream take the public constructor's defaults, so UseMemoryStream
    /// comes back false and LargeItemByteSize comes back 512.
    /// </summary>
    public static SectorTreeSettings Deserialize(BinaryReader reader)
    {
      return new SectorTreeSettings
             {
                 MaxTreeDepth = reader.ReadInt32(),
                 SplitMaxCountLocalContent = reader.ReadInt32(),
                 SplitMinCountLocalContent = reader.ReadInt32(),
                 SplitMaxByteSizeLocalContent = reader.ReadInt32(),
                 SplitMinByteSizeLocalContent = reader.ReadInt32(),
                 MaxDataSizeKB = reader.ReadInt32()
                 };
    }

    /// <summary>
    /// Each read of VeryLowResolution builds a separate instance, so the three trailing entries are
    /// distinct objects with equal values.
    /// </summary>
    public static readonly SectorTreeSettings[] SixDetailSet = {
        HighResolution, MediumResolution, LowResolution, VeryLowResolution, VeryLowResolution, VeryLowResolution};

    public static readonly SectorTreeSettings[] FiveDetailSet = {
        HighResolution, MediumResolution,LowResolution,VeryLowResolution,VeryLowResolution};

    public static readonly SectorTreeSettings[] FourDetailSet = {
        HighResolution, MediumResolution,LowResolution,VeryLowResolution};

    public static readonly SectorTreeSettings[] ThreeDetailSet = {
        HighResolution, MediumResolution, LowResolution};

    public static readonly SectorTreeSettings[] OneSmallDetailSet = {
        DefaultSingleResolutionSmall};

    public static readonly SectorTreeSettings[] OneDetailSet = {
        DefaultSingleResolution};
  }
}
