/*
 * Tests the crash-report plug-in's helpers that need no UI: giving a report to the sender console,
 * finding the dump folder from the error-reporting registry key, and listing, marking and deleting
 * dumps in the reports folder. Each test instance makes its own temporary directory in the
 * constructor, and xUnit's call to Dispose after the test removes it with its contents.
 * SetMachineValue sets or deletes one HKLM value and returns the previous one, and the tests write
 * that back in finally so the registry is as before. The console test puts a shell script in the
 * plug-in's Sender folder; it copies its JSON argument and exits with a code read from a file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using Xunit;

namespace Welletec.AU.CrashReportPlugin.Tests
{
    /// <summary>
    /// Runs under Mono: its registry is file-backed, and no WPF type of the plug-in is touched.
    /// </summary>
    public class CrashReportTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form (no dashes) makes the folder unique for each test instance.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "crashreport-" + Guid.NewGuid().ToString("N"));

        public CrashReportTests() => Directory.CreateDirectory(dir);

        /// <summary>
        /// The recursive delete removes whatever the test wrote into the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>Sets a value under HKLM for the test's run, or deletes it with null; returns the one before.</summary>
        static object SetMachineValue(string subkey, string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(subkey))
            {
                // Read before the change: GetValue returns null when the value did not exist, and
                // passing that null back later deletes it again.
                var before = key.GetValue(name);
                // false makes DeleteValue skip a value that is absent instead of throwing.
                if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value);
                return before;
            }
        }

        /// <summary>The keys of the JSON file the sender console reads.</summary>
        [DataContract]
        class ConsoleInput
        {
            /// <summary>
            /// Field names must match the JSON keys exactly, because DataMember with no Name uses
            /// the member's name.
            /// </summary>
            [DataMember] public string agentId = null, comment = null, appName = null, minidumpPath = null;
        }

        [Fact]
        public void SendStepWritesTheConsoleJsonAndMapsItsExitCode()
        {
            // A stand-in console in Sender\ beside the plug-in: it keeps its argument's file and exits with the code it is given.
            var senderDir = Path.Combine(Path.GetDirectoryName(typeof(SenderConsole).Assembly.Location), "Sender");
            Directory.CreateDirectory(senderDir);
            var console = Path.Combine(senderDir, "Welletec.SysDiagnostic.Sender.Console.exe");
            // The script copies its first argument to input.json beside itself and exits with the
            // number in the file named code.
            File.WriteAllText(console, "#!/bin/sh\ncp \"$1\" \"$(dirname \"$0\")/input.json\"\nexit $(cat \"$(dirname \"$0\")/code\")\n");
            // chmod makes the script runnable, and WaitForExit ensures this is done before Run
            // starts it.
            Process.Start("chmod", "+x \"" + console + "\"").WaitForExit();

            const string agentKey = @"SOFTWARE\WELLETEC\GARVANEX3.0";
            var report = new DiagnosticReportContainer { ProcessName = "kViewer", MinidumpPath = Path.Combine(dir, "kViewer.exe.42.dmp") };
            // Saves the machine's agent identifier and clears it, so the first case runs without
            // one.
            var before = SetMachineValue(agentKey, "AgentSupervisor", null);
            try
            {
                // Three cases: no identifier with exit 0, then an identifier with exits 3 and 1;
                // Run must return each exit code unchanged.
                foreach (var (agent, code) in new[] { (null, 0), ("{0b5c7a1e-0000-4000-8000-000000000001}", 3), ("{0b5c7a1e-0000-4000-8000-000000000001}", 1) })
                {
                    SetMachineValue(agentKey, "AgentSupervisor", agent);
                    // The script reads this file when it exits, so each case sets the code that
                    // comes back.
                    File.WriteAllText(Path.Combine(senderDir, "code"), code.ToString());

                    // WriteJson's result is what Run gives the console as its first argument, and
                    // the script copies that file for the checks below.
                    Assert.Equal(code, SenderConsole.Run(SenderConsole.WriteJson(report, "Упало при открытии")));

                    using (var json = File.OpenRead(Path.Combine(senderDir, "input.json")))
                    {
                        var input = (ConsoleInput)new DataContractJsonSerializer(typeof(ConsoleInput)).ReadObject(json);
                        // With no AgentSupervisor value, the agent id falls back to the all-'f'
                        // GUID.
                        Assert.Equal(agent ?? "ffffffff-ffff-ffff-ffff-ffffffffffff", input.agentId);
                        Assert.Equal("Упало при открытии", input.comment);
                        Assert.Equal("kViewer", input.appName);
                        Assert.Equal(report.MinidumpPath, input.minidumpPath);
                    }
                }
            }
            finally
            {
                SetMachineValue(agentKey, "AgentSupervisor", before);
            }
            // Exit 0 gives no message; 3 and 1 give two different texts.
            Assert.Null(SenderConsole.ExitMessage(0));
            Assert.Contains("сохранен локально", SenderConsole.ExitMessage(3));
            Assert.Equal("Не удалось отправить отчет.", SenderConsole.ExitMessage(1));
        }

        [Fact]
        public void DumpFolderComesFromTheWerLocalDumpsKeyExpanded()
        {
            const string werKey = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\CrashReportTestApp.exe";
            // Set in this process, so %CRASHREPORT_TEST_DIR% in the stored value can expand to
            // dir.
            Environment.SetEnvironmentVariable("CRASHREPORT_TEST_DIR", dir);
            // Stored as text with a %VAR% reference; the check below expects the expanded path.
            SetMachineValue(werKey, "DumpFolder", "%CRASHREPORT_TEST_DIR%/CrashDumps");
            try
            {
                Assert.Equal(dir + "/CrashDumps", DumpFolders.GetDumpsDir("CrashReportTestApp"));
                // An executable with no LocalDumps subkey gives null.
                Assert.Null(DumpFolders.GetDumpsDir("CrashReportTestAppNotConfigured"));
            }
            finally
            {
                // Removes the whole per-application subkey; false skips the error if it is already
                // gone.
                Registry.LocalMachine.DeleteSubKeyTree(werKey, false);
            }
        }

        [Fact]
        public void ReportListHoldsTheDumpsOfThePeriodNewestFirstWithTheirSentFlag()
        {
            // Writes a small file and sets its write time back, since the listing filters and
            // sorts on that time.
            void Dump(string name, DateTime written)
            {
                File.WriteAllText(Path.Combine(dir, name), "MDMP");
                File.SetLastWriteTime(Path.Combine(dir, name), written);
            }
            // Three days ago and 23:00 today fall inside a 30-day window, forty days ago falls
            // outside it, and the .txt is not a dump.
            Dump("KOMPAS.exe.100.dmp", DateTime.Today.AddDays(-3));
            Dump("kHome.exe.200.dmp", DateTime.Today.AddHours(23));
            Dump("Polynom.exe.300.dmp", DateTime.Today.AddDays(-40));
            Dump("notes.txt", DateTime.Today);

            const string settingsKey = @"SOFTWARE\WELLETEC\Welletec.Services\DiagnosticSettings";
            var before = SetMachineValue(settingsKey, "ReportsPath", dir);
            try
            {
                var folder = ReportFolder.GetPath();
                Assert.Equal(dir, folder);

                // The dump written at 23:00 today is listed though the end bound is today at
                // midnight, so that bound covers the whole day. The last argument -1 returns every
                // match, and 1 returns only the newest.
                var all = ReportFolder.Read(folder, DateTime.Today.AddDays(-30), DateTime.Today, -1);
                Assert.Equal(new[] { "kHome", "KOMPAS" }, all.Select(r => r.ProcessName));
                Assert.False(all[0].IsSent);

                // A fresh Read sees the mark, so the sent flag is kept outside the returned
                // object.
                ReportFolder.MarkSent(all[0]);
                var newest = ReportFolder.Read(folder, DateTime.Today.AddDays(-30), DateTime.Today, 1);
                Assert.Equal(Path.Combine(dir, "kHome.exe.200.dmp"), newest.Single().MinidumpPath);
                Assert.True(newest.Single().IsSent);

                // Delete removes the dump, so the next read holds only the older one.
                ReportFolder.Delete(newest.Single());
                Assert.Equal(new[] { "KOMPAS" }, ReportFolder.Read(folder, DateTime.Today.AddDays(-30), DateTime.Today, -1).Select(r => r.ProcessName));
                // A folder that does not exist gives an empty list, not an exception.
                Assert.Empty(ReportFolder.Read(Path.Combine(dir, "missing"), DateTime.MinValue, DateTime.Today, -1));
            }
            finally
            {
                SetMachineValue(settingsKey, "ReportsPath", before);
            }
        }
    }
}
