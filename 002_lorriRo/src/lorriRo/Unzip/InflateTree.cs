/*
 * Selects which Huffman lookup table inflation decodes with, by pointing the public active fields
 * at a static or dynamic table.
 */
namespace lorriRo.Unzip
{
	public class InflateTree
	{
		private const int MaxLitLenCodes = 286;
		private const int MaxDistCodes = 30;
		private const int MaxCodeLenCodes = 19;
		private const int MaxBits = 15;
		/// <summary>
		/// ActiveTree refers to the chosen private array itself, not a copy.
		/// </summary>
		public int[] ActiveTree;
		public int ActiveBitMask;
		private int[] huffmanStaticTree;
		private int huffmanStaticBitMask;
		private int[] huffmanDynamicTree;
		private int[] huffmanCodeLengthTreeBitsLength;
		private int[] huffmanCodeLengthTreeCode;

		public void SetStatic()
		{
			this.ActiveTree = this.huffmanStaticTree;
			this.ActiveBitMask = this.huffmanStaticBitMask;
		}

		public void SetDynamic()
		{
			this.ActiveTree = this.huffmanDynamicTree;
		}
	}
}
