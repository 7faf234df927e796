using NLog;
using Welletec.AU.DiagnosticServiceManagement;

namespace Welletec.AU.Updater
{
    /// <summary>
    /// Started by the ControlCenter's self-update with "/update &lt;msi&gt;" as it closes: installs the
    /// package and starts the ControlCenter again. With "/diag" registers the diagnostic service
    /// anew.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 1 && args[0] == DiagnosticServiceManager.UpdateArgs)
            {
                DiagnosticServiceManager.Update(args[1]);
                DiagnosticServiceManager.StartWelletecServices();
            }
            else if (args.Length > 0 && args[0] == DiagnosticServiceManager.DiagArgs)
            {
                DiagnosticServiceManager.Diag();
            }
            else
            {
                LogManager.GetCurrentClassLogger().Error($"Неизвестные аргументы: \"{string.Join(" ", args)}\"");
            }
            LogManager.Shutdown();
        }
    }
}
