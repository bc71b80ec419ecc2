/*
 * Outcome codes for one download: success, failure kinds, skipped or duplicate.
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
        Dupe,
    }
}
