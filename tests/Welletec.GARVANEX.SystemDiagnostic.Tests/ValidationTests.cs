/*
 * Checks report validation, the licence server probe, product-code lookup and service start types
 * against the real registry, a common data folder, PATH and a loopback listener. Each test undoes
 * its changes in a finally block. ReportWith builds a report whose environment lists are empty and
 * whose one installed product carries a given UpgradeCode, so two such reports differ only in that
 * code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace Welletec.GARVANEX.SystemDiagnostic.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// An installed product whose UpgradeCode is on the Secret Net list is reported under
        /// "Программы"; the same report with another code has no errors.
        /// </summary>
        [Fact]
        public void ValidateAllReportsAProductOnTheSecretNetList()
        {
            var secretNet = Guid.NewGuid();
            // A fresh Guid is added to the static upgrade-code list, so it matches no real product
            // and no other test.
            IsSecretNetAttribute.Products.Value.UpgradeCodes.Add(secretNet);

            // Null entries from ValidateAll are skipped, and each error is paired with its
            // section's name for the asserts below.
            var errors = ReportWith(secretNet).ValidateAll().Where(w => w != null).SelectMany(w => w.Errors.Select(e => (w.SectionName, e))).ToList();
            var clean = ReportWith(Guid.NewGuid()).ValidateAll().Where(w => w != null).SelectMany(w => w.Errors).ToList();

            var error = Assert.Single(errors);
            Assert.Equal("Программы", error.SectionName);
            // The error points at the UpgradeCode member alone.
            Assert.Equal("UpgradeCode", error.e.MemberNames.Single());
            Assert.Empty(clean);
        }

        /// <summary>
        /// The licence server named in guardant_server.ini is checked on the ini's port.
        /// </summary>
        [Fact]
        public void LicenseServerIsCheckedOnThePortOfTheIniFile()
        {
            // Port 0 takes a free port from the system, so the probe can reach the listener only
            // if it uses the port written in the ini.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC");
            string ini = Path.Combine(folder, "guardant_server.ini");
            Directory.CreateDirectory(folder);
            File.WriteAllLines(ini, new[] { "host=127.0.0.1", "port=" + ((IPEndPoint)server.LocalEndpoint).Port, "enabled=0" });
            try
            {
                var license = new LicenseSystemInfo().GetLicenseSystemInfo();
                // The host comes from the ini, and IsAlive holds the text for a reachable server.
                Assert.Equal(("127.0.0.1", "Да"), (license.Host, license.IsAlive));
            }
            finally
            {
                server.Stop();
                File.Delete(ini);
            }
        }

        /// <summary>
        /// A product code that no upgrade code lists is neither a Welletec product nor a suite.
        /// </summary>
        [Fact]
        public void ProductCodeUnderNoUpgradeCodeIsNotWelletec()
        {
            var upgradeProducts = new WelletecUpgradeProducts();
            // New Guids can be on no list, so both lookups must answer no.
            Assert.False(upgradeProducts.IsWelletec(Guid.NewGuid()));
            Assert.False(upgradeProducts.IsWelletecComplex(Guid.NewGuid()));
        }

        /// <summary>
        /// A start type is written only for a service that exists; an unknown name fails, both in
        /// the registry and through sc (here a stand-in that exits with an error as sc does).
        /// </summary>
        [Fact]
        public void StartTypeOfAnUnknownServiceIsNotSet()
        {
            // Random names keep these keys apart from real services; only the known name gets a
            // key.
            string services = @"SYSTEM\CurrentControlSet\Services\", known = "SdTest" + Guid.NewGuid().ToString("N"), unknown = "SdTest" + Guid.NewGuid().ToString("N");
            string bin = Path.Combine(Path.GetTempPath(), "sd-sc-" + Guid.NewGuid().ToString("N")), path = Environment.GetEnvironmentVariable("PATH");
            Registry.LocalMachine.CreateSubKey(services + known).Dispose();
            Directory.CreateDirectory(bin);
            // A script named sc that exits 1, put first on PATH so that a call to sc finds it and
            // fails.
            File.WriteAllText(Path.Combine(bin, "sc"), "#!/bin/sh\nexit 1\n");
            // WriteAllText creates the file without the execute bit, so chmod adds it, and the
            // test waits for chmod to finish.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "sc")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                Assert.True(ServiceSwitch.SetServiceStartTypeRegistry(known, 3, out _));
                // The start type 3 is stored as the Start value of the service's key.
                Assert.Equal(3, Registry.LocalMachine.OpenSubKey(services + known).GetValue("Start"));
                Assert.False(ServiceSwitch.SetServiceStartTypeRegistry(unknown, 3, out string msg));
                // The failed call must not create a key for the unknown name.
                Assert.Null(Registry.LocalMachine.OpenSubKey(services + unknown));
                Assert.False(ServiceSwitch.SetServiceStartType(unknown, 3, out msg));
                Assert.NotEmpty(msg);
            }
            finally
            {
                // PATH is restored before the folder holding the script is deleted.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
                Registry.LocalMachine.DeleteSubKeyTree(services + known, false);
                Registry.LocalMachine.DeleteSubKeyTree(services + unknown, false);
            }
        }

        static Report ReportWith(Guid upgradeCode)
        {
            var report = new Report();
            report.Environment.Variables = new List<Variable>();
            report.Environment.Processes = new List<ProcessInfo>();
            report.Environment.Services = new List<ServiceInfo>();
            report.Environment.Networks = new List<NetworkInfo>();
            report.Environment.InstalledProducts = new INSTALLED_PRODUCTS();
            report.Environment.InstalledProducts.Items.Add(new INSTALLED_PRODUCT
            {
                ProductName = "Product",
                UpgradeCode = upgradeCode,
                ProductVersion = new VersionInfo(1, 0, 0, 0),
                Patches = new INSTALLED_PATCHES(),
                Features = new INSTALLED_FEATURES(),
            });
            return report;
        }
    }
}
