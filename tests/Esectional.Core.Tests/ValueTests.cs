using lorriRo;
using Xunit;

namespace Esectional.Core.Tests
{
	/// <summary>
	/// The core values' unit rules that compile now (Altitude, IntegerFloats) and the hidden-string
	/// markers.
	/// </summary>
	public class ValueTests
	{
		[Fact]
		public void AltitudeConvertsAndRounds()
		{
			Assert.Equal(3281, Altitude.FromMeters(1000).Feet);
			Assert.Equal(4500, Altitude.FromFeet(4260).Round(Altitude.FromFeet(500)).Feet);
			Assert.Equal(4500, Altitude.FromFeet(4010).RoundUp(Altitude.FromFeet(500)).Feet);
			Assert.True((Altitude.Null + Altitude.FromFeet(100)).IsNull);
			Assert.Equal("FL180", Altitude.FromFeet(18000).ToPrettyString());
			Assert.Equal(0.5, new IntegerFloats.Scalar10 { _Units = 512 }.Value);
		}

		[Fact]
		public void HiddenStringsAreMarkersOfTheirKey()
		{
			Assert.Equal("S100439", StringTable.Lookup(100439));
			Assert.Equal("S48591", StringLookup.Get(48591));
			Assert.Equal("S220346", StringResources.Lookup(220346));
		}
	}
}
