using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;

namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// The send step of SendSDReportWindow, kept apart from the window so that it loads without
    /// WPF: the JSON file the sender console reads, the console's run and its exit codes.
    /// </summary>
    internal static class SenderConsole
    {
        static string senderDirName = "Sender";

        /// <summary>
        /// The helper reads this file. DataContractJsonSerializer uses the field names as JSON
        /// keys, so renaming a field changes the file format.
        /// </summary>
        [DataContract]
        class JsonData
        {
            [DataMember]
            public string agentId;
            [DataMember]
            public string comment;
            [DataMember]
            public string appName;
            [DataMember]
            public string minidumpPath;

        }

        /// <summary>
        /// Writes the report's JSON to a new file in the temporary folder and returns its path.
        /// </summary>
        internal static string WriteJson(DiagnosticReportContainer report, string comment)
        {
            var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            var subkey = reg?.OpenSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0", false);
            var agentId = subkey?.GetValue("AgentSupervisor")?.ToString();

            // Without the registry value the agent id is a fixed all-'f' GUID, so the field is
            // never empty.
            if (string.IsNullOrEmpty(agentId))
                agentId = "ffffffff-ffff-ffff-ffff-ffffffffffff";

            var serializer = new DataContractJsonSerializer(typeof(JsonData));
            var jsonData = new JsonData
            {
                agentId = agentId,
                comment = comment ,
                appName = report.ProcessName,
                minidumpPath = report.MinidumpPath
            };


            var utfData = string.Empty;
            using (var jsonStream = new MemoryStream())
            {
                serializer.WriteObject(jsonStream, jsonData);
                utfData = System.Text.Encoding.UTF8.GetString(jsonStream.ToArray());
            }

            // ChangeExtension replaces the extension of the random 8.3 name, e.g. "a1b2c3d4.e5f"
            // becomes "a1b2c3d4.json".
            var pathToJson = Path.ChangeExtension(Path.Combine(Path.GetTempPath(),Path.GetRandomFileName()), ".json");
            // WriteAllText writes UTF-8 without a byte order mark.
            File.WriteAllText(pathToJson, utfData);
            return pathToJson;
        }

        /// <summary>
        /// Runs the helper from the Sender folder beside this assembly, with the JSON file path as
        /// its only argument, and returns its exit code. The caller is blocked until the helper
        /// exits; a failure to start it throws.
        /// </summary>
        internal static int Run(string pathToJson)
        {
            string basedir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ProcessStartInfo startinfo = new ProcessStartInfo()
            {
                FileName = Path.Combine(basedir, senderDirName, "Welletec.SysDiagnostic.Sender.Console.exe"),
                Arguments = "\"" + pathToJson + "\"",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            };
            var p = Process.Start(startinfo);
            p.WaitForExit();
            return p.ExitCode;
        }

        /// <summary>
        /// Exit code 3 means sending failed and the report was kept locally. Any other non-zero
        /// code gets a generic failure message, and 0 shows nothing (null).
        /// </summary>
        internal static string ExitMessage(int exitCode)
        {
            if (exitCode == 3)
                return "Не удалось отправить отчет, проверьте соединение с сетью.\nОтчет был сохранен локально.";
            else if (exitCode != 0)
                return "Не удалось отправить отчет.";
            return null;
        }
    }
}
