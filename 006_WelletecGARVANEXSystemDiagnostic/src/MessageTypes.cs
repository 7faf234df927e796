/*
 * Severity passed with each ReportLogger.SendLogMessage call; Error is 0 and so is the default.
 */
namespace Welletec.GARVANEX.SystemDiagnostic
{
    public enum MessageTypes
    {
        Error = 0,
        Warning = 1,
        Debug = 2
    }
}
