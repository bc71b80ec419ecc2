/// <summary>
/// Text placement values for a label's style argument (the text's left padding).
/// </summary>
internal static class ObjectAlignment
{
	/// <summary>Text starts at the label's left edge.</summary>
	public const int Left = 0;
}
