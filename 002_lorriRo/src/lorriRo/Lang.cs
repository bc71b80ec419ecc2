namespace lorriRo
{
	/// <summary>
	/// Named texts of the flight-log and instrument windows, looked up by key. Their text is not
	/// part of the sources: like Res and the numbered string tables, each lookup returns a marker
	/// made from its key alone.
	/// </summary>
	internal static class Lang
	{
		public static string GetString(string key)
		{
			return key;
		}

		/// <summary>The date pattern of the flight-log list, looked up like the other texts.</summary>
		public static string DateFormat
		{
			get { return GetString(nameof(DateFormat)); }
		}
	}

	/// <summary>
	/// Punctuation texts of the menus (P.Period ends a sentence, Sp0Paren and ParenSp put a count in brackets); like Res, each is a marker made
	/// from its key alone.
	/// </summary>
	internal static class P
	{
		public const string Period = nameof(Period);
		public const string Sp0Paren = nameof(Sp0Paren);
		public const string ParenSp = nameof(ParenSp);
	}
}
