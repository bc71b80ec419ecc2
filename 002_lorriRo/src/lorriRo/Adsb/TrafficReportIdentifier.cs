/*
 * Packs an address type into the top 8 bits of one uint and a 24-bit address into the low 24 bits.
 */
using lorriRo.Data;
using static lorriRo.Utilities;
namespace lorriRo.Adsb
{
	public struct TrafficReportIdentifier
	{
		internal readonly uint packedValue;

		public uint Address => packedValue & 0xffffff;
		public AddressType AddressType => (AddressType) (packedValue >> 24);
		
		public TrafficReportIdentifier(uint address, AddressType addressType)
		{
			// The parts are added, not masked, so the address must fit in 24 bits.
			packedValue = address + ((uint) addressType << 24);
		}

		public override string ToString() { return "ID " + Address + " " + AddressType + "."; }
	}
}
