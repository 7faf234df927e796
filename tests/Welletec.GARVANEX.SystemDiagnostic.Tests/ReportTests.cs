using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Welletec.GARVANEX.SystemDiagnostic.Tests
{
    /// <summary>
    /// The report job as a caller runs it: made-up product files in a shared catalogue (COD,
    /// found through the Loodsman CommonPath in the registry) and registry values; collect,
    /// save as .xml, load, compare. Hardware is left out: without WMI its fields stay null.
    /// </summary>
    public class ReportTests : IDisposable
    {
        const string LoodsmanKey = @"SOFTWARE\WOW6432Node\WELLETEC\Loodsman";
        readonly string folder = Path.Combine(Path.GetTempPath(), "sd-test-" + Guid.NewGuid().ToString("N"), "COD");

        public ReportTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Loodsman.ini"), "[Server]\r\nName=plm01\r\n");
            File.WriteAllBytes(Path.Combine(folder, "Loodsman.dll"), new byte[] { 1, 2, 3 });
            using (var key = Registry.LocalMachine.CreateSubKey(LoodsmanKey))
                key.SetValue("CommonPath", folder);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\WELLETEC\Loodsman\Test"))
                key.SetValue("Server", "plm01");
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(LoodsmanKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\WELLETEC\Loodsman\Test", false);
            Directory.Delete(Path.GetDirectoryName(folder), true);
        }

        [Fact]
        public void ReportSavedAsXmlLoadsBackEqualAndDiffersAfterAChange()
        {
            var report = new Report().GetReport(true, true, true, false, true, true, false);
            Assert.Contains(report.FileSystem.Files, f => f.Name == "Loodsman.ini");
            string file = Path.Combine(folder, "report.xml");

            XmlReport.CreateReport(report, file);
            var loaded = XmlReport.GetReportFromFile(file);

            Assert.True(report == loaded);
            Assert.False(report != loaded, "report != loaded");
            Assert.Contains(loaded.FileSystem.Files, f => f.Name == "Loodsman.ini");
            Assert.Contains("plm01", loaded.Environment.Registry.ToString());
            Assert.NotNull(loaded.Environment.LicenseSystem);

            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\WELLETEC\Loodsman\Test"))
                key.SetValue("Server", "plm02");
            var changed = new Report().GetReport(false, false, true, false, false, false, false);
            changed.Identification = loaded.Identification;
            changed.OperatingSystem = loaded.OperatingSystem;
            changed.Hardware = loaded.Hardware;
            changed.User = loaded.User;
            changed.FileSystem = loaded.FileSystem;

            Assert.True(changed != loaded);
            Assert.False(changed == loaded, "changed == loaded");
        }

        /// <summary>
        /// Without dxdiag (as here) collection fails; writing its file logs that and still
        /// returns the file's path.
        /// </summary>
        [Fact]
        public void DxDiagFileWriteSurvivesAFailedCollection()
        {
            Assert.EndsWith("SD_Info_dxdiag.xml", DxDiagInfo.WriteDxDiagIntoFile());
            Assert.EndsWith("SD_Info_dxdiag.xml", DxDiagInfoExternal.WriteDxDiagIntoFile());
        }

        /// <summary>
        /// Only GARVANEXLogs files changed within the period are kept. The fresh file's date has a
        /// day past 12, so under en-US (month first) it reads back only in the format it was written in.
        /// </summary>
        [Fact]
        public void ReportKeepsFreshGARVANEXLogsAndLeavesOutOlderOnes()
        {
            string logs = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\Temp\GARVANEXLogs";
            Directory.CreateDirectory(logs);
            string fresh = Path.Combine(logs, "fresh.log"), old = Path.Combine(logs, "old.log");
            File.WriteAllText(fresh, "fresh");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(fresh, DateTime.Today.Day >= 13 ? DateTime.Now : DateTime.Today.AddDays(13 - DateTime.Today.Day));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            try
            {
                var report = new Report().GetReport(false, false, false, false, false, true, false);
                Assert.Contains(report.FileSystem.Files, f => f.Name == "fresh.log");
                Assert.DoesNotContain(report.FileSystem.Files, f => f.Name == "old.log");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                Directory.Delete(logs, true);
            }
        }
    }
}
