/*
 * Copies logs for a PID into distDir; delta defaults to zero.
 */
namespace Welletec.Coredump.Sender.Service;

internal interface IAppLogService
{
    void FindAndCopyLogs(string PID, string distDir, DateTime fromTime, TimeSpan delta = default);
}
