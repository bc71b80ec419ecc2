/*
 * Lists four download outcomes with implicit values 0 to 3 in declared order, so Success is 0.
 */
namespace lorriRo.Updating {
    public enum DownloadResult
    {
        Success,
        Failed,
        FailedSameSizeFile,
        Skipped,
    }
}
