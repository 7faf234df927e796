using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// The reports of the plug-in page: the dumps (*.dmp) in the report folder that
    /// SettingsControl reads through RegistryData. A report counts as sent while a
    /// "&lt;dump&gt;.sent" marker lies beside it.
    /// </summary>
    internal static class ReportFolder
    {
        /// <summary>
        /// ReportsPath under DiagnosticSettings, or CommonApplicationData\WELLETEC\ApplicationCrashReports
        /// when it is missing or empty, as SettingsViewModel reads it.
        /// </summary>
        internal static string GetPath()
        {
            var readPath = RegistryData.GetLocalMachineReadOnly("ReportsPath", "DiagnosticSettings");
            return readPath != null && readPath.ToString() != "" ? readPath.ToString() : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "ApplicationCrashReports");
        }

        /// <summary>
        /// Dumps written from the start day through the end day, newest first; at most
        /// limitSize of them unless it is -1.
        /// </summary>
        internal static List<DiagnosticReportContainer> Read(string folder, DateTime start, DateTime end, int limitSize)
        {
            if (!Directory.Exists(folder))
                return new List<DiagnosticReportContainer>();

            var destination = RegistryData.GetLocalMachineReadOnly("DestinationType", "DiagnosticSettings");
            var files = new DirectoryInfo(folder).GetFiles("*.dmp")
                .Where(f => f.LastWriteTime >= start.Date && f.LastWriteTime < end.Date.AddDays(1))
                .OrderByDescending(f => f.LastWriteTime);

            return (limitSize == -1 ? files : files.Take(limitSize)).Select(f => new DiagnosticReportContainer
            {
                // WER names a dump "<process>.exe.<pid>.dmp".
                ProcessName = f.Name.Split(new[] { ".exe." }, StringSplitOptions.None)[0].Replace(".dmp", ""),
                MinidumpPath = f.FullName,
                IsSent = File.Exists(f.FullName + ".sent"),
                ServerType = (DiagnosticServerType)Convert.ToInt32(destination ?? 0)
            }).ToList();
        }

        internal static void MarkSent(DiagnosticReportContainer report) => File.WriteAllText(report.MinidumpPath + ".sent", DateTime.Now.ToString("o"));

        internal static void Delete(DiagnosticReportContainer report)
        {
            File.Delete(report.MinidumpPath + ".sent");
            File.Delete(report.MinidumpPath);
        }
    }
}
