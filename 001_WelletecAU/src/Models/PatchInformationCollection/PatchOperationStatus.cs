/*
 * Download and install stages of a patch; GetPatch itself reports only DownloadRunning and
 * DownloadFailed.
 */
namespace Welletec.AU.Models.PatchInformationCollection
{
    public enum PatchOperationStatus
    {
        DownloadFailed,
        DownloadRunning,
        DownloadNone,
        DownloadComplete,
        DownloadPartialComplete,
        InstallRunning,
        InstallFailed,
        InstallComplete,
        Unknown
    }
}
