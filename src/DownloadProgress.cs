/*
 * Carries two byte counts for a download: bytes received so far and the total.
 */
namespace Torrirex.WebSetup
{
    internal sealed class DownloadProgress
    {
        public long Received { get; set; }

        public long Total { get; set; }
    }
}
