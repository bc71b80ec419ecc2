namespace lorriRo.Forms
{
	/// <summary>
	/// Icon shown beside a message.
	/// </summary>
	public enum iMessageBoxIcon
	{
		Information
	}
}
