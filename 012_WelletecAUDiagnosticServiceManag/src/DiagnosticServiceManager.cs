/*
 * Manages a Windows service and its installer package. It runs the sc tool and the service
 * executable as hidden child processes, reads the service's registry key, and drives Windows
 * Installer through its managed API. Update stops and deletes the service, silently removes two
 * earlier products if they are present, installs the cached MSI, then records the installed name
 * under the current user's registry. Diag reinstalls the service through the same stop, delete,
 * install and start helpers. Every helper goes through ExecuteProcess, which logs the child's
 * output and reduces its exit code or text to a boolean.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Welletec.AU.DiagnosticServiceManagement
{
    public static class DiagnosticServiceManager
    {
        /// <summary>
        /// Used by every sc call and by the registry path under Services, so all of them address
        /// the same service.
        /// </summary>
        static string ServiceName { get; } = "WelletecGARVANEXDiagnostic";
        public static string UpdateArgs { get; } = "/update";
        public static string DiagArgs { get; } = "/diag";

        public static void Update(string FileCacheName)
        {
            var NameCacheDistrib = new FileInfo(FileCacheName);
            // A missing package only logs an error. The return comes before the try, so the
            // closing message in finally that points to the log file is not written.
            if (!NameCacheDistrib.Exists)
            {
                LogManager.GetCurrentClassLogger().Error($"Не найден дистрибутив для обновления \"{NameCacheDistrib.FullName}\"");
                return;
            }
            try
            {
                System.Threading.Thread.Sleep(3000);
                StopService();
                UninstallService();
                // Drops the first nine characters of the full path, then takes the file name
                // without its extension. For example, C:\cache\pkg.msi becomes pkg.msi and then
                // pkg. A path shorter than nine characters makes Substring throw, and the outer
                // catch logs that.
                var NameDistrib = Path.GetFileNameWithoutExtension(NameCacheDistrib.FullName.Substring(9));

                Installer.SetInternalUI(InstallUIOptions.Silent);
                // The verbose log with a property dump is written beside the package as its name
                // plus .update.log. The true argument appends to an existing log, and the false
                // argument leaves per-line flushing off.
                Installer.EnableLog(InstallLogModes.Verbose | InstallLogModes.PropertyDump, $"{NameCacheDistrib.FullName}.update.log", true, false);

                // Each earlier product is removed only when its product code reports it installed.
                // Removal reruns its cached local package with REMOVE=ALL, and REBOOT=R suppresses
                // any reboot.
                var OldMSIFtp = new ProductInstallation("{A0B9A7C0-47CC-4C0A-B29A-1ADE66175DC0}");
                if (OldMSIFtp.IsInstalled)
                {
                    Installer.InstallProduct(OldMSIFtp.LocalPackage, "REMOVE=ALL REBOOT=R");
                }
                var OldMSIHttp = new ProductInstallation("{FC583EB2-FFB0-4A8F-B9F5-0E9BF3546DD3}");
                if (OldMSIHttp.IsInstalled)
                {
                    Installer.InstallProduct(OldMSIHttp.LocalPackage, "REMOVE=ALL REBOOT=R");
                }

                // InstallProduct throws on failure, so the log reset, UI reset, success message
                // and registry write below run only after a successful install.
                Installer.InstallProduct(NameCacheDistrib.FullName, "REBOOT=R UPGRADEAU=1");
                Installer.EnableLog(InstallLogModes.None, null);
                Installer.SetInternalUI(InstallUIOptions.Default);
                LogManager.GetCurrentClassLogger().Info($"Обновление {NameDistrib} установлено");
                try
                {
                    // Writes the installed name to HKCU. Any failure here is swallowed, so it
                    // cannot turn a finished install into a logged error.
                    RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser,
                        RegistryView.Default).CreateSubKey("SOFTWARE\\WELLETEC\\Welletec.Services").SetValue("SelfUpdate", NameDistrib);
                }
                catch { }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger().Error(exc.Message);
            }
            finally
            {
                // Runs after both success and a caught failure, pointing the reader to the
                // detailed installer log.
                LogManager.GetCurrentClassLogger().Info($"Подробности в журнале \"{NameCacheDistrib.FullName}.update.log\"");
            }
        }


        public static void StartWelletecServices()
        {
            try
            {
                LogManager.GetCurrentClassLogger().Info("Отменяется обновление, начинается запуск основной программы");
                // Disposing the Process object only releases its handle; the launched program
                // keeps running.
                using (var WelletecProcess = new Process())
                {
                    WelletecProcess.StartInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WELLETEC", "WELLETEC Services", "Welletec.AU.ControlCenter.exe"),
                    };
                    WelletecProcess.Start();
                }
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger().Error(exc.Message + exc.StackTrace);
            }
        }

        public static void Diag()
        {
            // The result of each step is ignored, so a failed stop or delete still goes on to
            // install and start.
            StopService();
            UninstallService();
            InstallService();
            StartService();
        }
        public static void StopService()
        {
            ExecuteProcess("sc", "stop " + ServiceName);
            // sc stop returns while the stop is still pending; waits up to 30 seconds for it to end.
            for (int i = 0; i < 30 && ExecuteProcess("sc", "query " + ServiceName, (str) => str.IndexOf("STOP_PENDING") >= 0); i++)
            {
                System.Threading.Thread.Sleep(1000);
            }
        }
        public static void UninstallService()
        {
            ExecuteProcess("sc", "delete " + ServiceName);
        }
        public static void InstallService()
        {
            // Registration is done by the service executable itself, run with the install
            // argument, rather than by sc.
            ExecuteProcess(CorrectServiceExePath ?? "", "install");
        }
        public static void StartService()
        {
            ExecuteProcess("sc", "start " + ServiceName);
        }
        public static bool IsServiceInstalled()
        {
            // sc exits with 0 only when the name resolves to an installed service, and
            // ExecuteProcess turns that into true.
            return ExecuteProcess("sc", "GetDisplayName " + ServiceName);
        }
        public static bool IsServiceCorrectlyInstalled()
        {
            RegistryKey ServiceKey = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\" + ServiceName);
            if (ServiceKey != null)
            {
                // Matches case-insensitively as a substring, so an ImagePath that is quoted or
                // carries extra arguments still counts as correct.
                if (ServiceKey.GetValue("ImagePath").ToString().IndexOf(
                    CorrectServiceExePath, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsServiceStarted()
        {
            // Success here comes from the text, not the exit code: the result is true when sc's
            // output or error text contains RUNNING.
            return ExecuteProcess("sc", "interrogate " + ServiceName, (str) => str.IndexOf("RUNNING") >= 0);
        }
        /// <summary>
        /// Возващен IsSuccesfull
        /// </summary>
        static bool ExecuteProcess(string ProcessName, string Arguments, Predicate<string> ExtraCondition = null)
        {
            // Returns the predicate's verdict when one is given, and otherwise whether the exit
            // code is 0. Any exception while starting or reading is logged together with the
            // command line and yields false.
            try
            {
                using (var Process = new Process())
                {
                    // Both streams are decoded with code page 866 before they are logged and
                    // matched.
                    Process.StartInfo = new ProcessStartInfo
                    {
                        FileName = ProcessName,
                        Arguments = Arguments,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.GetEncoding(866),
                        StandardErrorEncoding = Encoding.GetEncoding(866),
                    };
                    Process.Start();
                    // Both pipes are read before the wait, stderr alongside, so a full pipe cannot
                    // block the process.
                    var ErrRead = Process.StandardError.ReadToEndAsync();
                    var Output = Process.StandardOutput.ReadToEnd();
                    var Err = ErrRead.Result;
                    Process.WaitForExit();
                    if (!string.IsNullOrEmpty(Output))
                    {
                        LogManager.GetCurrentClassLogger().Info(Output);
                    }
                    if (!string.IsNullOrEmpty(Err))
                    {
                        LogManager.GetCurrentClassLogger().Error(Err);
                    }
                    // Output and Err are joined, so a predicate sees both streams; for example,
                    // STOP_PENDING still matches whichever stream it appears on.
                    return ExtraCondition != null ? ExtraCondition(Output + Err) :
                        Process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace + "\r\n" + ProcessName + "\r\n" + Arguments);
                return false;
            }
        }

        private static string CorrectServiceExePath
        {
            get
            {
                // With a debugger attached, the service executable is looked up under Plugins
                // beside the running assembly. Otherwise it is taken from the fixed install folder
                // under Program Files (x86), the same root StartWelletecServices uses.
                if (Debugger.IsAttached)
                {
                    return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "Plugins", "DiagnosticServicePlugin", "Welletec.GARVANEX.DiagnosticService.exe");
                }
                else
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                           "WELLETEC", "WELLETEC Services", "Plugins", "DiagnosticServicePlugin", "Welletec.GARVANEX.DiagnosticService.exe");
                }
            }
        }
    }
}
