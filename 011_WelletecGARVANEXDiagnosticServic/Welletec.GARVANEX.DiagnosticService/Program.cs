/*
 * Windows service that writes a system diagnostic report in the background. Main either registers
 * the service with sc.exe ("install", in any letter case) and returns sc's exit code, or hands the
 * process to ServiceBase.Run, which blocks until the service stops. OnStart runs Collect on a
 * background thread. Collect finds the console user through WMI, builds the report for that user
 * and writes SD_info.xml under the common application data folder. Errors are logged, never
 * thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using Welletec.GARVANEX.DiagnosticService.Common;
using Welletec.GARVANEX.SystemDiagnostic;

namespace Welletec.GARVANEX.DiagnosticService
{
    /// <summary>
    /// Служба WelletecGARVANEXDiagnostic: при запуске собирает отчет о системе для пользователя
    /// консольного сеанса и сохраняет его в %ProgramData%\WELLETEC\DiagnosticService.
    /// "install" регистрирует службу (так ее вызывает Welletec.AU.Updater /diag).
    /// </summary>
    public class Program : ServiceBase
    {
        public const string Name = "WelletecGARVANEXDiagnostic";

        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0].Equals("install", StringComparison.OrdinalIgnoreCase))
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                // The escaped inner quotes keep an executable path that contains spaces as one
                // token in the service's command line. sc needs the space after "binPath=" and
                // "start=".
                using (var sc = Process.Start(new ProcessStartInfo("sc", $"create {Name} binPath= \"\\\"{exe}\\\"\" start= auto DisplayName= \"WELLETEC GARVANEX Diagnostic\"") { UseShellExecute = false }))
                {
                    sc.WaitForExit();
                    return sc.ExitCode;
                }
            }
            Run(new Program { ServiceName = Name });
            return 0;
        }

        /// <summary>
        /// The service control manager waits for OnStart, so collection runs on its own thread. As
        /// a background thread it does not keep the process alive once the service stops.
        /// </summary>
        protected override void OnStart(string[] args) => new Thread(Collect) { IsBackground = true }.Start();

        /// <summary>
        /// Builds and saves the report; the crash-report plug-in runs it too, to collect on request.
        /// </summary>
        public static void Collect()
        {
            try
            {
                var user = ConsoleUser();
                string userName = string.IsNullOrEmpty(user?.UserName) ? null : string.IsNullOrEmpty(user.Domain) ? user.UserName : user.Domain + "\\" + user.UserName;
                var report = new Report().GetReport(true, true, true, true, true, true, true, userName);
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "DiagnosticService");
                // Creates any missing parent folders and does nothing when the folder already
                // exists.
                Directory.CreateDirectory(folder);
                XmlReport.CreateReport(report, Path.Combine(folder, "SD_info.xml"));
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"DiagnosticService: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Error);
            }
        }

        /// <summary>
        /// Пользователь консольного сеанса (Win32_ComputerSystem.UserName, "ДОМЕН\имя"); null, если
        /// никто не вошел или WMI недоступен.
        /// </summary>
        private static UserData ConsoleUser()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                {
                    // Win32_ComputerSystem.UserName names the console session's user and is empty
                    // when nobody is logged on there.
                    string name = searcher.Get().Cast<ManagementObject>().Select(c => c["UserName"]?.ToString()).FirstOrDefault(c => !string.IsNullOrEmpty(c));
                    if (name == null) return null;
                    int slash = name.IndexOf('\\');
                    // Splits at the first backslash. Without one, slash is -1, so Domain is "" and
                    // Substring(0) keeps the whole name.
                    return new UserData { Domain = slash < 0 ? "" : name.Substring(0, slash), UserName = name.Substring(slash + 1) };
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"DiagnosticService: {ex.Message}\r\n", MessageTypes.Warning);
                return null;
            }
        }
    }
}
