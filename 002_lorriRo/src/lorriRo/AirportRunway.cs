/*
 * Models one runway as shared physical data plus two RunwayEndInfo records, and packs that record
 * into a binary stream and back, storing end coordinates as short offsets from the airport
 * location. From the ends it lazily builds a pair of DirectionalRunway objects, one per direction
 * of travel, each with an extended centre line and marks on a 0..1024 scale along that line. Each
 * DirectionalRunway can own a RunwayCandidateResult, which on each Update reads the shared
 * aircraft status and rates proximity, bearing, heading and glide slope. From those ratings it
 * resolves whether the aircraft is approaching, over, departing from or not associated with that
 * runway. Other members turn surface, lighting, marking, obstacle, glide-slope-indicator and ILS
 * codes into display text through StringTable lookups, and Info is a smaller runway summary with
 * its own two binary formats.
 */
using Microsoft.VisualBasic;
using System;

using System.Collections.Generic;

using System.IO;
using System.Text;

namespace lorriRo
{
/// <summary>
/// Each instance owns exactly two end records, created in the constructor and never replaced. The
/// two directional views are built from those ends only on first request and then cached.
/// </summary>
public class AirportRunway
	{
		/// <summary>
		/// Readonly only fixes the reference. Deserialize and other callers still fill in the
		/// fields of this end object after construction.
		/// </summary>
		public readonly AirportRunway.RunwayEndInfo BaseEnd;

		/// <summary>
		/// The opposite end from BaseEnd. CreatePair uses its threshold, or its location when the
		/// threshold is invalid, as the far point of the base direction.
		/// </summary>
		public readonly AirportRunway.RunwayEndInfo ReciprocalEnd;

		public string AirportCode;

		public string RunwayIDPair;

		public Distance Length;

		public Distance Width;

		public Airport.Surface_Type SurfaceType1;

		public Airport.Surface_Type SurfaceType2;

		public Airport.Surface_Condition SurfaceCondition;

		public Airport.Surface_Treatment SurfaceTreatment;

		public string PavementClassification;

		public Airport.Light_Intensity LightIntensity;

		/// <summary>
		/// Serialize does not write this field, so a runway read back by Deserialize has the
		/// default value here.
		/// </summary>
		public int HeadwindRating;

		/// <summary>
		/// Serialize does not write this flag either, so it reads back as false.
		/// </summary>
		public bool IsRunwayEstimated;

		/// <summary>
		/// Stays null until BaseDirection or ReciprocalDirection is first read, and returns to null
		/// after ResetDirectionalRunways. It is always filled together with _reciprocalDirection.
		/// </summary>
		private AirportRunway.DirectionalRunway _baseDirection;

		private AirportRunway.DirectionalRunway _reciprocalDirection;

		/// <summary>
		/// Copied from the static default when the instance is constructed. Changing
		/// DefaultExtendedRunwayLength later does not affect runways that already exist. CreatePair
		/// extends the line by this distance beyond each runway start.
		/// </summary>
		public Distance ExtendedRunwayLength = AirportRunway.DefaultExtendedRunwayLength;

		/// <summary>
		/// Five nautical miles. This value is read only by the instance initializer of
		/// ExtendedRunwayLength.
		/// </summary>
		public static Distance DefaultExtendedRunwayLength = Distance.FromNauticalMiles(5.0);

		/// <summary>
		/// Writes a fixed sequence that Deserialize reads back in exactly the same order, so
		/// adding, removing or reordering a write needs the same change there. Strings go through
		/// BinaryWriter's length-prefixed format, which rejects null, so every string field must be
		/// non-null. A round trip needs airportLoc to equal the Location of the header later passed
		/// to Deserialize, because coordinates are stored only as offsets from it.
		/// </summary>
		public void Serialize(BinaryWriter writer, Coordinate airportLoc)
		{
			writer.Write(this.AirportCode);
			writer.Write(this.RunwayIDPair);
			// The plain cast wraps instead of clamping. A 70000-foot length, for example, is
			// stored as 4464. Info.Serialize clamps instead.
			writer.Write((ushort)this.Length.Feet);
			writer.Write((ushort)this.Width.Feet);
			writer.Write((byte)this.SurfaceType1);
			writer.Write((byte)this.SurfaceType2);
			writer.Write((byte)this.SurfaceCondition);
			writer.Write((byte)this.SurfaceTreatment);
			writer.Write(this.PavementClassification);
			writer.Write((byte)this.LightIntensity);
			writer.Write(this.BaseEnd.ID);
			writer.Write(this.BaseEnd.TrueAlignment);
			writer.Write((byte)this.BaseEnd.ILSType);
			writer.Write((byte)this.BaseEnd.HasRightTraffic);
			writer.Write(this.BaseEnd.MarkingsType);
			writer.Write(this.BaseEnd.MarkingsCondition);
			// Each int end value is narrowed to 16 bits. Values outside -32768..32767 wrap and
			// come back changed.
			writer.Write((short)this.BaseEnd.Elevation);
			writer.Write((short)this.BaseEnd.ThresholdCrossingHeight);
			writer.Write((short)this.BaseEnd.ThresholdLength);
			writer.Write((short)this.BaseEnd.TouchdownElevation);
			writer.Write(this.BaseEnd.VisualGlideSlopeIndicators);
			writer.Write(this.BaseEnd.VisualRangeEquipment);
			writer.Write((byte)this.BaseEnd.HasVisibilityEquipment);
			writer.Write(this.BaseEnd.ApproachLightSystem);
			writer.Write((byte)this.BaseEnd.HasEndIDLights);
			writer.Write((byte)this.BaseEnd.HasCenterlineLights);
			writer.Write((byte)this.BaseEnd.HasTouchdownLights);
			writer.Write(this.BaseEnd.ControllingObjectDescription);
			writer.Write(this.BaseEnd.ControllingObjectMarklighted);
			writer.Write(this.BaseEnd.ControllingObjectCategory);
			writer.Write((short)this.BaseEnd.ControllingObjectClearanceSlope);
			writer.Write((short)this.BaseEnd.ControllingObjectHeight);
			writer.Write((short)this.BaseEnd.ControllingObjectDistanceFromRunway);
			writer.Write((short)this.BaseEnd.ControllingObjectCenterlineOffset);
			writer.Write((short)this.BaseEnd.EndGradient);
			// Each end contributes three coordinates of four bytes each. All are relative to
			// airportLoc, not absolute.
			this.WriteRelativeCoordinate(this.BaseEnd.Location, airportLoc, writer);
			this.WriteRelativeCoordinate(this.BaseEnd.Threshold, airportLoc, writer);
			this.WriteRelativeCoordinate(this.BaseEnd.Touchdown, airportLoc, writer);
			writer.Write(this.ReciprocalEnd.ID);
			writer.Write(this.ReciprocalEnd.TrueAlignment);
			writer.Write((byte)this.ReciprocalEnd.ILSType);
			writer.Write((byte)this.ReciprocalEnd.HasRightTraffic);
			writer.Write(this.ReciprocalEnd.MarkingsType);
			writer.Write(this.ReciprocalEnd.MarkingsCondition);
			writer.Write((short)this.ReciprocalEnd.Elevation);
			writer.Write((short)this.ReciprocalEnd.ThresholdCrossingHeight);
			writer.Write((short)this.ReciprocalEnd.ThresholdLength);
			writer.Write((short)this.ReciprocalEnd.TouchdownElevation);
			writer.Write(this.ReciprocalEnd.VisualGlideSlopeIndicators);
			writer.Write(this.ReciprocalEnd.VisualRangeEquipment);
			writer.Write((byte)this.ReciprocalEnd.HasVisibilityEquipment);
			writer.Write(this.ReciprocalEnd.ApproachLightSystem);
			writer.Write((byte)this.ReciprocalEnd.HasEndIDLights);
			writer.Write((byte)this.ReciprocalEnd.HasCenterlineLights);
			writer.Write((byte)this.ReciprocalEnd.HasTouchdownLights);
			writer.Write(this.ReciprocalEnd.ControllingObjectDescription);
			writer.Write(this.ReciprocalEnd.ControllingObjectMarklighted);
			writer.Write(this.ReciprocalEnd.ControllingObjectCategory);
			writer.Write((short)this.ReciprocalEnd.ControllingObjectClearanceSlope);
			writer.Write((short)this.ReciprocalEnd.ControllingObjectHeight);
			writer.Write((short)this.ReciprocalEnd.ControllingObjectDistanceFromRunway);
			writer.Write((short)this.ReciprocalEnd.ControllingObjectCenterlineOffset);
			writer.Write((short)this.ReciprocalEnd.EndGradient);
			this.WriteRelativeCoordinate(this.ReciprocalEnd.Location, airportLoc, writer);
			this.WriteRelativeCoordinate(this.ReciprocalEnd.Threshold, airportLoc, writer);
			this.WriteRelativeCoordinate(this.ReciprocalEnd.Touchdown, airportLoc, writer);
		}

		/// <summary>
		/// Stores a coordinate as two 16-bit offsets from parent in units of 32 base units. When
		/// either coordinate is null, both offsets are written as -32768, which
		/// ReadRelativeCoordinate treats as null.
		/// </summary>
		private void WriteRelativeCoordinate(Coordinate child, Coordinate parent, BinaryWriter writer)
		{
			if (child.IsNull || parent.IsNull)
			{
				writer.Write((short)(-32768));
				writer.Write((short)(-32768));
			}
			else
			{
				// Subtraction binds tighter than the shift, so the difference is divided by 32
				// with rounding toward negative infinity and then truncated to 16 bits. For
				// example, a difference of 100 base units is stored as 3 and reads back as 96, so
				// up to 31 units are lost. Differences beyond about ±1,048,544 base units wrap.
				short latitudeOffset = (short)(child.Latitude.BaseUnits - parent.Latitude.BaseUnits >> 5);
				short longitudeOffset = (short)(child.Longitude.BaseUnits - parent.Longitude.BaseUnits >> 5);
				writer.Write(latitudeOffset);
				writer.Write(longitudeOffset);
			}
		}

		/// <summary>
		/// Always reads both offsets before any check. This keeps the stream in step even when the
		/// parent is null and the result is discarded.
		/// </summary>
		private static Coordinate ReadRelativeCoordinate(Coordinate parent, BinaryReader reader)
		{
			short latitudeOffset = reader.ReadInt16();
			short longitudeOffset = reader.ReadInt16();
			if (parent.IsNull)
			{
				return Coordinate.Null;
			}
			// A real offset that happened to be -32768 on both axes cannot be told apart from the
			// null marker and reads back as null.
			if (latitudeOffset == -32768 && longitudeOffset == -32768)
			{
				return Coordinate.Null;
			}
			// Shifting left by 5 multiplies by 32, reversing the right shift in
			// WriteRelativeCoordinate apart from the lost low bits.
			return Coordinate.FromBaseUnits(parent.Latitude.BaseUnits + (latitudeOffset << 5), parent.Longitude.BaseUnits + (longitudeOffset << 5));
		}

		/// <summary>
		/// The constructor runs first and creates both end objects. The nested BaseEnd = { ... }
		/// and ReciprocalEnd = { ... } initializers then set fields on those existing objects
		/// instead of creating new ones. Initializer assignments run in textual order, which makes
		/// the reads follow the exact order of the writes in Serialize.
		/// </summary>
		public static AirportRunway Deserialize(Airport.Header airport, BinaryReader reader)
		{
			// Every relative coordinate of both ends is rebuilt from this single header location.
			Coordinate location = airport.Location;
			return new AirportRunway(airport)
			{
				AirportCode = reader.ReadString(),
				RunwayIDPair = reader.ReadString(),
				Length = Distance.FromFeet((int)reader.ReadUInt16()),
				Width = Distance.FromFeet((int)reader.ReadUInt16()),
				SurfaceType1 = (Airport.Surface_Type)reader.ReadByte(),
				SurfaceType2 = (Airport.Surface_Type)reader.ReadByte(),
				SurfaceCondition = (Airport.Surface_Condition)reader.ReadByte(),
				SurfaceTreatment = (Airport.Surface_Treatment)reader.ReadByte(),
				PavementClassification = reader.ReadString(),
				LightIntensity = (Airport.Light_Intensity)reader.ReadByte(),
				BaseEnd =
				{
					ID = reader.ReadString(),
					TrueAlignment = reader.ReadString(),
					ILSType = (Airport.ILS_Type)reader.ReadByte(),
					HasRightTraffic = (Bool3)reader.ReadByte(),
					MarkingsType = reader.ReadString(),
					MarkingsCondition = reader.ReadString(),
					Elevation = (int)reader.ReadInt16(),
					ThresholdCrossingHeight = (int)reader.ReadInt16(),
					ThresholdLength = (int)reader.ReadInt16(),
					TouchdownElevation = (int)reader.ReadInt16(),
					VisualGlideSlopeIndicators = reader.ReadString(),
					VisualRangeEquipment = reader.ReadString(),
					HasVisibilityEquipment = (Bool3)reader.ReadByte(),
					ApproachLightSystem = reader.ReadString(),
					HasEndIDLights = (Bool3)reader.ReadByte(),
					HasCenterlineLights = (Bool3)reader.ReadByte(),
					HasTouchdownLights = (Bool3)reader.ReadByte(),
					ControllingObjectDescription = reader.ReadString(),
					ControllingObjectMarklighted = reader.ReadString(),
					ControllingObjectCategory = reader.ReadString(),
					ControllingObjectClearanceSlope = (int)reader.ReadInt16(),
					ControllingObjectHeight = (int)reader.ReadInt16(),
					ControllingObjectDistanceFromRunway = (int)reader.ReadInt16(),
					ControllingObjectCenterlineOffset = (int)reader.ReadInt16(),
					EndGradient = (int)reader.ReadInt16(),
					Location = AirportRunway.ReadRelativeCoordinate(location, reader),
					Threshold = AirportRunway.ReadRelativeCoordinate(location, reader),
					Touchdown = AirportRunway.ReadRelativeCoordinate(location, reader)
				},
				ReciprocalEnd =
				{
					ID = reader.ReadString(),
					TrueAlignment = reader.ReadString(),
					ILSType = (Airport.ILS_Type)reader.ReadByte(),
					HasRightTraffic = (Bool3)reader.ReadByte(),
					MarkingsType = reader.ReadString(),
					MarkingsCondition = reader.ReadString(),
					Elevation = (int)reader.ReadInt16(),
					ThresholdCrossingHeight = (int)reader.ReadInt16(),
					ThresholdLength = (int)reader.ReadInt16(),
					TouchdownElevation = (int)reader.ReadInt16(),
					VisualGlideSlopeIndicators = reader.ReadString(),
					VisualRangeEquipment = reader.ReadString(),
					HasVisibilityEquipment = (Bool3)reader.ReadByte(),
					ApproachLightSystem = reader.ReadString(),
					HasEndIDLights = (Bool3)reader.ReadByte(),
					HasCenterlineLights = (Bool3)reader.ReadByte(),
					HasTouchdownLights = (Bool3)reader.ReadByte(),
					ControllingObjectDescription = reader.ReadString(),
					ControllingObjectMarklighted = reader.ReadString(),
					ControllingObjectCategory = reader.ReadString(),
					ControllingObjectClearanceSlope = (int)reader.ReadInt16(),
					ControllingObjectHeight = (int)reader.ReadInt16(),
					ControllingObjectDistanceFromRunway = (int)reader.ReadInt16(),
					ControllingObjectCenterlineOffset = (int)reader.ReadInt16(),
					EndGradient = (int)reader.ReadInt16(),
					Location = AirportRunway.ReadRelativeCoordinate(location, reader),
					Threshold = AirportRunway.ReadRelativeCoordinate(location, reader),
					Touchdown = AirportRunway.ReadRelativeCoordinate(location, reader)
				}
			};
		}

		/// <summary>
		/// Both ends get a back-reference to this runway and share the same header.
		/// </summary>
		public AirportRunway(Airport.Header airportInfo)
		{
			this.BaseEnd = new AirportRunway.RunwayEndInfo(this, airportInfo);
			this.ReciprocalEnd = new AirportRunway.RunwayEndInfo(this, airportInfo);
		}

		/// <summary>
		/// Joins the two end IDs with StringTable separators. The IDs are read at call time.
		/// </summary>
		public override string ToString()
		{
			return string.Concat(new string[]
			{
				StringTable.Lookup(23993),
				this.BaseEnd.ID,
				StringTable.Lookup(15395),
				this.ReciprocalEnd.ID,
				StringTable.Lookup(36248)
			});
		}

		/// <summary>
		/// A strict comparison: a runway exactly 100 feet long reports false.
		/// </summary>
		public bool CanBeExtended
		{
			get
			{
				return this.Length.Feet > 100;
			}
		}

		/// <summary>
		/// Must be called after changing end coordinates, Length, Width or ExtendedRunwayLength,
		/// because DirectionalRunway copies those values when it is built. Objects already handed
		/// out, and their candidate results, keep the old geometry.
		/// </summary>
		public void ResetDirectionalRunways()
		{
			this._baseDirection = null;
			this._reciprocalDirection = null;
		}

		/// <summary>
		/// The first read of this property or of ReciprocalDirection builds both directions at
		/// once.
		/// </summary>
		public AirportRunway.DirectionalRunway BaseDirection
		{
			get
            {
                AirportRunway.DirectionalRunway baseDirection = this._baseDirection;
				if (baseDirection == null)
				{
					// Rebuilding both together keeps the pair consistent, since each direction's
					// line calculator is derived from the other.
					this.CreateDirectionalRunways();
				}
				return this._baseDirection;
			}
		}

		public AirportRunway.DirectionalRunway ReciprocalDirection
		{
			get
			{
                AirportRunway.DirectionalRunway reciprocalDirection = this._reciprocalDirection;
				if (reciprocalDirection == null)
				{
					this.CreateDirectionalRunways();
				}
				return this._reciprocalDirection;
			}
		}

		private void CreateDirectionalRunways()
		{
			AirportRunway.DirectionalRunway.CreatePair(this, out this._baseDirection, out this._reciprocalDirection);
		}


        /// <summary>
        /// Maps each named surface type to its own StringTable entry. Values the switch does not
        /// list fall back to the same entry used for Unknown.
        /// </summary>
        private string GetSurfaceTypeAsString(Airport.Surface_Type surfaceType)
        {
            switch (surfaceType)
            {
                case Airport.Surface_Type.Sand:
                    return StringTable.Lookup(9498);
                case Airport.Surface_Type.Water:
                    return StringTable.Lookup(19703);
                case Airport.Surface_Type.Brick:
                    return StringTable.Lookup(19514);
                case Airport.Surface_Type.Macadam:
                    return StringTable.Lookup(19585);
                case Airport.Surface_Type.Asphalt:
                    return StringTable.Lookup(19506);
                case Airport.Surface_Type.Concrete:
                    return StringTable.Lookup(19461);
                case Airport.Surface_Type.Clay:
                    return StringTable.Lookup(19456);
                case Airport.Surface_Type.Gravel:
                    return StringTable.Lookup(19625);
                case Airport.Surface_Type.Ice:
                    return StringTable.Lookup(19632);
                case Airport.Surface_Type.OTHER:
                    return StringTable.Lookup(19593);
                case Airport.Surface_Type.Snow:
                    return StringTable.Lookup(14912);
                case Airport.Surface_Type.Tar:
                    return StringTable.Lookup(19686);
                case Airport.Surface_Type.Treated:
                    return StringTable.Lookup(19690);
                case Airport.Surface_Type.Turf:
                    return StringTable.Lookup(19698);
                case Airport.Surface_Type.Dirt:
                    return StringTable.Lookup(19620);
                case Airport.Surface_Type.LandingMats:
                    return StringTable.Lookup(19636);
                case Airport.Surface_Type.SoftNonPerm:
                    return StringTable.Lookup(19601);
                case Airport.Surface_Type.CompositeMoreThan50PercentPerm:
                    return StringTable.Lookup(19577);
                case Airport.Surface_Type.Unknown:
                    return StringTable.Lookup(44806);
                case Airport.Surface_Type.CompositeLessThan50PercentPerm:
                    return StringTable.Lookup(19470);
            }
            return StringTable.Lookup(44806);
        }

		/// <summary>
		/// The second surface is appended only when it differs from the first and its underlying
		/// value is non-zero. For example, Asphalt with Asphalt, or Asphalt with a zero second
		/// type, gives the asphalt text alone.
		/// </summary>
		public string RunwayTypeText
		{
			get
			{
				string text = this.GetSurfaceTypeAsString(this.SurfaceType1);
				if (this.SurfaceType2 != this.SurfaceType1 && (byte)this.SurfaceType2 != 0)
				{
					text = text + StringTable.Lookup(61571) + this.GetSurfaceTypeAsString(this.SurfaceType2);
				}
				return text;
			}
		}

		/// <summary>
		/// Any intensity outside the five named cases returns the same entry that
		/// GetSurfaceTypeAsString uses for Unknown.
		/// </summary>
		public string EdgeLightingText
		{
			get
			{
				switch (this.LightIntensity)
				{
				case Airport.Light_Intensity.HIGH:
                    return StringTable.Lookup(19709); 
                case Airport.Light_Intensity.MED:
                    return StringTable.Lookup(19674);
                case Airport.Light_Intensity.LOW:
                    return StringTable.Lookup(19660);
				case Airport.Light_Intensity.NSTD:
                    return StringTable.Lookup(20267);
				case Airport.Light_Intensity.NONE:
                    return StringTable.Lookup(41404);
				}
                return StringTable.Lookup(44806);
			}
		}

		/// <summary>
		/// Only Good, Fair and Poor have their own text. Every other condition gets the shared
		/// unknown entry.
		/// </summary>
		public string RunwayConditionText
		{
			get
			{
				switch (this.SurfaceCondition)
				{
				case Airport.Surface_Condition.Good:
                    return StringTable.Lookup(20285);
				case Airport.Surface_Condition.Fair:
                    return StringTable.Lookup(20280);
				case Airport.Surface_Condition.Poor:
                    return StringTable.Lookup(20226);
				}
                return StringTable.Lookup(44806);
			}
		}

		/// <summary>
		/// Compares the lower-cased ID with eight StringTable entries and returns a bearing in
		/// 45-degree steps from 0 to 315. Any other ID returns defaultBrg unchanged.
		/// </summary>
		private static Angle GuessBrgFromRunwayID(string runwayID, Angle defaultBrg)
		{
            string proccessedreciprocalEndID = runwayID.ToLower();
			if (proccessedreciprocalEndID == StringTable.Lookup(20235))
			{
				return Angle.FromDegrees(0.0);
			}
			if (proccessedreciprocalEndID == StringTable.Lookup(20239))
			{
				return Angle.FromDegrees(45.0);
			}
			if (proccessedreciprocalEndID == StringTable.Lookup(20231))
			{
				return Angle.FromDegrees(90.0);
			}
			if (proccessedreciprocalEndID == StringTable.Lookup(20242))
			{
				return Angle.FromDegrees(135.0);
			}
			if (proccessedreciprocalEndID == StringTable.Lookup(20237))
			{
				return Angle.FromDegrees(180.0);
			}
			if (proccessedreciprocalEndID == StringTable.Lookup(20248))
			{
				return Angle.FromDegrees(225.0);
			}
			if (proccessedreciprocalEndID == StringTable.Lookup(20233))
			{
				return Angle.FromDegrees(270.0);
			}
			if (proccessedreciprocalEndID == StringTable.Lookup(20245))
			{
				return Angle.FromDegrees(315.0);
			}
			return defaultBrg;
		}

		/// <summary>
		/// Places two points half the runway length on either side of centerPoint, along a true
		/// bearing derived from the end ID. The point on the ID's own bearing is returned as
		/// baseEnd, and the point on the bearing plus 180 degrees as reciprocalEnd.
		/// </summary>
		public static void GuessRunwayEndPoints(Coordinate centerPoint, string reciprocalEndID, Distance length, out Coordinate baseEnd, out Coordinate reciprocalEnd, bool ignoreMagVar)
		{
			Angle angle;
			if (ignoreMagVar)
			{
				angle = Angle.Zero;
			}
			else
			{
				// Magnetic variation at the centre point is added to the ID's bearing, converting
				// the magnetic runway number into a true bearing.
				angle = Utilities.Geo.Variation(centerPoint);
			}
			// Conversion.Val reads only the leading numeric part of the string, so "09L" gives 9,
			// which becomes a 90-degree bearing. An ID with no leading digits gives 0.
			Angle angle2 = Angle.FromDegrees(Conversion.Val(reciprocalEndID) * 10.0);
			// Only an exactly zero bearing tries the name-based lookup. If that lookup also fails,
			// the zero bearing is kept.
			if (angle2._BaseUnits == 0)
			{
				angle2 = AirportRunway.GuessBrgFromRunwayID(reciprocalEndID, angle2);
			}
			// An invalid variation from the geo lookup is treated as zero rather than added.
			if (!angle.IsValid)
			{
				angle = Angle.Zero;
			}
			angle2 = angle2 + angle;
			angle2.Normalize();
			// Integer halving: a 5001-foot runway places each point 2500 feet from the centre.
			Distance distance = Distance.FromFeet(length.Feet / 2);
            baseEnd = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(centerPoint, distance, angle2);
            angle2.Degrees += 180;
            reciprocalEnd = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(centerPoint, distance, angle2);
		}

		/// <summary>
		/// Only the listed types map to Soft, Water, Frozen or the unknown class. Every other type,
		/// including Asphalt, Concrete, Brick, Macadam, Tar, Treated, LandingMats and OTHER, falls
		/// through to Hard.
		/// </summary>
		public static Airport.Surface_Class GetRunwaySurfaceClass(Airport.Surface_Type st)
		{
			switch (st)
			{
			case Airport.Surface_Type.Gravel:
			case Airport.Surface_Type.Turf:
			case Airport.Surface_Type.Dirt:
			case Airport.Surface_Type.SoftNonPerm:
			case Airport.Surface_Type.CompositeMoreThan50PercentPerm:
			case Airport.Surface_Type.CompositeLessThan50PercentPerm:
			case Airport.Surface_Type.Clay:
			case Airport.Surface_Type.Sand:
				return Airport.Surface_Class.Soft;
			case Airport.Surface_Type.Water:
				return Airport.Surface_Class.Water;
			case Airport.Surface_Type.Snow:
			case Airport.Surface_Type.Ice:
				return Airport.Surface_Class.Frozen;
			case Airport.Surface_Type.Unknown:
				return Airport.Surface_Class._Uknown;
			default:
				return Airport.Surface_Class.Hard;
			}
		}

		/// <summary>
		/// Wraps a distance and sorts it into one of eight length buckets, using a static table of
		/// inclusive upper bounds in feet.
		/// </summary>
		public struct RunwayLength
		{
			/// <summary>
			/// The numeric values 0 to 7 are used directly as indexes into _values and
			/// _descriptions, so the order must match both tables.
			/// </summary>
			public enum Category : byte
			{
				Shortest,
				Shorter,
				Short,
				Medium,
				Long,
				Longer,
				EvenLonger,
				Longest
			}

			public Distance Value;

			/// <summary>
			/// Inclusive upper bounds, one per category, in the same order as Category. The last
			/// bound is only a cap and is never compared in ToCategory.
			/// </summary>
			private static readonly AirportRunway.RunwayLength[] _values;

			private static string[] _descriptions;

			public RunwayLength(Distance val)
			{
				this.Value = val;
			}

			public override string ToString()
			{
				return StringTable.Lookup(20251) + this.Value.Feet + StringTable.Lookup(20330);
			}

			/// <summary>
			/// Returns the first of the first seven buckets whose upper bound is at least the
			/// value, compared in quarter feet. For example, 1500 feet passes 799 and 1199 and
			/// stops at 1999, giving Short. Exactly 1199 gives Shorter. Zero or negative values
			/// give Shortest, and anything above 7999 feet gives Longest.
			/// </summary>
			public AirportRunway.RunwayLength.Category ToCategory()
			{
				int i = 0;
				AirportRunway.RunwayLength runwayLength;
				while (i < 7)
				{
					int quarterFeet = this.Value.QuarterFeet;
					runwayLength = AirportRunway.RunwayLength._values[i];
					if (quarterFeet <= runwayLength.Value.QuarterFeet)
					{
						return (AirportRunway.RunwayLength.Category)((byte)i);
					}
					i++;
				}
				return AirportRunway.RunwayLength.Category.Longest;
			}

			/// <summary>
			/// Returns the bucket's upper bound, not a typical length. A category value outside
			/// 0..7 indexes past the array and throws.
			/// </summary>
			public static AirportRunway.RunwayLength FromCategory(AirportRunway.RunwayLength.Category category)
			{
                int index = (int)category;
				return AirportRunway.RunwayLength._values[index];
			}

			/// <summary>
			/// Builds the table and a matching text range for each bucket. Each range starts one
			/// foot above the previous bound, giving 0..799, then 800..1199, and so on up to the
			/// cap, with StringTable separators between the numbers.
			/// </summary>
			static RunwayLength()
			{
				AirportRunway.RunwayLength._values = new AirportRunway.RunwayLength[]
				{
					new AirportRunway.RunwayLength(Distance.FromFeet(799)),
					new AirportRunway.RunwayLength(Distance.FromFeet(1199)),
					new AirportRunway.RunwayLength(Distance.FromFeet(1999)),
					new AirportRunway.RunwayLength(Distance.FromFeet(2999)),
					new AirportRunway.RunwayLength(Distance.FromFeet(4499)),
					new AirportRunway.RunwayLength(Distance.FromFeet(5999)),
					new AirportRunway.RunwayLength(Distance.FromFeet(7999)),
					new AirportRunway.RunwayLength(Distance.FromFeet(9999999))
				};
				AirportRunway.RunwayLength._descriptions = new string[8];
				int minFeet = 0;
				for (int i = 0; i < 8; i++)
				{
                    int feet = AirportRunway.RunwayLength._values[i].Value.Feet;
					AirportRunway.RunwayLength._descriptions[i] = minFeet.ToString() + StringTable.Lookup(20334) + feet.ToString() + StringTable.Lookup(20339);
					// The next range starts one foot past this bound, so the ranges do not
					// overlap.
					minFeet = feet + 1;
				}
			}

			/// <summary>
			/// Returns the text range built in the static constructor for the given bucket, using
			/// the same index rule as FromCategory.
			/// </summary>
			public static string GetCategoryDesccription(AirportRunway.RunwayLength.Category category)
			{
                int index = (int)category;
				return AirportRunway.RunwayLength._descriptions[index];
			}
		}

		/// <summary>
		/// Holds the evaluation state of one DirectionalRunway against the current aircraft. Each
		/// Update recomputes the ratings and resolves a CandidatePhase. Rating fields double as
		/// "already computed" flags: UpdateAlignmentsAndProximity sets them to _Undefined, and each
		/// Update* helper skips work when its rating is already set.
		/// </summary>
		public class RunwayCandidateResult
		{
			/// <summary>
			/// TooFar is 0 and _Undefined is -1, so a single "rating &lt;= 0" test rejects both a
			/// distant aircraft and a rating that was never computed.
			/// </summary>
			public enum ProximityRating : int
			{
				_Undefined = -1,
				TooFar = 0,
				Far = 1,
				Medium = 2,
				Near = 4,
				Nearest = 8
			}

			/// <summary>
			/// Ratings are compared with &lt; and &gt;, so the numeric order from Worst (0) to Best
			/// (8) is significant. _Undefined (-1) ranks below every real rating.
			/// </summary>
			public enum AlignmentRating : int
			{
				_Undefined = -1,
				Worst = 0,
				Bad = 1,
				Medium = 2,
				Good = 4,
				Best = 8
			}

			/// <summary>
			/// IsCandidate treats only values above NotAssociated (Approaching, Overtop and
			/// Departing) as candidates, so the declaration order matters.
			/// </summary>
			public enum CandidatePhase : int
			{
				Unknown,
				NotAssociated,
				Approaching,
				Overtop,
				Departing
			}

			public struct ProximityResults
			{
				public AirportRunway.RunwayCandidateResult.ProximityRating Rating;

				public Distance DistanceFromThreshold;

				public bool IsGettingCloser;

				public Distance PreviousDistance;

				public static Distance FarDistanceThreshold;

				public static Distance MediumDistanceThreshold;

				public static Distance NearDistanceThreshold;

				public static Distance NearestDistanceThreshold;

				public override string ToString()
				{
					return string.Concat(new object[]
					{
						StringTable.Lookup(20434),
						this.DistanceFromThreshold,
						StringTable.Lookup(50548),
						this.Rating,
						StringTable.Lookup(36248)
					});
				}

				/// <summary>
				/// IsGettingCloser compares with the stored distance before it is overwritten. On
				/// the first call that stored distance is the struct default. The bands are: above
				/// 10 nm TooFar, above 2 nm Far, above 1 nm Medium, above 0.5 nm Near, otherwise
				/// Nearest. For example, 1.5 nm and exactly 2 nm both give Medium, because the
				/// comparisons are strict.
				/// </summary>
				public void Update(Distance newDistance)
				{
					this.IsGettingCloser = (newDistance < this.DistanceFromThreshold);
					this.PreviousDistance = this.DistanceFromThreshold;
					this.DistanceFromThreshold = newDistance;

					if(this.DistanceFromThreshold > ProximityResults.FarDistanceThreshold)
                    {
						this.Rating = AirportRunway.RunwayCandidateResult.ProximityRating.TooFar;
					}
					else if(this.DistanceFromThreshold > ProximityResults.MediumDistanceThreshold)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.ProximityRating.Far;
					}
					else if(this.DistanceFromThreshold > ProximityResults.NearDistanceThreshold)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.ProximityRating.Medium;
					}
					else if(this.DistanceFromThreshold > ProximityResults.NearestDistanceThreshold)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.ProximityRating.Near;
					}else
                    {
						this.Rating = AirportRunway.RunwayCandidateResult.ProximityRating.Nearest;
					}

				}

				static ProximityResults()
				{
					ProximityResults.FarDistanceThreshold = Distance.FromNauticalMiles(10.0);
					ProximityResults.MediumDistanceThreshold = Distance.FromNauticalMiles(2.0);
					ProximityResults.NearDistanceThreshold = Distance.FromNauticalMiles(1.0);
					ProximityResults.NearestDistanceThreshold = Distance.FromNauticalMiles(0.5);
				}
			}

			/// <summary>
			/// Rates how closely the aircraft lies on the runway's extended axis. It uses a
			/// Scalar14 ratio (16384 means 1.0) and, when that ratio is good enough, the bearing
			/// from the aircraft to ExtendedAngleApex.
			/// </summary>
			public struct BearingAlignmentResults
			{
				public AirportRunway.RunwayCandidateResult.AlignmentRating Rating;

				public IntegerFloats.Scalar14 Alignment;

				public Angle Skew;

				public bool IsImproving;

				public IntegerFloats.Scalar14 PreviousAlignment;

				public static IntegerFloats.Scalar14 LowBearingAlignmentThreshold;

				public static IntegerFloats.Scalar14 MediumBearingAlignmentThreshold;

				public static IntegerFloats.Scalar14 HighBearingAlignmentThreshold;

				public static Angle GoodBearingSkewThreshold;

				public static Angle BestBearingSkewThreshold;

				public override string ToString()
				{
					return string.Concat(new object[]
					{
						StringTable.Lookup(20450),
						this.Skew,
						StringTable.Lookup(50548),
						this.Rating,
						StringTable.Lookup(36248)
					});
				}

				/// <summary>
				/// IsImproving is true when the alignment ratio rose since the last call. At or
				/// below LowBearingAlignmentThreshold no bearing is computed: the rating is Bad and
				/// Skew is fixed at 30 degrees. Otherwise Skew is the absolute difference between
				/// the bearing to the apex and runway course: under 3.5 degrees is Best, under 7 is
				/// Good, and anything else is Medium. Worst is never produced here.
				/// </summary>
				public void Update(IntegerFloats.Scalar14 newAlignment, Coordinate airplaneLoc, Coordinate runwayApex, Angle runwayCourse)
				{
					int units = newAlignment._Units - this.Alignment._Units;
					this.PreviousAlignment = this.Alignment;
					this.Alignment = newAlignment;
					this.IsImproving = (units > 0);

					if (this.Alignment._Units <= BearingAlignmentResults.LowBearingAlignmentThreshold._Units)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Bad;
						this.Skew = Angle.FromDegrees(30.0);
					}
					else
					{
                        // Only the bearing from the aircraft to the apex is used. The distance
                        // out-parameter is discarded.
                        Utilities.Geo.FindDistanceCourse(airplaneLoc, runwayApex, out Distance cd, out Angle brg);
                        this.Skew = brg - runwayCourse;
						this.Skew.Normalize();
						// The normalised difference is made non-negative by flipping the sign, so
						// a skew to the left and one to the right rate the same.
						if (this.Skew < Angle.Zero)
						{
							this.Skew._BaseUnits = this.Skew._BaseUnits * -1;
						}
						if (this.Skew < AirportRunway.RunwayCandidateResult.BearingAlignmentResults.BestBearingSkewThreshold)
						{
							this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Best;
						}
						else if (this.Skew < AirportRunway.RunwayCandidateResult.BearingAlignmentResults.GoodBearingSkewThreshold)
						{
							this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Good;
						}
						else
						{
							this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Medium;
						}
					}
				}

				/// <summary>
				/// 0.8660254 is the cosine of 30 degrees, which matches the 30-degree Skew assigned
				/// when the ratio falls at or below this threshold.
				/// </summary>
				static BearingAlignmentResults()
				{
					IntegerFloats.Scalar14 scalar = new IntegerFloats.Scalar14();
					scalar.Value = 0.8660254;
					AirportRunway.RunwayCandidateResult.BearingAlignmentResults.LowBearingAlignmentThreshold = scalar;
					IntegerFloats.Scalar14 scalar2 = new IntegerFloats.Scalar14();
					scalar2.Value = 0.98;
					AirportRunway.RunwayCandidateResult.BearingAlignmentResults.MediumBearingAlignmentThreshold = scalar2;
					IntegerFloats.Scalar14 scalar3 = new IntegerFloats.Scalar14();
					scalar3.Value = 0.99;
					AirportRunway.RunwayCandidateResult.BearingAlignmentResults.HighBearingAlignmentThreshold = scalar3;
					AirportRunway.RunwayCandidateResult.BearingAlignmentResults.GoodBearingSkewThreshold = Angle.FromDegrees(7.0);
					AirportRunway.RunwayCandidateResult.BearingAlignmentResults.BestBearingSkewThreshold = Angle.FromDegrees(3.5);
				}
			}

			/// <summary>
			/// Compares the aircraft's current glide slope with the slope needed to reach the far
			/// runway end. Both are Scalar10 values, where 1024 means 1.0.
			/// </summary>
			public struct GlideSlopeAlignmentResults
			{
				public AirportRunway.RunwayCandidateResult.AlignmentRating Rating;

				public IntegerFloats.Scalar10 CurrentGlideSlope;

				public IntegerFloats.Scalar10 GlideSlopeRequiredForRunwayEnd;

				public IntegerFloats.Scalar10 Skew;

				public IntegerFloats.Scalar10 PreviousSkew;

				public bool IsImproving;

				public static IntegerFloats.Scalar10 HighGlideSlopeSkewThreshold;

				public static IntegerFloats.Scalar10 MediumGlideSlopeSkewThreshold;

				public static IntegerFloats.Scalar10 LowGlideSlopeSkewThreshold;

				public static IntegerFloats.Scalar10 LowestGlideSlopeSkewThreshold;

				public static IntegerFloats.Scalar10 MaxGlideAngleToRunwayEnd;

				public override string ToString()
				{
					return string.Concat(new object[]
					{
						StringTable.Lookup(20468),
						this.Skew,
						StringTable.Lookup(50548),
						this.Rating,
						StringTable.Lookup(36248)
					});
				}

				/// <summary>
				/// Skew is the current slope minus the required slope, floored at zero. A path at
				/// or below the required slope therefore rates Best. Above 0.1 the rating is Worst,
				/// above 0.07 Bad, above 0.05 Medium, above 0.035 Good, and otherwise Best. For
				/// example, a required slope of -80 units with a level aircraft (0) gives a skew of
				/// 80 units, which rates Bad.
				/// </summary>
				public void Update(IntegerFloats.Scalar10 currentSlideSlope, IntegerFloats.Scalar10 glideSlopeToRunwayEnd)
				{
					this.CurrentGlideSlope = currentSlideSlope;
					this.GlideSlopeRequiredForRunwayEnd = glideSlopeToRunwayEnd;
					IntegerFloats.Scalar10 scalar = new IntegerFloats.Scalar10();
					scalar._Units = currentSlideSlope._Units - glideSlopeToRunwayEnd._Units;
					if (scalar._Units < 0)
					{
						scalar._Units = 0;
					}
					// This compares with PreviousSkew before it is replaced on the next line. That
					// is the value stored by the prior call, not the Skew set by the prior call.
					this.IsImproving = (scalar._Units < this.PreviousSkew._Units);
					this.PreviousSkew = this.Skew;
					this.Skew = scalar;
					if (this.Skew._Units > AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults.HighGlideSlopeSkewThreshold._Units)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Worst;
						return;
					}
					if (this.Skew._Units > AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults.MediumGlideSlopeSkewThreshold._Units)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Bad;
						return;
					}
					if (this.Skew._Units > AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults.LowGlideSlopeSkewThreshold._Units)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Medium;
						return;
					}
					if (this.Skew._Units > AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults.LowestGlideSlopeSkewThreshold._Units)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Good;
						return;
					}
					this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Best;
				}

				static GlideSlopeAlignmentResults()
				{
					IntegerFloats.Scalar10 scalar = new IntegerFloats.Scalar10();
					scalar.Value = 0.1;
					AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults.HighGlideSlopeSkewThreshold = scalar;
					IntegerFloats.Scalar10 scalar2 = new IntegerFloats.Scalar10();
					scalar2.Value = 0.07;
					AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults.MediumGlideSlopeSkewThreshold = scalar2;
					IntegerFloats.Scalar10 scalar3 = new IntegerFloats.Scalar10();
					scalar3.Value = 0.05;
					AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults.LowGlideSlopeSkewThreshold = scalar3;
					IntegerFloats.Scalar10 scalar4 = new IntegerFloats.Scalar10();
					scalar4.Value = 0.035;
					AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults.LowestGlideSlopeSkewThreshold = scalar4;
					IntegerFloats.Scalar10 scalar5 = new IntegerFloats.Scalar10();
					scalar5.Value = 0.12;
					AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults.MaxGlideAngleToRunwayEnd = scalar5;
				}
			}

			/// <summary>
			/// Rates how far an angle lies from a runway direction. Both the landing and takeoff
			/// ratings of a candidate use this struct, and callers pass a non-negative skew.
			/// </summary>
			public struct HeadingAlignmentResults
			{
				public AirportRunway.RunwayCandidateResult.AlignmentRating Rating;

				public Angle Skew;

				public Angle PreviousSkew;

				public bool IsImproving;

				public static Angle HighHeadingSkewThreshold;

				public static Angle MediumHeadingSkewThreshold;

				public static Angle LowHeadingSkewThreshold;

				public static Angle LowestHeadingSkewThreshold;

				public override string ToString()
				{
					return string.Concat(new object[]
					{
						StringTable.Lookup(20416),
						this.Skew,
						StringTable.Lookup(50548),
						this.Rating,
						StringTable.Lookup(36248)
					});
				}

				/// <summary>
				/// Bands use strict comparisons: above 25 degrees is Worst, above 15 Bad, above 10
				/// Medium, above 5 Good, and otherwise Best. For example, 12 degrees gives Medium
				/// and exactly 10 gives Good. IsImproving is true when the skew shrank since the
				/// last call.
				/// </summary>
				public void Update(Angle newSkew)
				{
					Angle angle = Angle.FromBaseUnits(newSkew.BaseUnits - this.Skew.BaseUnits);
					this.IsImproving = (angle.BaseUnits < 0);
					this.PreviousSkew = this.Skew;
					this.Skew = newSkew;
					if (this.Skew > AirportRunway.RunwayCandidateResult.HeadingAlignmentResults.HighHeadingSkewThreshold)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Worst;
						return;
					}
					if (this.Skew > AirportRunway.RunwayCandidateResult.HeadingAlignmentResults.MediumHeadingSkewThreshold)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Bad;
						return;
					}
					if (this.Skew > AirportRunway.RunwayCandidateResult.HeadingAlignmentResults.LowHeadingSkewThreshold)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Medium;
						return;
					}
					if (this.Skew > AirportRunway.RunwayCandidateResult.HeadingAlignmentResults.LowestHeadingSkewThreshold)
					{
						this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Good;
						return;
					}
					this.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Best;
				}

				static HeadingAlignmentResults()
				{
					AirportRunway.RunwayCandidateResult.HeadingAlignmentResults.HighHeadingSkewThreshold = Angle.FromDegrees(25.0);
					AirportRunway.RunwayCandidateResult.HeadingAlignmentResults.MediumHeadingSkewThreshold = Angle.FromDegrees(15.0);
					AirportRunway.RunwayCandidateResult.HeadingAlignmentResults.LowHeadingSkewThreshold = Angle.FromDegrees(10.0);
					AirportRunway.RunwayCandidateResult.HeadingAlignmentResults.LowestHeadingSkewThreshold = Angle.FromDegrees(5.0);
				}
			}

			/// <summary>
			/// The directional runway this result belongs to. All geometry (normalized marks, start
			/// location, apex, half width) is read from it.
			/// </summary>
			public readonly AirportRunway.DirectionalRunway Runway;

			public AirportRunway.RunwayCandidateResult.CandidatePhase ResolvedPhase;

			public AirportRunway.RunwayCandidateResult.CandidatePhase PreviousPhase;

			/// <summary>
			/// Starting at the minimum time means any later expiration threshold passed to Update
			/// resets the phase to Unknown on the first call.
			/// </summary>
			public Time TimeOfLastUpdate = Time.MinimumValue;

			public bool WasResolutionChangedOnLastUpdate;

			public static Time ExpirationInterval;

			/// <summary>
			/// Aircraft altitude in feet minus the elevation of the starting end. Positive values
			/// mean the aircraft is above that end.
			/// </summary>
			public Altitude RelativeAltitude;

            private Coordinate _extendedCandidateProjection;

			/// <summary>
			/// Squared lateral distance, in coordinate base units, from the aircraft to its
			/// projection on the extended line. The value -1 marks it as not yet computed for this
			/// pass.
			/// </summary>
			private long _extendedCandidateDistanceSquared;

			private Distance _updatedCandidateDistance;

			/// <summary>
			/// Where the aircraft's projection falls along the extended line. It is compared with
			/// the runway's normalized start, end and visual marks, which CreatePair places on a
			/// 0..1024 scale.
			/// </summary>
			private IntegerFloats.Scalar10 _normalizedDistanceToPathProjection;

            /// <summary>
            /// Set by UpdateProximity as the distance from the projection point back to the runway
            /// start. It is positive while the projection lies before the start.
            /// </summary>
            private Distance _distanceAlongExtendedCandidateRunway;

            /// <summary>
            /// Refreshed from AppState at the start of every UpdateAlignmentsAndProximity, so all
            /// ratings in one pass use the same snapshot.
            /// </summary>
            public lorriRo.Data.AircraftState _airplane = AppState.AircraftStatus;

			public AirportRunway.RunwayCandidateResult.ProximityResults Proximity;

			public AirportRunway.RunwayCandidateResult.BearingAlignmentResults BearingAlignment;

			public AirportRunway.RunwayCandidateResult.GlideSlopeAlignmentResults GlideSlopeAlignment;

			public AirportRunway.RunwayCandidateResult.HeadingAlignmentResults LandingHeadingAlignment;

			/// <summary>
			/// Scored against the opposite direction only when the landing heading rates Worst.
			/// Otherwise it is forced to Worst.
			/// </summary>
			public AirportRunway.RunwayCandidateResult.HeadingAlignmentResults TakeoffHeadingAlignment;

			public static Distance DistanceFromPathToleranceOverRunway;

			/// <summary>
			/// Squared limit in coordinate base units on the lateral offset once the projection is
			/// past the runway start. AdjustThresholds derives it from
			/// DistanceFromPathToleranceOverRunway.
			/// </summary>
			public static long MaxDistanceFromPathOvertopRunway_UnitsSquared;

			/// <summary>
			/// Twice the overtop squared limit, so the allowed lateral distance between the visual
			/// start and the runway start is about 1.41 times wider.
			/// </summary>
			public static long MaxDistanceFromPathAtRunwayEnd_UnitsSquared;

			public static Distance MaxCandidateDistance;

			public RunwayCandidateResult(AirportRunway.DirectionalRunway runway)
			{
				this.Runway = runway;
			}

			public override string ToString()
			{
				return string.Concat(new object[]
				{
					StringTable.Lookup(20342),
					this.Runway.ToString(),
					StringTable.Lookup(20291),
					this.Proximity.Rating,
					StringTable.Lookup(36245),
					this.BearingAlignment.Rating,
					StringTable.Lookup(36245),
					this.TakeoffHeadingAlignment.Rating,
					StringTable.Lookup(61571),
					this.LandingHeadingAlignment.Rating,
					StringTable.Lookup(36245),
					this.GlideSlopeAlignment.Rating,
					StringTable.Lookup(36248)
				});
			}

			/// <summary>
			/// True only for Approaching, Overtop and Departing, whose values are above
			/// NotAssociated.
			/// </summary>
			public bool IsCandidate
			{
				get
				{
					return (int)this.ResolvedPhase > 1;
				}
			}

			/// <summary>
			/// If the last update happened before expirationThreshold, the phase is reset to
			/// Unknown first. The phase is then re-evaluated, and when the result is a candidate
			/// and WasResolutionChangedOnLastUpdate is set, ValidatePhase re-checks it. The return
			/// value reports whether this runway is still a candidate.
			/// </summary>
			public bool Update(Time expirationThreshold)
			{
				if (expirationThreshold > this.TimeOfLastUpdate)
				{
					this.SetResolution(AirportRunway.RunwayCandidateResult.CandidatePhase.Unknown);
				}
				if (this.UpdateAlignmentsAndProximity() && this.WasResolutionChangedOnLastUpdate)
				{
					this.ValidatePhase();
				}
				this.TimeOfLastUpdate = Time.ApplicationTime;
				return this.IsCandidate;
			}

			/// <summary>
			/// Re-evaluates up to three more times, recording each phase that stays a candidate. If
			/// any pass yields a non-candidate, the loop stops and that phase stands. If all three
			/// passes remain candidates, the recorded phases are logged and the phase is reset to
			/// Unknown.
			/// </summary>
			private void ValidatePhase()
			{
				int retry = 0;
				List<AirportRunway.RunwayCandidateResult.CandidatePhase> list = new List<AirportRunway.RunwayCandidateResult.CandidatePhase>();
				bool isCandidate = true;
				list.Add(this.PreviousPhase);
				list.Add(this.ResolvedPhase);
				// Each pass calls UpdateAlignmentsAndProximity, which clears every rating first,
				// so every pass recomputes from a fresh aircraft snapshot rather than reusing
				// cached ratings.
				while (isCandidate && retry < 3)
				{
					isCandidate = this.UpdateAlignmentsAndProximity();
					if (isCandidate)
					{
						list.Add(this.ResolvedPhase);
					}
					retry++;
				}
				if (isCandidate)
				{
					// The list always has at least three entries here, because the loop added one
					// on each pass where the isCandidate stayed true.
					Log.WarnLimited(StringTable.Lookup(20304), new object[]
					{
						list[0],
						list[1],
						list[2]
					});
					// Unknown is not a candidate, so after this reset Update returns false.
					this.SetResolution(AirportRunway.RunwayCandidateResult.CandidatePhase.Unknown);
				}
			}

			/// <summary>
			/// Runs one full evaluation. It clears every rating and the squared distance so the
			/// lazy helpers recompute. It then reads the aircraft, derives relative altitude and
			/// the projection onto the extended line, measures the lateral offset and resolves a
			/// phase. The order matters: UpdatePhase and its helpers read the projection and
			/// squared distance set just before them.
			/// </summary>
			private bool UpdateAlignmentsAndProximity()
			{
				this.Proximity.Rating = AirportRunway.RunwayCandidateResult.ProximityRating._Undefined;
				this.BearingAlignment.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating._Undefined;
				this.LandingHeadingAlignment.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating._Undefined;
				this.TakeoffHeadingAlignment.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating._Undefined;
				this.GlideSlopeAlignment.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating._Undefined;
				this._extendedCandidateDistanceSquared = -1L;
				this._airplane = AppState.AircraftStatus;
				this.RelativeAltitude = Altitude.FromFeet(this._airplane.Altitude.Feet - this.Runway.StartingEnd.Elevation);
				// The same call returns the normalized along-line position and fills
				// _extendedCandidateProjection, which CalculateExtendedCandidateDistance reads
				// next.
				this._normalizedDistanceToPathProjection = this.Runway.DFL.FindNormalizedDistanceFromStartLocation(this._airplane.Location, out this._extendedCandidateProjection);
				this.CalculateExtendedCandidateDistance();
				AirportRunway.RunwayCandidateResult.CandidatePhase candidatePhase = this.UpdatePhase();
				if (candidatePhase != this.ResolvedPhase)
				{
					this.SetResolution(candidatePhase);
				}
				this.TimeOfLastUpdate = Time.ApplicationTime;
				return this.IsCandidate;
			}

            /// <summary>
            /// The while runs at most one pass and acts as an if. A projection before the visual
            /// start goes to the approach-side checks. A projection at or past the runway end is
            /// NotAssociated. Anything between those two is checked as flying over the runway.
            /// </summary>
            private AirportRunway.RunwayCandidateResult.CandidatePhase UpdatePhase()
			{
				int units = this._normalizedDistanceToPathProjection._Units;
				int units2 = this.Runway.NormalizedDistanceToRunwayVisualStart._Units;
				while (units >= units2)
				{
                    if (this._normalizedDistanceToPathProjection._Units >= this.Runway.NormalizedDistanceToRunwayEnd._Units)
                    {
                        return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
                    }
                    return this.UpdateAboveRunwayPhase(); 
				}
				return this.UpdateUnderRunwayPhase();
			}

			/// <summary>
			/// Used when the projection is between the visual start and the runway end. A lateral
			/// offset beyond the wider end limit rejects the runway. Past the runway start, the
			/// tighter overtop limit applies instead. Bearing, glide slope and proximity are then
			/// preset, so the lazy helpers skip them, and only the heading decides the phase.
			/// </summary>
			private AirportRunway.RunwayCandidateResult.CandidatePhase UpdateAboveRunwayPhase()
			{
				if (this._extendedCandidateDistanceSquared > AirportRunway.RunwayCandidateResult.MaxDistanceFromPathAtRunwayEnd_UnitsSquared)
				{
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
				}
				if (this._normalizedDistanceToPathProjection._Units > this.Runway.NormalizedDistanceToRunwayStart._Units && this._extendedCandidateDistanceSquared > AirportRunway.RunwayCandidateResult.MaxDistanceFromPathOvertopRunway_UnitsSquared)
				{
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
				}
                this.BearingAlignment.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Good;
				this.GlideSlopeAlignment.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Good;
				this.Proximity.Rating = AirportRunway.RunwayCandidateResult.ProximityRating.Nearest;
                this.UpdateLandingHeadingAlignment();
				// Zero is Worst. Both ratings at Worst means the course matches neither direction
				// of this runway.
				if ((int)this.LandingHeadingAlignment.Rating == 0 && (int)this.TakeoffHeadingAlignment.Rating == 0)
				{
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
				}
                // During a low takeoff, a landing heading rated better than Worst means the
                // aircraft is pointing this way, so this direction is not associated. The next
                // check does the reverse for landing.
                if ((this._airplane.FlightPhase == FlightPhase.Takeoff_Low) && ((int)this.LandingHeadingAlignment.Rating > 0))
                {
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
                }
                if ((this._airplane.FlightPhase == FlightPhase.Landing_Low) && ((int)this.TakeoffHeadingAlignment.Rating > 0))
                {
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
                }
                return AirportRunway.RunwayCandidateResult.CandidatePhase.Overtop;
			}

            /// <summary>
            /// Decides the phase while the projection lies before the visual start. The checks run
            /// in order, each able to reject: proximity, along-axis distance, bearing, landing
            /// heading and finally glide slope. When the phase is already Approaching, the bearing,
            /// heading and glide-slope thresholds are relaxed, so a runway that became a candidate
            /// is not dropped by small deviations.
            /// </summary>
            private AirportRunway.RunwayCandidateResult.CandidatePhase UpdateUnderRunwayPhase()
            {
                bool wasApproaching = this.ResolvedPhase == AirportRunway.RunwayCandidateResult.CandidatePhase.Approaching;
                // Despite its name, this call computes the lateral offset beyond the runway half
                // width. The along-axis distance is set inside UpdateProximity.
                this.CalculateDistanceAlongExtendedCandidateRunway();
                this.UpdateProximity();
                // After UpdateProximity the rating is defined, so this rejects only TooFar,
                // meaning more than 10 nm from the start.
                if(this.Proximity.Rating <= 0)
                {
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
                }
                // Three quarters of the direct distance to the start. For example, 4000 feet from
                // the start gives 4000 - 1000 = 3000 feet, and an along-axis distance under 3000
                // feet means the aircraft is too far off the axis.
                Distance distance = Distance.FromFeet(this.Proximity.DistanceFromThreshold.Feet - (this.Proximity.DistanceFromThreshold.Feet >> 2));
                if (this._distanceAlongExtendedCandidateRunway < distance)
                {
                    this.BearingAlignment.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Worst;
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
                }
                this.UpdateBearingAlignment();
                AirportRunway.RunwayCandidateResult.AlignmentRating alignmentRating = wasApproaching ? AirportRunway.RunwayCandidateResult.AlignmentRating.Good : AirportRunway.RunwayCandidateResult.AlignmentRating.Best;
                if (this.BearingAlignment.Rating < alignmentRating)
                {                  
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
                }
                this.UpdateLandingHeadingAlignment();
                // When already approaching, the required level is Worst, which every rating set by
                // HeadingAlignmentResults.Update meets, so the landing heading cannot reject.
                AirportRunway.RunwayCandidateResult.AlignmentRating alignmentRating2 = wasApproaching ? AirportRunway.RunwayCandidateResult.AlignmentRating.Worst : AirportRunway.RunwayCandidateResult.AlignmentRating.Medium;
                if (this.LandingHeadingAlignment.Rating < alignmentRating2)
                {
                    // UpdateLandingHeadingAlignment scores the takeoff heading only when the
                    // landing rating is Worst, and forces it to Worst otherwise. Departing is
                    // therefore reachable only with a Worst landing heading and, for a new
                    // candidate, a takeoff rating of Good or Best.
                    if (this.TakeoffHeadingAlignment.Rating > alignmentRating2)
                    {
                        return AirportRunway.RunwayCandidateResult.CandidatePhase.Departing;
                    }
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
                }
                this.UpdateGlideSlopeAlignment();
                AirportRunway.RunwayCandidateResult.AlignmentRating alignmentRating3 = wasApproaching ? AirportRunway.RunwayCandidateResult.AlignmentRating.Bad : AirportRunway.RunwayCandidateResult.AlignmentRating.Medium;
                if (this.GlideSlopeAlignment.Rating < alignmentRating3)
                {
                    return AirportRunway.RunwayCandidateResult.CandidatePhase.NotAssociated;
                }
                return AirportRunway.RunwayCandidateResult.CandidatePhase.Approaching;
            }

           
            /// <summary>
            /// The result is the squared distance, in coordinate base units, between the aircraft
            /// and its own projection on the extended line, which is its lateral offset from the
            /// axis.
            /// </summary>
            private void CalculateExtendedCandidateDistance()
            {
                this._extendedCandidateDistanceSquared = Utilities.Geo.FindDistance_SquaredUnits(this._airplane.Location, this._extendedCandidateProjection);
            }

            /// <summary>
            /// Lazy: this does nothing when the rating is already set. Alignment is the along-axis
            /// distance divided by the direct distance to the start, scaled so 16384 means 1.0. For
            /// example, 3800 feet along the axis and 4000 feet direct gives 15564, about 0.95.
            /// </summary>
            private void UpdateBearingAlignment()
			{
				if (this.BearingAlignment.Rating != AirportRunway.RunwayCandidateResult.AlignmentRating._Undefined)
				{
					return;
				}
				if (this.LandingHeadingAlignment.Rating == AirportRunway.RunwayCandidateResult.AlignmentRating._Undefined)
				{
					this.UpdateLandingHeadingAlignment();
				}
				IntegerFloats.Scalar14 alignment = default(IntegerFloats.Scalar14);
				alignment._Units = this._distanceAlongExtendedCandidateRunway.Feet * 16384 / this.Proximity.DistanceFromThreshold.Feet;
				this.BearingAlignment.Update(alignment, this._airplane.Location, this.Runway.ExtendedAngleApex, this.Runway.TrueAngle);
			}

			/// <summary>
			/// Turns the squared lateral offset into a distance and subtracts half the runway
			/// width. An aircraft within the runway's width therefore measures zero instead of
			/// going negative.
			/// </summary>
			private void CalculateDistanceAlongExtendedCandidateRunway()
			{
                // Guards a call made without the squared distance already computed for this pass.
                if (this._extendedCandidateDistanceSquared < 0L)
                {
                    this.CalculateExtendedCandidateDistance();
                }
                this._updatedCandidateDistance = Utilities.Geo.Convert_DistanceSquaredUnits_ToDistance(this._extendedCandidateDistanceSquared);
                this._updatedCandidateDistance -= this.Runway.HalfWidth;
                if (this._updatedCandidateDistance.Feet < 0)
                {
                    this._updatedCandidateDistance.Feet = 0;
                }
            }

			/// <summary>
			/// Lazy: this does nothing once a proximity rating is set. The along-axis distance is
			/// (runway start mark minus projection) times the length of one normalized unit. For
			/// example, 73 units at 64.25 feet per unit gives about 4690 feet. The rating itself
			/// uses the direct distance to StartLocation.
			/// </summary>
			private void UpdateProximity()
			{
				if (this.Proximity.Rating != AirportRunway.RunwayCandidateResult.ProximityRating._Undefined)
				{
					return;
				}
				IntegerFloats.Scalar10 normalizedDistance = default(IntegerFloats.Scalar10);
				normalizedDistance._Units = this.Runway.NormalizedDistanceToRunwayStart._Units - this._normalizedDistanceToPathProjection._Units;
				this._distanceAlongExtendedCandidateRunway = Distance.FromQuarterFeet(this.Runway.DistancePerNormalizedUnit.QuarterFeet * normalizedDistance._Units);
				Distance distance = Utilities.Geo.FindDistance(this._airplane.Location, this.Runway.StartLocation, false);
				this.Proximity.Update(distance);
			}

			/// <summary>
			/// Lazy. The required slope is measured to the far runway end, not the start. It equals
			/// minus the relative altitude times 1024 divided by the distance to that end, so an
			/// aircraft above the runway needs a negative slope. For example, 480 feet above with
			/// 6144 feet to go gives -80 units.
			/// </summary>
			private void UpdateGlideSlopeAlignment()
			{
				if (this.GlideSlopeAlignment.Rating != AirportRunway.RunwayCandidateResult.AlignmentRating._Undefined)
				{
					return;
				}
				IntegerFloats.Scalar10 normalizedDistanceToEnd = default(IntegerFloats.Scalar10);
				normalizedDistanceToEnd._Units = this.Runway.NormalizedDistanceToRunwayEnd._Units - this._normalizedDistanceToPathProjection._Units;
				Distance distanceToEnd = Distance.FromQuarterFeet(this.Runway.DistancePerNormalizedUnit.QuarterFeet * normalizedDistanceToEnd._Units);
                IntegerFloats.Scalar10 glideSlopeToRunwayEnd = default(IntegerFloats.Scalar10);
                glideSlopeToRunwayEnd._Units = -this.RelativeAltitude.Feet * 1024 / distanceToEnd.Feet;
                this.GlideSlopeAlignment.Update(this._airplane.GlideSlope, glideSlopeToRunwayEnd);
			}

			/// <summary>
			/// Lazy. Landing skew is the absolute difference between the aircraft course and the
			/// runway true angle; for example, a 95-degree course against a 90-degree runway gives
			/// 5 degrees, which rates Best. The opposite direction is scored only when that landing
			/// rating is Worst.
			/// </summary>
			private void UpdateLandingHeadingAlignment()
			{
				if (this.LandingHeadingAlignment.Rating != AirportRunway.RunwayCandidateResult.AlignmentRating._Undefined)
				{
					return;
				}
				Angle angle = this._airplane.Course - this.Runway.TrueAngle;
				angle.Normalize();
				if (angle.BaseUnits < 0)
				{
					angle._BaseUnits = angle._BaseUnits * -1;
				}
				this.LandingHeadingAlignment.Update(angle);
				if ((int)this.LandingHeadingAlignment.Rating <= 0)
				{
					// Adding 180 degrees to the landing skew measures how far the course lies from
					// the reverse of this runway direction.
					Angle takeoffAngle = angle + Angle.FromDegrees(180.0);
					takeoffAngle.Normalize();
					if (takeoffAngle.BaseUnits < 0)
					{
						takeoffAngle._BaseUnits = takeoffAngle._BaseUnits * -1;
					}
					this.TakeoffHeadingAlignment.Update(takeoffAngle);
				}
				else
				{
					this.TakeoffHeadingAlignment.Rating = AirportRunway.RunwayCandidateResult.AlignmentRating.Worst;
				}
			}

			/// <summary>
			/// PreviousPhase changes only when the phase really changes. Setting the same phase
			/// again keeps the older PreviousPhase. The while runs at most once and acts as an if.
			/// </summary>
			public void SetResolution(AirportRunway.RunwayCandidateResult.CandidatePhase phase)
			{
                AirportRunway.RunwayCandidateResult.CandidatePhase resolvedPhase = this.ResolvedPhase;
				while (resolvedPhase != phase)
				{
					this.PreviousPhase = this.ResolvedPhase;
                    this.ResolvedPhase = phase;
                    return;
				}
				this.ResolvedPhase = phase;
			}

			/// <summary>
			/// Sets a 60-second expiration interval and a 10 nm maximum candidate distance, and
			/// derives the lateral limits from a 200-foot tolerance.
			/// </summary>
			static RunwayCandidateResult()
			{
                AirportRunway.RunwayCandidateResult.ExpirationInterval = Time.FromSeconds(60.0);
				AirportRunway.RunwayCandidateResult.MaxCandidateDistance = Distance.FromNauticalMiles(10.0);
                AirportRunway.RunwayCandidateResult.AdjustThresholds(Distance.FromFeet(200));
            }


            /// <summary>
            /// Adds 100 feet to the tolerance and converts the total to coordinate base units,
            /// truncating the fraction. That value is squared for the overtop limit and doubled for
            /// the runway-end limit. For example, 200 feet gives a 300-foot overtop limit and about
            /// 424 feet at the ends. The result is stored in statics shared by every candidate.
            /// </summary>
            public static void AdjustThresholds(Distance distanceFromPathTolerance)
            {
                AirportRunway.RunwayCandidateResult.DistanceFromPathToleranceOverRunway = distanceFromPathTolerance;
                Distance d = Distance.FromFeet(AirportRunway.RunwayCandidateResult.DistanceFromPathToleranceOverRunway.Feet + 100);
                long maxUnits = (long)(d.Feet / Utilities.Geo.FeetPerCoordinateBaseUnit);
                AirportRunway.RunwayCandidateResult.MaxDistanceFromPathOvertopRunway_UnitsSquared = maxUnits * maxUnits;
                AirportRunway.RunwayCandidateResult.MaxDistanceFromPathAtRunwayEnd_UnitsSquared = 2L * AirportRunway.RunwayCandidateResult.MaxDistanceFromPathOvertopRunway_UnitsSquared;
            }
        }

        /// <summary>
        /// Data for one runway end. Its three coordinates feed CreatePair, and its codes are turned
        /// into display text by the methods below.
        /// </summary>
        public class RunwayEndInfo
		{
            public AirportRunway RunwayInfo;

			public Airport.Header AirportInfo;

			public Coordinate Location;

			public Coordinate Touchdown;

			public Coordinate Threshold;

			public string TrueAlignment;

			public string ID;

			public Airport.ILS_Type ILSType;

			public Bool3 HasRightTraffic;

			public string MarkingsType;

			public string MarkingsCondition;

			public int Elevation;

			public int ThresholdCrossingHeight;

			public int ThresholdLength;

			public int TouchdownElevation;

			public string VisualGlideSlopeIndicators;

			public string VisualRangeEquipment;

			public Bool3 HasVisibilityEquipment;

			public string ApproachLightSystem;

			public Bool3 HasEndIDLights;

			public Bool3 HasCenterlineLights;

			public Bool3 HasTouchdownLights;

			public string ControllingObjectDescription;

			public string ControllingObjectMarklighted;

			public string ControllingObjectCategory;

			public int ControllingObjectClearanceSlope;

			public int ControllingObjectHeight;

			public int ControllingObjectDistanceFromRunway;

			public int ControllingObjectCenterlineOffset;

			public int EndGradient;

			public RunwayEndInfo(AirportRunway runwayInfo, Airport.Header airportInfo)
			{
                this.RunwayInfo = runwayInfo;
				this.AirportInfo = airportInfo;
			}

			public override string ToString()
			{
				return string.Concat(new string[]
				{
					StringTable.Lookup(20445),
					this.ID,
					StringTable.Lookup(36245),
					this.Location.ToString(),
					StringTable.Lookup(7306)
				});
			}

			/// <summary>
			/// Joins the marking-type text and the marking-condition text. An unmatched type gives
			/// the unknown entry, while an unmatched condition adds nothing.
			/// </summary>
			public string MarkingsText()
			{
				return this.MarkingsText1() + this.MarkingsText2();
			}

			/// <summary>
			/// Maps each known marking code to its display entry. One code maps to its own lookup
			/// entry. Any other value, including null, ends at the unknown entry.
			/// </summary>
			private string MarkingsText1()
			{
				string markingsType = this.MarkingsType;
				if (markingsType == StringTable.Lookup(20023))
				{
					return StringTable.Lookup(20076);
				}
				if (markingsType == StringTable.Lookup(20028))
				{
					return StringTable.Lookup(20028);
				}
				if (markingsType == StringTable.Lookup(20006))
				{
					return StringTable.Lookup(19979);
				}
				if (markingsType == StringTable.Lookup(61583))
				{
					return StringTable.Lookup(41404);
				}
				if (markingsType == StringTable.Lookup(20014))
				{
					return StringTable.Lookup(19999);
				}
				if (markingsType == StringTable.Lookup(20018))
				{
					return StringTable.Lookup(20267);
				}
				if (markingsType == StringTable.Lookup(20010))
				{
					return StringTable.Lookup(19993);
				}
				if (markingsType == StringTable.Lookup(20002))
				{
					return StringTable.Lookup(19969);
				}
				return StringTable.Lookup(44806);
			}

			/// <summary>
			/// Only three condition codes produce text. Every other value returns an empty string,
			/// so the combined text then shows just the type.
			/// </summary>
			private string MarkingsText2()
			{
				string markingsCondition = this.MarkingsCondition;
				if (markingsCondition == StringTable.Lookup(13490))
				{
					return StringTable.Lookup(20084);
				}
				if (markingsCondition == StringTable.Lookup(6031))
				{
					return StringTable.Lookup(20033);
				}
				if (markingsCondition == StringTable.Lookup(20082))
				{
					return StringTable.Lookup(20046);
				}
				return string.Empty;
			}

			/// <summary>
			/// Zero or negative lengths show the same entry that ILSTypeText uses for None.
			/// Otherwise the value is followed by a StringTable suffix.
			/// </summary>
			public string ThresholdLengthStr
			{
				get
				{
					if (this.ThresholdLength <= 0)
					{
						return StringTable.Lookup(41404);
					}
					return this.ThresholdLength + StringTable.Lookup(20059);
				}
			}

            /// <summary>
            /// A single builder shared by every end instance. ControllingObjectText uses it only
            /// inside the delegate passed to Lock.Execute, and copies the result out before that
            /// delegate returns.
            /// </summary>
            private static StringBuilder valueBuilder = new StringBuilder();

            /// <summary>
            /// An empty description or a zero height yields only the "none" entry. Otherwise the
            /// text lists, in order: the described object, its height, its distance from the
            /// runway, its centre-line offset with the side chosen by sign (or a fixed phrase for
            /// zero), the clearance slope and the marking/lighting text.
            /// </summary>
            public string ControllingObjectText()
			{
				string text = "";
                Lock.Execute(RunwayEndInfo.valueBuilder, StringTable.Lookup(20063), delegate
                {
                    StringBuilder stringBuilder = RunwayEndInfo.valueBuilder;
                    stringBuilder.Length = 0;
                    // The non-short-circuit | evaluates both comparisons. A null description does
                    // not equal string.Empty, so a null description with a non-zero height takes
                    // the detailed branch.
                    if (this.ControllingObjectDescription == string.Empty | this.ControllingObjectHeight == 0)
                    {
                        stringBuilder.Append(StringTable.Lookup(41404));
                    }
                    else
                    {
                        stringBuilder.Append(this.GetControllingObjectDescriptionText(this.ControllingObjectDescription) + StringTable.Lookup(46917));
                        stringBuilder.Append(this.ControllingObjectHeight.ToString() + StringTable.Lookup(29986));
                        stringBuilder.Append(this.ControllingObjectDistanceFromRunway.ToString(StringTable.Lookup(7819)) + StringTable.Lookup(19148));
                        if (this.ControllingObjectCenterlineOffset == 0)
                        {
                            stringBuilder.Append(StringTable.Lookup(29997));
                        }
                        else
                        {
                            stringBuilder.Append(Math.Abs(this.ControllingObjectCenterlineOffset).ToString(StringTable.Lookup(7819)) + StringTable.Lookup(29952));
                            // A negative offset selects one side's text and a positive offset the
                            // other, while the magnitude comes from Math.Abs.
                            stringBuilder.Append((this.ControllingObjectCenterlineOffset < 0) ? StringTable.Lookup(29970) : StringTable.Lookup(29964));
                            stringBuilder.Append(StringTable.Lookup(29975));
                        }
                        stringBuilder.Append(StringTable.Lookup(30055) + this.ControllingObjectClearanceSlope.ToString() + StringTable.Lookup(30075));
                        string controllingObjectMarklighted = this.ControllingObjectMarklighted;
                        // Inline copy of the mapping in GetControllingObjectMarklightedText. A
                        // change to one must be mirrored in the other.
                        if (controllingObjectMarklighted == StringTable.Lookup(8284))
                        {
                            stringBuilder.Append(StringTable.Lookup(20100));
                        }
                        else if (controllingObjectMarklighted == StringTable.Lookup(20159))
                        {
                            stringBuilder.Append(StringTable.Lookup(20200));
                        }
                        else if (controllingObjectMarklighted == StringTable.Lookup(20097))
                        {
                            stringBuilder.Append(StringTable.Lookup(20219));
                        }
                        else
                        {
                            stringBuilder.Append(StringTable.Lookup(20185));
                        }
                    }
                    text = stringBuilder.ToString();
                });
				return text;
			}

			/// <summary>
			/// Maps three marking/lighting codes to their entries. Any other value gets a fixed
			/// fallback entry.
			/// </summary>
			private string GetControllingObjectMarklightedText()
			{
				string controllingObjectMarklighted = this.ControllingObjectMarklighted;
				if (!(controllingObjectMarklighted == StringTable.Lookup(8284)))
				{
					if (!(controllingObjectMarklighted == StringTable.Lookup(20159)))
					{
						if (!(controllingObjectMarklighted == StringTable.Lookup(20097)))
						{
							return StringTable.Lookup(20185);
						}
						return StringTable.Lookup(20219);
					}
					else
					{
						return StringTable.Lookup(20200);
					}
				}
				else
				{
					return StringTable.Lookup(20100);
				}
			}

			/// <summary>
			/// Translates known object codes through fifteen paired lookups. An unrecognised code
			/// is returned unchanged, not replaced with an unknown entry.
			/// </summary>
			public string GetControllingObjectDescriptionText(string raw)
			{
				if (raw == StringTable.Lookup(18695))
				{
					return StringTable.Lookup(18853);
				}
				if (raw == StringTable.Lookup(18808))
				{
					return StringTable.Lookup(18913);
				}
				if (raw == StringTable.Lookup(18787))
				{
					return StringTable.Lookup(18824);
				}
				if (raw == StringTable.Lookup(18746))
				{
					return StringTable.Lookup(18761);
				}
				if (raw == StringTable.Lookup(18711))
				{
					return StringTable.Lookup(18871);
				}
				if (raw == StringTable.Lookup(18692))
				{
					return StringTable.Lookup(18779);
				}
				if (raw == StringTable.Lookup(18792))
				{
					return StringTable.Lookup(18829);
				}
				if (raw == StringTable.Lookup(18755))
				{
					return StringTable.Lookup(18929);
				}
				if (raw == StringTable.Lookup(18813))
				{
					return StringTable.Lookup(18918);
				}
				if (raw == StringTable.Lookup(18803))
				{
					return StringTable.Lookup(18844);
				}
				if (raw == StringTable.Lookup(18718))
				{
					return StringTable.Lookup(18819);
				}
				if (raw == StringTable.Lookup(18797))
				{
					return StringTable.Lookup(18838);
				}
				if (raw == StringTable.Lookup(18688))
				{
					return StringTable.Lookup(18771);
				}
				if (raw == StringTable.Lookup(18705))
				{
					return StringTable.Lookup(18866);
				}
				if (raw == StringTable.Lookup(18701))
				{
					return StringTable.Lookup(18859);
				}
				return raw;
			}

			/// <summary>
			/// An empty string gives the "none" entry. A null value skips that check and, unless
			/// some lookup matches it, ends at the unknown entry, like any unrecognised code.
			/// </summary>
			public string VisualGlideSlopeText()
			{
				string visualGlideSlopeIndicators = this.VisualGlideSlopeIndicators;
				if (visualGlideSlopeIndicators != null && visualGlideSlopeIndicators.Length == 0)
				{
					return StringTable.Lookup(41404);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18433))
				{
					return StringTable.Lookup(19002);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18939))
				{
					return StringTable.Lookup(18535);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18883))
				{
					return StringTable.Lookup(18514);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18904))
				{
					return StringTable.Lookup(18637);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18483))
				{
					return StringTable.Lookup(19348);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18441))
				{
					return StringTable.Lookup(19049);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18899))
				{
					return StringTable.Lookup(18674);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18478))
				{
					return StringTable.Lookup(19386);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18474))
				{
					return StringTable.Lookup(19362);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18895))
				{
					return StringTable.Lookup(18585);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18909))
				{
					return StringTable.Lookup(19246);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18493))
				{
					return StringTable.Lookup(18978);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18445))
				{
					return StringTable.Lookup(19009);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18470))
				{
					return StringTable.Lookup(19276);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(20018))
				{
					return StringTable.Lookup(19315);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18891))
				{
					return StringTable.Lookup(18562);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18488))
				{
					return StringTable.Lookup(19446);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18437))
				{
					return StringTable.Lookup(18961);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18887))
				{
					return StringTable.Lookup(18603);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18943))
				{
					return StringTable.Lookup(18553);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18465))
				{
					return StringTable.Lookup(19206);
				}
				if (visualGlideSlopeIndicators == StringTable.Lookup(18935))
				{
					return StringTable.Lookup(18449);
				}
				return StringTable.Lookup(44806);
			}

			/// <summary>
			/// Values outside the listed ILS types fall back to a different entry from the unknown
			/// entry used by the other text methods.
			/// </summary>
			public string ILSTypeText()
			{
				switch (this.ILSType)
				{
				case Airport.ILS_Type.ILS:
					return StringTable.Lookup(19031);
				case Airport.ILS_Type.LDA:
                    return StringTable.Lookup(19118);
                case Airport.ILS_Type.LOCALIZER:
                    return StringTable.Lookup(19181);
                case Airport.ILS_Type.None:
                    return StringTable.Lookup(41404);
				case Airport.ILS_Type.ILS_DME:
					return StringTable.Lookup(19035);
				case Airport.ILS_Type.ISMLS:
                    return StringTable.Lookup(19112);
                case Airport.ILS_Type.LDA_DME:
                    return StringTable.Lookup(19122);
                case Airport.ILS_Type.LOC_DME:
                    return StringTable.Lookup(19135);
                case Airport.ILS_Type.LOC_GS:
                    return StringTable.Lookup(19090);
				case Airport.ILS_Type.MLS:
                    return StringTable.Lookup(19191);
                case Airport.ILS_Type.SDF:
                    return StringTable.Lookup(19195);
				case Airport.ILS_Type.SDF_DME:
                    return StringTable.Lookup(19199);
				}
                return StringTable.Lookup(14963);
			}
		}

        /// <summary>
        /// Compact runway summary with two separate binary layouts. BinSerialize and BinDeserialize
        /// use Int32 length and width and a boolean read before each coordinate. Serialize and the
        /// static Deserialize use 16-bit length and width and a single flag for both coordinates.
        /// Data written by one pair must be read by the same pair.
        /// </summary>
        public class Info : Utilities.IBinSerializable, IHasByteSize
        {
            public Coordinate ReciprocalEndRunwayStart;

            public Coordinate BaseEndRunwayStart;

            public Distance Length;

            public Distance Width;

            public string ReciprocalEndID;

            public string BaseEndID;

            long IHasByteSize.GetByteSize()
            {
                // Adds the sizes of both ID strings to a fixed base of 24 before
                // ByteSize.CalculateSize adjusts the total.
                return ByteSize.CalculateSize(this, 24 + ByteSize.OfString(this.ReciprocalEndID) + ByteSize.OfString(this.BaseEndID));
            }

            public void BinDeserialize(BinaryReader reader)
            {
                // Each coordinate has its own presence flag here, unlike static Deserialize. A
                // false flag leaves the coordinate as Coordinate.Null.
                if (reader.ReadBoolean())
                {
                    this.ReciprocalEndRunwayStart = Coordinate.Null;
                    this.ReciprocalEndRunwayStart.BinDeserialize(reader);
                }
                else
                {
                    this.ReciprocalEndRunwayStart = Coordinate.Null;
                }
                if (reader.ReadBoolean())
                {
                    this.BaseEndRunwayStart = Coordinate.Null;
                    this.BaseEndRunwayStart.BinDeserialize(reader);
                }
                else
                {
                    this.BaseEndRunwayStart = Coordinate.Null;
                }
                // Four-byte reads, matching the int Feet values that BinSerialize writes.
                this.Length = Distance.FromFeet(reader.ReadInt32());
                this.Width = Distance.FromFeet(reader.ReadInt32());
                this.ReciprocalEndID = reader.ReadString();
                this.BaseEndID = reader.ReadString();
            }

            public void BinSerialize(BinaryWriter writer)
            {
                Utilities.BinSerializer.AddObject((Utilities.IBinSerializable)this.ReciprocalEndRunwayStart, writer);
                Utilities.BinSerializer.AddObject((Utilities.IBinSerializable)this.BaseEndRunwayStart, writer);
                writer.Write(this.Length.Feet);
                writer.Write(this.Width.Feet);
                writer.Write(this.ReciprocalEndID);
                writer.Write(this.BaseEndID);
            }

            /// <summary>
            /// Reads the layout written by Serialize. A single flag covers both coordinates,
            /// followed by 16-bit length and width.
            /// </summary>
            public static AirportRunway.Info Deserialize(BinaryReader reader)
            {
                AirportRunway.Info result = new AirportRunway.Info();
                if (reader.ReadBoolean())
                {
                    result.ReciprocalEndRunwayStart = Coordinate.FromDeserialization(reader);
                    result.BaseEndRunwayStart = Coordinate.FromDeserialization(reader);
                }
                else
                {
                    result.ReciprocalEndRunwayStart = Coordinate.Null;
                    result.BaseEndRunwayStart = Coordinate.Null;
                }
                // Lengths are read as unsigned 16-bit values, so the largest value that survives
                // is 65535 feet, matching the clamp in Serialize.
                result.Length = Distance.FromFeet((int)reader.ReadUInt16());
                result.Width = Distance.FromFeet((int)reader.ReadUInt16());
                result.ReciprocalEndID = reader.ReadString();
                result.BaseEndID = reader.ReadString();
                return result;
            }

            public void Serialize(BinaryWriter writer)
            {
                // One hasRunwayStarts covers both coordinates. If either is valid, both are written, so
                // readers always get them as a pair.
                bool hasRunwayStarts = this.ReciprocalEndRunwayStart.IsValid || this.BaseEndRunwayStart.IsValid;
                writer.Write(hasRunwayStarts);
                if (hasRunwayStarts)
                {
                    this.ReciprocalEndRunwayStart.SerializeBaseUnits(writer);
                    this.BaseEndRunwayStart.SerializeBaseUnits(writer);
                }
                // Clamping keeps out-of-range values at the nearest bound, for example 70000
                // becomes 65535 and -5 becomes 0, unlike the wrapping cast in
                // AirportRunway.Serialize.
                ushort lengthFeet = (ushort)MathUtil.Clamp(this.Length.Feet, 0, 65535);
                ushort widthFeet = (ushort)MathUtil.Clamp(this.Width.Feet, 0, 65535);
                writer.Write(lengthFeet);
                writer.Write(widthFeet);
                writer.Write(this.ReciprocalEndID);
                writer.Write(this.BaseEndID);
            }
        }

		/// <summary>
		/// StartingEnd and OppositeEnd test only for non-zero, so any value other than
		/// BaseToReciprocal selects the reciprocal end.
		/// </summary>
		public enum RunwayDirection : byte
		{
			BaseToReciprocal,
			ReciprocalToBase
		}

		/// <summary>
		/// One direction of travel along a runway. All geometry is fixed at construction by
		/// CreatePair and does not follow later changes to the parent runway. Each instance lazily
		/// owns one RunwayCandidateResult.
		/// </summary>
		public class DirectionalRunway
		{
			public bool IsCurrentlyVisibleOnMap;

			public readonly string ID;

			public readonly AirportRunway Runway;

			public readonly AirportRunway.RunwayDirection Direction;

			public readonly Coordinate StartLocation;

			public readonly Coordinate ExtendedAngleApex;

			public readonly Bool3 HasRightTraffic;

			public readonly Angle TrueAngle;

            /// <summary>
            /// Projects positions onto the extended line for this direction. The reciprocal
            /// direction holds the inverse of the base direction's calculator.
            /// </summary>
            public readonly MathUtil.DistanceFromLineCalculator DFL;

			public AirportRunway.RunwayCandidateResult _candidateResult;

			private bool _isHighlighted;

			public readonly IntegerFloats.Scalar10 NormalizedDistanceToRunwayStart;

			public readonly IntegerFloats.Scalar10 NormalizedDistanceToRunwayEnd;

			/// <summary>
			/// The runway start mark moved back by VisualDistance in normalized units. Projections
			/// before it take the approach-side checks in UpdatePhase.
			/// </summary>
			public readonly IntegerFloats.Scalar10 NormalizedDistanceToRunwayVisualStart;

			/// <summary>
			/// The runway end mark moved forward by VisualDistance.
			/// </summary>
			public readonly IntegerFloats.Scalar10 NormalizedDistanceToRunwayVisualEnd;

			/// <summary>
			/// The length of one normalized unit, 1/1024 of the extended line, rounded to the
			/// nearest quarter foot.
			/// </summary>
			public readonly Distance DistancePerNormalizedUnit;

			public readonly Distance HalfWidth;

			/// <summary>
			/// Read only when a pair is created, so changing it affects only pairs built
			/// afterwards.
			/// </summary>
			public static Distance VisualDistance = Distance.FromNauticalMiles(0.5);

			/// <summary>
			/// Builds both directions from the same measurements. The course runs from the base
			/// start to the reciprocal start, and the line extends ExtendedRunwayLength past each
			/// start. The total length uses the recorded Length rather than the measured distance
			/// between the starts. Both directions share one set of normalized marks; that works
			/// because the extension is equal at both ends, so the marks are symmetric.
			/// </summary>
			public static void CreatePair(AirportRunway runway, out AirportRunway.DirectionalRunway baseRunway, out AirportRunway.DirectionalRunway reciprocalRunway) {
                bool hasBaseThreshold = runway.BaseEnd.Threshold.IsValid;
				Coordinate location;
				// The threshold is preferred over the end location when it is valid, so a
				// displaced threshold becomes the start point.
				if(hasBaseThreshold)
                {
					location = runway.BaseEnd.Threshold;
                }
                else
                {
					location = runway.BaseEnd.Location;
				}
				Coordinate baseStart = location;
				bool hasReciprocalThreshold = runway.ReciprocalEnd.Threshold.IsValid;
				Coordinate location2;
				if(hasReciprocalThreshold)
                {
					location2 = runway.ReciprocalEnd.Threshold;
                }
                else
                {
					location2 = runway.ReciprocalEnd.Location;
				}
				Coordinate reciprocalStart = location2;	

				Utilities.Geo.FindDistanceCourse(baseStart, reciprocalStart, out Distance distance, out Angle angle);
				angle.Normalize();

				Angle course = angle;
				Angle reciprocalCourse = course;
				reciprocalCourse.AddDegrees(180);

				Coordinate extendedStart = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(baseStart, runway.ExtendedRunwayLength, reciprocalCourse);
				Coordinate extendedEnd = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(reciprocalStart, runway.ExtendedRunwayLength, course);
				Distance totalLength = runway.Length + runway.ExtendedRunwayLength + runway.ExtendedRunwayLength;
				// For a 5000-foot runway with 5 nm (about 30380 feet) extensions, the total is
				// about 65760 feet. The start mark is then about 30380/65760 of the line, which is
				// 473 units, and the end mark is 1024 - 473 = 551.
				double value = runway.ExtendedRunwayLength.FeetDouble / totalLength.Feet;
				IntegerFloats.Scalar10 normalizedDistanceToRunwayStart = new IntegerFloats.Scalar10(){Value = value};
				int units = 1024 - normalizedDistanceToRunwayStart._Units;
				IntegerFloats.Scalar10 normalizedDistanceToRunwayEnd = new IntegerFloats.Scalar10(){_Units = units};
				// Adding 512 before shifting by 10 rounds the division by 1024 to the nearest
				// quarter foot. For example, 263040 quarter feet becomes 257 quarter feet, or
				// 64.25 feet.
				Distance distancePerNormalizedUnit = Distance.FromQuarterFeet(totalLength.QuarterFeet + 512 >> 10);
				// Integer division truncates. With the same example, 0.5 nm (about 12152 quarter
				// feet) over 263040 quarter feet gives 47 units, which puts the visual start at
				// 426.
				IntegerFloats.Scalar10 normalizedVisualDistance = new IntegerFloats.Scalar10(){_Units = VisualDistance._QuarterFeet * 1024 / totalLength._QuarterFeet};
				// Halving in quarter feet: a 150-foot width gives 75 feet.
				Distance halfWidth = Distance.FromQuarterFeet(runway.Width.QuarterFeet >> 1);
                MathUtil.DistanceFromLineCalculator distanceFromLineCalculator = new MathUtil.DistanceFromLineCalculator(extendedStart, extendedEnd, Coordinate1.FromMinutes(10.0), true);
               
				MathUtil.DistanceFromLineCalculator reciprocalLineCalculator = MathUtil.DistanceFromLineCalculator.InverseOf(distanceFromLineCalculator);
				reciprocalRunway = new AirportRunway.DirectionalRunway(runway, AirportRunway.RunwayDirection.ReciprocalToBase, runway.ReciprocalEnd.ID, reciprocalCourse, reciprocalStart, reciprocalLineCalculator, normalizedDistanceToRunwayStart, normalizedDistanceToRunwayEnd, distancePerNormalizedUnit, halfWidth, normalizedVisualDistance, runway.ReciprocalEnd.HasRightTraffic);
				// Built last, but it holds the original calculator, which the reciprocal's inverse
				// was derived from.
				baseRunway = new AirportRunway.DirectionalRunway(runway, AirportRunway.RunwayDirection.BaseToReciprocal, runway.BaseEnd.ID, course, baseStart, distanceFromLineCalculator, normalizedDistanceToRunwayStart, normalizedDistanceToRunwayEnd, distancePerNormalizedUnit, halfWidth, normalizedVisualDistance, runway.BaseEnd.HasRightTraffic);
			}

			public AirportRunway.RunwayEndInfo StartingEnd
			{
				get
				{
					if ((byte)this.Direction != 0)
					{
						return this.Runway.ReciprocalEnd;
					}
					return this.Runway.BaseEnd;
				}
			}

			public AirportRunway.RunwayEndInfo OppositeEnd
			{
				get
				{
					if ((byte)this.Direction != 0)
					{
						return this.Runway.BaseEnd;
					}
					return this.Runway.ReciprocalEnd;
				}
			}

			public Coordinate ExtendedRunwayStart
			{
				get
				{
					return this.DFL.LineStart;
				}
			}

			/// <summary>
			/// Copies the shared marks and shifts the visual start back and the visual end forward
			/// by the visual distance. It also places the bearing apex 20 half widths, or ten full
			/// widths, past the start along the true angle; for example, a 150-foot width puts the
			/// apex 1500 feet down the runway.
			/// </summary>
			private DirectionalRunway(AirportRunway runway, AirportRunway.RunwayDirection direction, string id, Angle trueAngle, Coordinate startLocation, MathUtil.DistanceFromLineCalculator dfl, IntegerFloats.Scalar10 normalizedDistanceToRunwayStart, IntegerFloats.Scalar10 normalizedDistanceToRunwayEnd, Distance distancePerNormalizedUnit, Distance halfWidth, IntegerFloats.Scalar10 normalizedVisualDistance, Bool3 hasRightTraffic)
			{
				this.Runway = runway;
				this.Direction = direction;
				this.ID = id;
				this.TrueAngle = trueAngle;
				this.StartLocation = startLocation;
				this.DFL = dfl;
				this.NormalizedDistanceToRunwayStart = normalizedDistanceToRunwayStart;
				this.NormalizedDistanceToRunwayEnd = normalizedDistanceToRunwayEnd;
				this.NormalizedDistanceToRunwayVisualStart = this.NormalizedDistanceToRunwayStart;
				this.NormalizedDistanceToRunwayVisualStart._Units -= normalizedVisualDistance._Units;
				this.NormalizedDistanceToRunwayVisualEnd = this.NormalizedDistanceToRunwayEnd;
				this.NormalizedDistanceToRunwayVisualEnd._Units += normalizedVisualDistance._Units;
				this.DistancePerNormalizedUnit = distancePerNormalizedUnit;
				this.HalfWidth = halfWidth;
				Distance distance = Distance.FromQuarterFeet(halfWidth._QuarterFeet * 20);
				this.ExtendedAngleApex = Utilities.Geo.FindCoordinateAtDistanceAndBearing_Precise(startLocation, distance, trueAngle);
				this.HasRightTraffic = hasRightTraffic;
			}

			public override string ToString()
			{
				return string.Concat(new object[]
				{
					StringTable.Lookup(30016),
					this.ID,
					StringTable.Lookup(36245),
					this.TrueAngle,
					StringTable.Lookup(36245),
					this.StartLocation,
					StringTable.Lookup(36853)
				});
			}

            /// <summary>
            /// Two directions match when ID, true angle, start location and airport code are all
            /// equal. Direction is not compared directly.
            /// </summary>
            public bool IsEqualTo(AirportRunway.DirectionalRunway dr) {
                Coordinate coordinate;
                if (this.ID == dr.ID && this.TrueAngle == dr.TrueAngle)
                {
                    coordinate = this.StartLocation;
                    if (coordinate.IsEqualTo(dr.StartLocation) && this.Runway.AirportCode == dr.Runway.AirportCode)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Created on first read and kept until ClearCandidateResult. A fresh result starts in
            /// the Unknown phase with the minimum update time.
            /// </summary>
            public AirportRunway.RunwayCandidateResult CandidateResult
			{
				get
				{
					if (this._candidateResult == null)
					{
						this._candidateResult = new AirportRunway.RunwayCandidateResult(this);
					}
					return this._candidateResult;
				}
			}

			/// <summary>
			/// Dropping the result discards its phase history. The next read of CandidateResult
			/// starts from scratch.
			/// </summary>
			public void ClearCandidateResult()
			{
				this._candidateResult = null;
			}

			/// <summary>
			/// Readable anywhere, but only code in the same assembly can set it.
			/// </summary>
			public bool IsHighlighted
			{
				get
				{
					return this._isHighlighted;
				}
				internal set
				{
					this._isHighlighted = value;
				}
			}
		}
	}
}
