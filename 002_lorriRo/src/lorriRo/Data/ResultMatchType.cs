namespace lorriRo.Data
{
	public enum ResultMatchType
	{
		None,
		Partial,
		Exact,
		Exact_Altered
	}
}
