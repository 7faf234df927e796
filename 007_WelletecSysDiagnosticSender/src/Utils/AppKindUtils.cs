using Welletec.Coredump.Sender.Service.Impls;

namespace Welletec.SysDiagnostic.Sender.Utils;

public static class AppKindUtils
{
    private static readonly IReadOnlyDictionary<AppKind, string> AppNames = new Dictionary<AppKind, string>
    {
        [AppKind.kompas] = "KOMPAS-3D",
        [AppKind.viewer] = "KOMPAS-3D Viewer",
        [AppKind.ksinvisible] = "KOMPAS-3D Invisible",
    };

    /// <summary>
    /// The application name for a crash record (coredumpinfo_*.json): the known product name of its
    /// proc_name, else proc_name itself; empty when the record cannot be read.
    /// </summary>
    public static string GetAppNameByReportFilePath(string reportFilePath)
    {
        try
        {
            var procName = CoredumpctlParser.ReadAndValidateCoredumpctlInfo(reportFilePath).ProcName;
            try
            {
                return AppNames[Welletec.Coredump.Sender.Utils.AppKindUtils.GetAppKindByProcName(procName)];
            }
            catch (InvalidOperationException)
            {
                return procName;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Cannot read the app name from {Path}", reportFilePath);
            return string.Empty;
        }
    }
}
