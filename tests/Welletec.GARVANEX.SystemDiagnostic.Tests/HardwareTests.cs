/*
 * Writes a DxDiag-style XML file with two display devices and checks how HardwareInfo splits each
 * device's CurrentMode into monitor fields.
 */
using System.IO;
using Xunit;

namespace Welletec.GARVANEX.SystemDiagnostic.Tests
{
    public class HardwareTests
    {
        /// <summary>
        /// Monitors come from the DisplayDevices of a DxDiag file of another computer.
        /// </summary>
        [Fact]
        public void MonitorsAreReadFromADxDiagFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<?xml version=\"1.0\"?>\n<DxDiag><DisplayDevices>" +
                Device("Generic PnP Monitor", "1920 x 1080 (32 bit) (60Hz)") +
                Device("Projector", "unknown") +
                "</DisplayDevices></DxDiag>");
            try
            {
                var hardware = new HardwareInfo().GetHardwareInfo(file);

                Assert.Equal(2, hardware.Monitors.Count);
                var monitor = hardware.Monitors[0];
                Assert.Equal("Generic PnP Monitor", monitor.MonitorName);
                // From "1920 x 1080 (32 bit) (60Hz)" come width 1920, height 1080, colour depth
                // "32 bit" and refresh rate "60Hz"; the tuple lists height first.
                Assert.Equal(("1080", "1920"), (monitor.ScreenHeight, monitor.ScreenWidth));
                Assert.Equal("60Hz", monitor.RefreshRate);
                Assert.Equal("32 bit", monitor.ColorDepth);
                // A mode of just unknown still yields a monitor, with unknown as its refresh rate.
                Assert.Equal("unknown", hardware.Monitors[1].RefreshRate);
            }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// Only the name and the mode vary; the model and the id are the same for both devices.
        /// </summary>
        static string Device(string name, string mode) =>
            $"<DisplayDevice><MonitorName>{name}</MonitorName><MonitorModel>M</MonitorModel><MonitorId>ID1</MonitorId><CurrentMode>{mode}</CurrentMode></DisplayDevice>";
    }
}
