/*
 * Finds the folder where Windows Error Reporting's LocalDumps settings write dumps for one
 * process, with environment variables expanded. A missing key, an empty value or any registry
 * error gives null.
 */
namespace Welletec.AU.CrashReportPlugin
{
    using System;

    /// <summary>
    /// Dump-folder lookup of CrashReportControl, kept apart from the control so that it loads
    /// without WPF.
    /// </summary>
    internal static class DumpFolders
    {
        internal static string GetDumpsDir(string processName)
        {
            try
            {
                // The key is named after the executable: processName "app" opens
                // LocalDumps\app.exe.
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default)
                    .OpenSubKey($@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\{processName}.exe", false))
                {
                    var folder = key?.GetValue("DumpFolder")?.ToString();
                    if(!string.IsNullOrEmpty(folder))
                    {
                        return Environment.ExpandEnvironmentVariables(folder);
                    }
                }
            }
            catch {}

            return null;
        }
    }
}
