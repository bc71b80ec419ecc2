namespace lorriRo
{
	/// <summary>
	/// A yes/no flag that may also be unknown (airport and runway attributes that the data may
	/// leave out).
	/// </summary>
	public enum Bool3 : byte
	{
		Unknown,
		Yes,
		No
	}
}
