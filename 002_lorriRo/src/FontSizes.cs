/*
 * Maps a global font-size rating to point sizes and loaded bitmap fonts. FontSizes keeps the
 * current rating and a base point size taken from a table. Changing Rating sets FontScaling.ScaleX
 * and raises SizeChanged, which SizeEntry handles by refreshing CurrentSize and its registered
 * entries' ScaledSize. StyledFont caches a ladder of BitmapFonts per family, style, size, scale
 * and step count, and reloads the ladder lazily once it sees the rating has moved. InternedKey
 * maps strings to stable indexes in a shared list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using lorriRo;



internal static class FontSizes
{


	/// <summary>
	/// Sizes the byRating array and the byScale capacity, and matches the ten rows of each table.
	/// </summary>
	private const int RatingCount = 10;

	/// <summary>
	/// Upper bound of the StepRating clamp, the position of the last table row.
	/// </summary>
	private const int MaxRating = 9;


	/// <summary>
	/// Base point size for the current rating, read from sizes; each SizeEntry multiplies its ratio
	/// by it.
	/// </summary>
	private static float currentSize; public static float CurrentSize { get { return currentSize; } private set { currentSize = value; } }



	public const float BaseSize = 14f;



	/// <summary>
	/// Row 5 of sizes (14); FromScale divides a point size by it to get a ratio.
	/// </summary>
	private static float[] sizes; public static float DefaultSize { get { return sizes[5]; } }



	/// <summary>
	/// The Rating setter does not call this itself, so CurrentSize follows a rating change only
	/// through SizeEntry's SizeChanged handler.
	/// </summary>
	private static void UpdateCurrentSize()
	{
		CurrentSize = sizes[(int)Rating];
	}




	private static void InitializeTables()
	{
		// Rows are read as sizes[(int)Rating], so the table must keep ten rows in rating order.
		sizes = new float[]{
			14f,//	lorriRo.FontSizeRating.NotSpecified
			10f,//	lorriRo.FontSizeRating.Smallest
			11f,//	lorriRo.FontSizeRating.Smaller
			12f,//	lorriRo.FontSizeRating.Small
			13f,//	lorriRo.FontSizeRating.NormalSmall
			14f,//	lorriRo.FontSizeRating.Normal
			16f,//	lorriRo.FontSizeRating.NormalLarge
			18f,//	lorriRo.FontSizeRating.Large
			20f,//	lorriRo.FontSizeRating.Larger
			24f,//	lorriRo.FontSizeRating.Largest
		};

		// Ratios become SizeEntry.PointSize through FromRating; with a base of 14, the 1.30 row
		// gives a ScaledSize of 18.2.
		scales = new float[]
		{
			1,//	FontSizeRating. NotSpecified
			0.60f,//		FontSizeRating. Smallest
			0.70f,//		FontSizeRating. Smaller
			0.80f,//		FontSizeRating. Small
			0.90f,//		FontSizeRating. NormalSmall
			1,//		FontSizeRating. Normal
			1.15f,//	FontSizeRating. NormalLarge
			1.30f,//		FontSizeRating. Large
			1.50f,//		FontSizeRating. Larger
			1.75f,//		FontSizeRating. Largest
		};
	}



	private static float[] scales;



	private static lorriRo.FontSizeRating rating;

	/// <summary>
	/// Lower bound of the StepRating clamp; it is set once at startup but stays writable.
	/// </summary>
	public static lorriRo.FontSizeRating MinRating;



	static FontSizes()
	{
		// The tables must exist before UpdateCurrentSize indexes sizes.
		InitializeTables();
		// Writing the field directly skips the setter, so startup neither sets ScaleX nor raises
		// SizeChanged.
		rating = FontScaling.isHighDensity ? lorriRo.FontSizeRating.Large : lorriRo.FontSizeRating.Normal;
		UpdateCurrentSize();
		MinRating = lorriRo.Constants.IsSmallScreen ? lorriRo.FontSizeRating.Small : lorriRo.FontSizeRating.Smallest;
	}



	/// <summary>
	/// Produces the value for FontScaling.ScaleX, which is separate from the scales table: Small
	/// gives 0.85 here but 0.80 there. The three Normal ratings, and any unlisted value, give 1.
	/// </summary>
	private static float ScaleFor(lorriRo.FontSizeRating sizeRating)
	{
		switch(sizeRating)
		{
			case lorriRo.FontSizeRating.Smallest:
				return 0.6f;
			case lorriRo.FontSizeRating.Smaller:
				return 0.7f;
			case lorriRo.FontSizeRating.Small:
				return 0.85f;

			case lorriRo.FontSizeRating.NormalSmall:
			case lorriRo.FontSizeRating.Normal:
			case lorriRo.FontSizeRating.NormalLarge:
				return 1;

			case lorriRo.FontSizeRating.Large:
				return 1.25f;
			case lorriRo.FontSizeRating.Larger:
				return 1.6f;
			case lorriRo.FontSizeRating.Largest:
				return 2;
			default:
				return 1;
		}
	}

	/// <summary>
	/// Setting an equal value returns early with no event. Otherwise the field changes first, then
	/// ScaleX, then handlers run and see the new rating.
	/// </summary>
	public static lorriRo.FontSizeRating Rating { get { return rating; } set { if(rating == value)return;rating = value;FontScaling.ScaleX = ScaleFor(rating);if(SizeChanged != null)SizeChanged();} }




	public static event System.Action SizeChanged;




	/// <summary>
	/// Clamps to the range MinRating..MaxRating and reports whether anything changed. Starting at
	/// 8, a step of +3 lands on 9 and returns true; starting at 9, a step of +1 stays at 9 and
	/// returns false.
	/// </summary>
	public static bool StepRating(int steps)
	{
		var previous = FontSizes.Rating;
		FontSizes.Rating = (lorriRo.FontSizeRating)(lorriRo.MathUtil.Clamp((int)FontSizes.Rating + steps, (int)MinRating, MaxRating));
		return FontSizes.Rating != previous;
	}


	public class FontFamily
	{

		private string name; public string Name { get { return name; } private set { name = value; } }
		public FontFamily(string name)
		{
			Name = name;
		}


	}

	/// <summary>
	/// CreateKey calls Intern directly, so a text that is already interned goes through Intern's
	/// catch path, which logs and returns the existing key.
	/// </summary>
	public static class Presets
	{
		public static readonly InternedKey PrimaryKey;
		public static readonly InternedKey SecondaryKey;
		public static readonly InternedKey TertiaryKey;
		static Presets()
		{
			PrimaryKey = CreateKey(StringTable.Lookup(102267));
			SecondaryKey = CreateKey(StringTable.Lookup(102215));
			TertiaryKey = CreateKey(StringTable.Lookup(102226));
		}





		private static InternedKey CreateKey(string text)
		{
			return InternedKey.Intern(text);
		}
	}

	public class StyledFont
	{


		private string key; public string Key { get { return key; } private set { key = value; } }

		private SizeEntry size; public SizeEntry Size { get { return size; } private set { size = value; } }



		private FontFamily family; public FontFamily Family { get { return family; } private set { family = value; } }


		private System.Drawing.FontStyle style; public System.Drawing.FontStyle Style { get { return style; } private set { style = value; } }

		private float scale; public float Scale { get { return scale; } private set { scale = value; } }

		private int steps; public int Steps { get { return steps; } private set { steps = value; } }

		private float multiplier; public float Multiplier { get { return multiplier; } private set { multiplier = value; } }


		public float Margin;



		/// <summary>
		/// Rating in force at the last Reload; Fonts compares it with FontSizes.Rating to decide
		/// whether to reload.
		/// </summary>
		private lorriRo.FontSizeRating rating;

		public static readonly float DefaultScale;

		public static readonly int DefaultLevel;
		private StyledFont(string key, SizeEntry size, FontFamily family, System.Drawing.FontStyle style, float scale, int steps)
		{
			Family = family;
			this.Style = style;
			this.Size = size;
			this.Scale = scale;
			this.Steps = steps;
			this.Key = key;
			// Equals scale^(1/steps): 0.75 over 2 steps gives about 0.866. For scale 1 with 0
			// steps it is 0/0, which is NaN, but only one font is loaded, so the NaN is never
			// applied.
			Multiplier = (float)Math.Pow(10, Math.Log10(Scale) / Steps);
			// One font per step plus the starting size.
			fonts = new BitmapFont[Steps + 1];
			Reload();
		}


		/// <summary>
		/// Gives Fonts[0], the unscaled starting size.
		/// </summary>
		public static implicit operator BitmapFont(StyledFont font)
		{
			return font.PrimaryFont;
		}



		/// <summary>
		/// Reloading happens here, on read, rather than on SizeChanged, so a font picks up a new
		/// rating the next time it is used.
		/// </summary>
		public BitmapFont[] Fonts { get { var sizeRating = FontSizes.Rating; if(rating != sizeRating)Reload(); return fonts; } }private BitmapFont[] fonts;



		private static System.Collections.Generic.Dictionary<string, FontSizes.StyledFont> cache;

		public BitmapFont PrimaryFont { get { return Fonts[0]; } }




		/// <summary>
		/// Records the rating before loading. fonts[0] uses ScaledSize and each later font is
		/// multiplied once more: 14 at scale 0.75 over 2 steps loads about 14, 12.12 and 10.5.
		/// </summary>
		private void Reload()
		{
			FontScaling.NoOp();

			this.rating = FontSizes.Rating;

			var points = Size.ScaledSize;
			int i; for(i = 0;i <= this.Steps;i++)
			{
				fonts[i] = BitmapFont.FontCache.Load(Family.Name, points, Style);
				points *= Multiplier;
			}
		}



		/// <summary>
		/// Uses PointSize, not ScaledSize, so the key stays the same across rating changes. The
		/// default scale and level get the short form.
		/// </summary>
		private static string BuildKey(SizeEntry size, FontFamily family, System.Drawing.FontStyle style, float scale, int steps)
		{
			string key = family.Name + StringTable.Lookup(54255) + style.ToString() + StringTable.Lookup(29601) + size.PointSize;
			return scale == DefaultScale && steps == DefaultLevel ? key : key + StringTable.Lookup(54255) + (100 * scale) + StringTable.Lookup(102239) + steps;
		}



		public static StyledFont GetForSize(SizeEntry size, FontFamily family, System.Drawing.FontStyle style)
		{
			return GetCached(size, family, style, DefaultScale, DefaultLevel);
		}
		/// <summary>
		/// Points become a ratio of DefaultSize: 21 points gives 1.5, which returns the existing
		/// Larger entry.
		/// </summary>
		public static StyledFont GetForPoints(float points, FontFamily family, System.Drawing.FontStyle style)
		{
			return GetCached(SizeEntry.FromScale(points), family, style, DefaultScale, DefaultLevel);
		}
		public static StyledFont GetForSizeScaled(SizeEntry size, FontFamily family, System.Drawing.FontStyle style, float scale)
		{
			return GetCached(size, family, style, scale, DefaultLevel);
		}
		/// <summary>
		/// Scale 1 forces steps to 0, so every unscaled request with any step count shares one
		/// cache entry.
		/// </summary>
		public static StyledFont GetCached(SizeEntry size, FontFamily family, System.Drawing.FontStyle style, float scale, int steps)
		{
			if(scale == 1f)
				steps = 0;
			var key = BuildKey(size, family, style, scale, steps);

			FontSizes.StyledFont font;
			if(cache.TryGetValue(key, out font))
				return font;
			font = new FontSizes.StyledFont(key, size, family, style, scale, steps);
			cache.Add(key, font);
			return font;
		}



		static StyledFont()
		{
			DefaultScale = 0.75f;
			DefaultLevel = 2;

			cache = new System.Collections.Generic.Dictionary<string, FontSizes.StyledFont>();
		}

	}


	/// <summary>
	/// A size expressed as a ratio of CurrentSize, with its resolved point size cached in
	/// ScaledSize.
	/// </summary>
	public class SizeEntry
	{
		/// <summary>
		/// Keyed by exact float ratio, so 1.5 and 1.5000001 are separate entries.
		/// </summary>
		private static System.Collections.Generic.Dictionary<float, SizeEntry> byScale;
		public static event Action ScaleChanged;


		private string name; public string Name { get { return name; } private set { name = value; } }



		private lorriRo.FontSizeRating rating; public lorriRo.FontSizeRating Rating { get { return rating; } private set { rating = value; } }
		private float pointSize; public float PointSize { get { return pointSize; } private set { pointSize = value; } }
		private float scaledSize; public float ScaledSize { get { return scaledSize; } private set { scaledSize = value; } }





		/// <summary>
		/// Builds an entry for an arbitrary ratio, rated NotSpecified and named from looked-up text
		/// around the ratio.
		/// </summary>
		private SizeEntry(float scale) : this(string.Concat(StringTable.Lookup(102307), scale, StringTable.Lookup(36853)), lorriRo.FontSizeRating.NotSpecified, scale)
		{
		}
		private SizeEntry(string name, lorriRo.FontSizeRating rating, float pointSize)
		{
			Name = name;
			this.Rating = rating;
			this.PointSize = pointSize;

			// The first entry with a given ratio owns the byScale slot. Only owners and NotSpecified
			// get refreshed in OnSizeChanged. NotSpecified (1) comes after Normal (1), so Normal keeps that
			// slot, and no warning is logged for it.
			if(!byScale.ContainsKey(PointSize))
				byScale.Add(PointSize, this);
			else if(name != lorriRo.FontSizeRating.NotSpecified.ToString())
				lorriRo.Log.Warn(StringTable.Lookup(102315), new object[] { name, rating, pointSize });
			UpdateScaledSize();
		}
		public void UpdateScaledSize()
		{
			// At a base of 18, the 1.15 ratio gives 20.7.
			this.ScaledSize = FontSizes.CurrentSize * PointSize;
		}



		public static implicit operator lorriRo.FontSizeRating(SizeEntry size)
		{
			return size.Rating;
		}

		private static SizeEntry[] byRating;
		/// <summary>
		/// Reads byRating, which the static constructor fills for all ten ratings.
		/// </summary>
		public static implicit operator SizeEntry(lorriRo.FontSizeRating rating)
		{
			return byRating[(int)rating];
		}
		public static readonly SizeEntry Smallest;
		public static readonly SizeEntry Smaller;
		public static readonly SizeEntry Small;
		public static readonly SizeEntry NormalSmall;
		public static readonly SizeEntry Normal;
		public static readonly SizeEntry NormalLarge;
		public static readonly SizeEntry Large;
		public static readonly SizeEntry Larger;
		public static readonly SizeEntry Largest;
		public static readonly SizeEntry NotSpecified;
		/// <summary>
		/// The argument is a ratio. A new entry registers itself in byScale, so a later call with
		/// the same ratio reuses it.
		/// </summary>
		public static SizeEntry FromPoints(float scale)
		{
			SizeEntry entry;
			if(byScale.TryGetValue(scale, out entry))
				return entry;
			return new SizeEntry(scale);
		}

		public static SizeEntry FromScale(float points)
		{
			return FromPoints(points / FontSizes.DefaultSize);
		}



		/// <summary>
		/// Lazily creates and stores an entry at byRating[(int)rating], with its ratio taken from
		/// FontSizes.scales.
		/// </summary>
		public static SizeEntry FromRating(lorriRo.FontSizeRating rating)
		{
			var size = byRating[(int)rating];
			if(size != null)
				return size;
			var scaleRatio = FontSizes.scales[(int)rating];
			size = new SizeEntry(rating.ToString(), rating, scaleRatio);
			byRating[(int)rating] = size;
			return size;
		}


		/// <summary>
		/// NotSpecified is refreshed explicitly because Normal owns the byScale slot for ratio 1.
		/// </summary>
		private static void OnSizeChanged()
		{
			FontSizes.UpdateCurrentSize();
			foreach(var entry in byScale.Values)
				entry.UpdateScaledSize();
			NotSpecified.UpdateScaledSize();
		}




		/// <summary>
		/// NotSpecified is created last, so Normal claims the ratio 1 slot first.
		/// </summary>
		static SizeEntry()
		{
			byScale = new Dictionary<float, SizeEntry>(RatingCount);
			byRating = new SizeEntry[RatingCount];

			Smallest = FromRating(lorriRo.FontSizeRating.Smallest);
			Smaller = FromRating(lorriRo.FontSizeRating.Smaller);
			Small = FromRating(lorriRo.FontSizeRating.Small);
			NormalSmall = FromRating(lorriRo.FontSizeRating.NormalSmall);
			Normal = FromRating(lorriRo.FontSizeRating.Normal);
			NormalLarge = FromRating(lorriRo.FontSizeRating.NormalLarge);
			Large = FromRating(lorriRo.FontSizeRating.Large);
			Larger = FromRating(lorriRo.FontSizeRating.Larger);
			Largest = FromRating(lorriRo.FontSizeRating.Largest);
			NotSpecified = FromRating(lorriRo.FontSizeRating.NotSpecified);

			// Ties CurrentSize and ScaledSize to Rating changes, but only once this constructor
			// has run.
			FontSizes.SizeChanged += OnSizeChanged;
		}

	}


	/// <summary>
	/// Index is a position in texts. A default value has Index 0, which is the same as Empty.
	/// </summary>
	public struct InternedKey
	{
		public int Index;



		private const int Capacity = 100;

		private static System.Collections.Generic.Dictionary<string, InternedKey> keys; public static readonly InternedKey Empty;

		public string Text { get { return texts[Index]; } }private static System.Collections.Generic.List<string> texts;



		private InternedKey(int index)
		{
			this.Index = index;
		}
		/// <summary>
		/// Returns a known key silently; a text that is not yet known is interned and logged as an
		/// error.
		/// </summary>
		public static InternedKey Parse(string text)
		{
			InternedKey key;

			if(keys.TryGetValue(text, out key))
				return key;
			key = Intern(text);
			lorriRo.Log.Error(StringTable.Lookup(102354), new object[] { text, key });
			return key;
		}
		/// <summary>
		/// Logs an error when the text is already known; a new text is interned without logging.
		/// </summary>
		public static InternedKey ParseLogged(string text)
		{
			InternedKey key;
			if(!keys.TryGetValue(text, out key))
				return Intern(text);
			lorriRo.Log.Error(StringTable.Lookup(101988), new object[] { text, key });
			return key;
		}
		public static InternedKey ParseQuiet(string text)
		{
			InternedKey key;
			if(!keys.TryGetValue(text, out key))
				return Intern(text);
			return key;
		}
		/// <summary>
		/// The index is the list count before the Add, so it equals the text's position. keys.Add
		/// throws on a null or duplicate text, and the catch then returns Empty for null or empty
		/// text, otherwise the existing key.
		/// </summary>
		internal static InternedKey Intern(string text)
		{
			try
			{
				var key = new FontSizes.InternedKey(texts.Count);
				texts.Add(text);
				keys.Add(text, key);
				return key;

			} catch(Exception)
			{
				var existing = String.IsNullOrEmpty(text) ? Empty : keys[text];

				lorriRo.Log.Critical(StringTable.Lookup(101983), new object[] { text, existing });
				return existing;
			}
		}

		static InternedKey()
		{
			keys = new System.Collections.Generic.Dictionary<string, InternedKey>(Capacity);
			texts = new List<string>(Capacity);

			// This is the first text interned, so Empty gets index 0.
			Empty = ParseLogged(StringTable.Lookup(102141));
		}


	}
}
