/*
 * Builds a SystemInfoReport whose OperatingSystem section describes the host. Defaults of
 * "Unknown" and 0 are set first. Only on Linux is each field then filled by a helper that reads
 * /proc files, /etc/os-release, environment variables or the output of `last`. The helpers that
 * touch files or processes catch their own exceptions, log a warning and return a fallback value,
 * so one unreadable source does not stop the report.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using Welletec.Coredump.Sender.Models;
using Serilog;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;

namespace Welletec.Coredump.Sender.Service.Impls
{
    internal class SystemInfoServiceImpl : ISystemInfoService
    {
        static readonly ILogger _logger = Log.ForContext<SystemInfoServiceImpl>();


        /// <summary>
        /// Only the OperatingSystem section is filled here; other report parts keep whatever
        /// defaults SystemInfoReport has.
        /// </summary>
        public SystemInfoReport MakeSystemInfoReport()
        {
            return new SystemInfoReport
            {
                OperatingSystem = MakeOperatingSystemInfo()
            };
        }

        /// <summary>
        /// ProcessorCount is the logical count on every platform. On non-Linux hosts fields such as
        /// ProcessorCoreCount and LastLogonUser stay unset.
        /// </summary>
        private static OperatingSystemInfo MakeOperatingSystemInfo()
        {
            var systemInfo = new OperatingSystemInfo
            {
                ProcessorCount = Environment.ProcessorCount,
                Name = "Unknown",
                Version = "Unknown",
                DesktopEnvironment = "Unknown",
                TotalPhysicalMemory = 0,
                ProcessorFrequency = 0
            };

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                systemInfo.Name = RuntimeInformation.OSDescription;
                systemInfo.Version = GetDistroVersion();
                systemInfo.ProcessorCoreCount = GetPhysicalCoreCount();
                systemInfo.DesktopEnvironment = GetDesktopEnvironment();
                systemInfo.TotalPhysicalMemory = GetUnixMemory();
                systemInfo.LastLogonUser = GetLastLogonUser();
                systemInfo.ProcessorFrequency = GetCpuFrequency();
                systemInfo.SystemLocale = GetSystemLocale();
                systemInfo.DepPolicy = GetDepPolicy();
                systemInfo.IsUacEnabled = GetIsUacEnabled();
            }
            return systemInfo;
        }

        private static string GetDesktopEnvironment()
        {
            // Returns the desktop name the session exports, or "Unknown" when the variable is not
            // set.
            return Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "Unknown";
        }

        private static ulong GetUnixMemory()
        {
            try
            {
                var content = File.ReadAllText("/proc/meminfo");
                // Uses the first /proc/meminfo line, "MemTotal: 16318480 kB", taking its first
                // number and converting kB to bytes: 16318480 * 1024 = 16710123520.
                return ulong.Parse(content.Split('\n')[0].Split(':')[1].Trim().Split(' ')[0]) * 1024;
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error reading /proc/meminfo: {ex.Message}");
                return 0;
            }
        }

        private static string GetLastLogonUser()
        {
            try
            {
                // Runs "last -n 1" to read the most recent login record. Non-Unix hosts fall back
                // to the current process user.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "last",
                        Arguments = "-n 1",
                        RedirectStandardOutput = true,
                        UseShellExecute = false
                    };
                    using (var proc = Process.Start(startInfo))
                    {
                        // Output is read to the end before WaitForExit so the child cannot stall
                        // on a full output pipe.
                        var output = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit();
                        // The filter skips blank lines, reboot records and the "wtmp begins"
                        // footer, then takes the first token. For "someuser pts/0 ..." that is
                        // "someuser"; no such line gives "Unknown".
                        return output.Split('\n')
                                     .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line) && !line.Contains("reboot") && !line.Contains("wtmp"))?
                                     .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                     .FirstOrDefault() ?? "Unknown";
                    }
                }
                return Environment.UserName;

            }
            catch (Exception ex)
            {
                _logger.Warning($"Error retrieving last logon user: {ex.Message}");
                return "Unknown";
            }
        }


        private static int GetCpuFrequency()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // Takes the first "cpu MHz" line, for example "cpu MHz : 2893.604", and rounds
                    // it to 2894. InvariantCulture makes "." parse as the decimal point under any
                    // locale.
                    var freqLine = File.ReadAllText("/proc/cpuinfo")
                                       .Split('\n')
                                       .FirstOrDefault(line => line.StartsWith("cpu MHz"));
                    // With no "cpu MHz" line, the string "0" is parsed and 0 is returned.
                    return (int)Math.Round(double.Parse(freqLine?.Split(':')[1].Trim() ?? "0", CultureInfo.InvariantCulture));
                }

                return 0;
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error retrieving CPU frequency: {ex.Message}");
                return 0;
            }
        }


        /// <summary>
        /// Parses KEY=value lines, splitting at the first "=" and stripping surrounding quotes, so
        /// VERSION_ID="12" becomes "12". Keys ignore case, and a repeated key keeps its last value.
        /// A missing or unreadable file yields an empty or partial dictionary.
        /// </summary>
        private static Dictionary<string, string> ParseOsRelease()
        {
            var osReleaseData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (File.Exists("/etc/os-release"))
            {
                try
                {
                    foreach (var line in File.ReadLines("/etc/os-release"))
                    {
                        if (string.IsNullOrWhiteSpace(line) || !line.Contains("="))
                            continue;

                        var parts = line.Split('=', 2);
                        if (parts.Length == 2)
                        {
                            osReleaseData[parts[0].Trim()] = parts[1].Trim().Trim('"');
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Error parsing /etc/os-release: {ex.Message}");
                }
            }

            return osReleaseData;
        }


        /// <summary>
        /// VERSION_ID is preferred because it is a bare version. VERSION is used when only that key
        /// exists, and "Unknown" when neither does.
        /// </summary>
        private static string GetDistroVersion()
        {
            var osData = ParseOsRelease();

            if (osData.ContainsKey("VERSION_ID"))
            {
                return osData["VERSION_ID"];
            }

            if (osData.ContainsKey("VERSION"))
            {
                return osData["VERSION"];
            }

            return "Unknown";
        }

        private static string GetSystemLocale()
        {
            // LANG, for example "en_US.UTF-8", is used when set; otherwise the .NET current
            // culture name is used.
            return Environment.GetEnvironmentVariable("LANG") ?? CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// Returns "1" when the first "flags" line of /proc/cpuinfo lists the exact token "nx" and
        /// "0" otherwise. It returns "N/A" off Unix and "Unknown" on a read error.
        /// </summary>
        private static string GetDepPolicy()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    var cpuFlags = File.ReadAllText("/proc/cpuinfo")
                                       .Split('\n')
                                       .FirstOrDefault(line => line.StartsWith("flags"))?
                                       .Split(':')[1].Trim().Split(' ');

                    // With no "flags" line cpuFlags is null, which gives "0" rather than an error.
                    return cpuFlags?.Contains("nx") == true ? "1" : "0";
                }

                return "N/A";
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error retrieving DEP policy: {ex.Message}");
                return "Unknown";
            }
        }

        /// <summary>
        /// On Linux the result is true for any user other than root, compared ignoring case. On
        /// Windows and every other platform it is false.
        /// </summary>
        private static bool GetIsUacEnabled()
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return false;

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                try
                {
                    return !string.Equals(Environment.UserName, "root", StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Error determining UAC status on Linux: {ex.Message}");
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts distinct "physicalId-coreId" pairs in /proc/cpuinfo, so hyperthreads sharing a
        /// core count once. For example, 2 sockets with 4 cores of 2 threads each show 16
        /// processors but 8 pairs. No pairs falls back to the logical count, and an exception
        /// returns 0.
        /// </summary>
        private static int GetPhysicalCoreCount()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                try
                {
                    var uniqueCores = new HashSet<string>();
                    var lines = File.ReadAllLines("/proc/cpuinfo");

                    string physicalId = null, coreId = null;

                    foreach (var line in lines)
                    {
                        if (line.StartsWith("physical id"))
                            physicalId = line.Split(':')[1].Trim();

                        if (line.StartsWith("core id"))
                            coreId = line.Split(':')[1].Trim();

                        // Если получили оба значения, добавляем пару "physicalId-coreId"
                        if (!string.IsNullOrEmpty(physicalId) && !string.IsNullOrEmpty(coreId))
                        {
                            uniqueCores.Add($"{physicalId}-{coreId}");
                            // Both IDs are cleared after each pair, so a value from one processor
                            // block is never paired with a value from the next.
                            physicalId = coreId = null; // Сброс переменных для следующего блока
                        }
                    }

                    return uniqueCores.Count > 0 ? uniqueCores.Count : Environment.ProcessorCount;
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Error retrieving physical core count on Linux: {ex.Message}");
                    return 0;
                }
            }

            return Environment.ProcessorCount;
        }
    }
}
