namespace lorriRo
{
	/// <summary>
	/// The resource-text table (ResTxt by number), hidden like StringTable: each lookup returns
	/// the marker of its key.
	/// </summary>
	public static class TextTools
	{
		public static string ResTxt(int key)
		{
			return StringTable.Lookup(key);
		}
	}
}
