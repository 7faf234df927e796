/*
 * Static wrapper that builds a new Report on each call and passes every collection flag, the
 * optional user name and the dxdiag path unchanged to its GetReport.
 */
namespace Welletec.GARVANEX.SystemDiagnostic
{
    public static class ReportExternal
    {
        public static Report GetReport(bool CollectId, bool CollectOS, bool CollectEnv, bool CollectHard, bool CollectUser, bool CollectFile, bool CollectSystemLogs, string UserName = null, string PathToDxDiag = null)
        {
            Report report = new Report();
            return report.GetReport(CollectId, CollectOS, CollectEnv, CollectHard, CollectUser, CollectFile, CollectSystemLogs, UserName, PathToDxDiag);
        }
    }
}
