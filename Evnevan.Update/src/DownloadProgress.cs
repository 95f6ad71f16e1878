/*
 * Reports bytes received so far together with the current download stage.
 */
namespace Evnevan.Update
{
    public sealed record DownloadProgress(long ReceivedBytes, DownloadStage Stage);
}
