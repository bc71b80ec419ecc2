[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Esectional.Account.Tests")]

namespace lorriRo
{
	/// <summary>
	/// Result of an account web-service call. The server answers with the name of one of these
	/// (AccountApi.ApiResponse parses it by name). Success is the name some callers test for an
	/// accepted answer, so it is the same value as Accepted.
	/// </summary>
	public enum ServiceResult
	{
		Accepted,
		Rejected,
		CommunicationsFailed,
		Success = Accepted,
	}
}
