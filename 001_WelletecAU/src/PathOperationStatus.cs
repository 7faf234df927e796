/*
 * Lists download and install states of an operation, plus an unknown fallback.
 */
namespace Welletec.AU
{
    public enum PathOperationStatus
    {
        DownloadFailed,
        DownloadRunning,
        DownloadNone,
        DownloadComplite,
        DownloadPartialComplite,
        InstallRunning,
        InstallFailed,
        InstallComlite,
        Unknow
    }
}
