/*
 * Outcome codes a download can report; Success is first, so it is the default value.
 */
namespace lorriRo.Utils
{
	public enum DownloadResult
	{
		Success,
		Failed,
		FailedCRC,
        FailedSameSizeFile,
        Skipped,
        Dupe
	};
}
