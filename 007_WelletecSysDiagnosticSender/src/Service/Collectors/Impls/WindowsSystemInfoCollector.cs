/*
 * Gathers Windows-specific diagnostics and assembles them into one WindowsSpecificInfo. The
 * sources are registry keys for the OS name, version, UAC and .NET Framework installs, a dwmapi
 * call for desktop composition, and a WMI query of installed hotfixes. Each reader is independent
 * and catches its own failures, returning null or an empty result instead of throwing, so one
 * unreadable source does not stop the others. The hotfix path runs from QueryQuickFixEngineering,
 * which parses raw WMI rows, to BuildUpdatesInfo, which reduces them to a count, the newest
 * install time and up to ten KB ids.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Welletec.SysDiagnostic.Sender.Models;
using Microsoft.Win32;
using Serilog;

namespace Welletec.SysDiagnostic.Sender.Service.Collectors.Impls;

[SupportedOSPlatform("windows")]
internal sealed class WindowsSystemInfoCollector : IOsSpecificCollector
{
    private static readonly ILogger Logger = Log.ForContext<WindowsSystemInfoCollector>();

    /// <summary>
    /// Native call whose return value is an HRESULT; only 0 is treated as success by the caller.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmIsCompositionEnabled(out bool enabled);

    public OsFamily Family => OsFamily.Windows;

    public IOsSpecificInfo CollectSpecific()
    {
        // Runtime guard on top of the platform attribute, so a call on another OS yields an
        // UnknownSpecificInfo with a reason rather than failing in registry or native calls.
        if (!OperatingSystem.IsWindows())
        {
            return new UnknownSpecificInfo { Reason = "Not Windows" };
        }

        var (osVersion, displayVersion) = TryReadOsVersions();
        return new WindowsSpecificInfo
        {
            Os = new WindowsOsInfo
            {
                OsVersion = osVersion,
                DisplayVersion = displayVersion,
                AeroEnabled = TryReadAeroEnabled()
            },

            Security = new WindowsSecurityInfo
            {
                UacEnabled = TryReadUacEnabled()
            },

            DotNet = new WindowsDotNetInfo
            {
                InstalledNetFx = TryReadInstalledNetFx()
            },

            Updates = TryCollectUpdates()
        };
    }

    /// <summary>
    /// Returns null both when the HRESULT is nonzero and when the native call throws, so null means
    /// unknown rather than disabled.
    /// </summary>
    private static bool? TryReadAeroEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            var result = DwmIsCompositionEnabled(out var enabled);
            return result == 0 ? enabled : null;
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "DwmIsCompositionEnabled failed");
            return null;
        }
    }

    /// <summary>
    /// Lists the 4.x version first, then 3.5, 3.0 and 2.0 in that order, each only if detected, and
    /// returns null rather than an empty array when nothing is found.
    /// </summary>
    private static string[]? TryReadInstalledNetFx()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            var versions = new List<string>();

            var v4 = TryReadNetFx4Version();
            if (v4 != null)
            {
                versions.Add(v4);
            }

            TryAddLegacyNetFxVersion(versions, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "3.5");
            TryAddLegacyNetFxVersion(versions, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.0", "3.0");
            TryAddLegacyNetFxVersion(versions, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727", "2.0");

            return versions.Count > 0 ? versions.ToArray() : null;
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "InstalledNetFx collection failed");
            return null;
        }
    }

    private static string? TryReadNetFx4Version()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
            // Release must be stored as a DWORD (boxed int); a missing key, missing value or other
            // type gives null.
            if (key?.GetValue("Release") is not int release)
            {
                return null;
            }

            // Thresholds are checked from highest down and the first match wins, e.g. release
            // 528372 is below 533320 but at least 528040, so it maps to "4.8"; anything below
            // 378389 gives null.
            return release switch
            {
                >= 533320 => "4.8.1",
                >= 528040 => "4.8",
                >= 461808 => "4.7.2",
                >= 461308 => "4.7.1",
                >= 460798 => "4.7",
                >= 394802 => "4.6.2",
                >= 394254 => "4.6.1",
                >= 393295 => "4.6",
                >= 379893 => "4.5.2",
                >= 378675 => "4.5.1",
                >= 378389 => "4.5",
                _ => null
            };
        }
        catch (SystemException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds an entry only when Install is the int 1. A positive SP yields e.g. "3.5 SP1". Otherwise
    /// the bare label is added only if a Version string exists, so SP 0 with no Version adds
    /// nothing. Registry errors are swallowed silently.
    /// </summary>
    private static void TryAddLegacyNetFxVersion(List<string> versions, string regPath, string label)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(regPath);
            if (key?.GetValue("Install") is not int installFlag || installFlag != 1)
            {
                return;
            }

            var version = key.GetValue("Version") as string;
            var sp = key.GetValue("SP");

            if (sp is int spInt && spInt > 0)
            {
                versions.Add($"{label} SP{spInt}");
            }
            else if (version != null)
            {
                versions.Add(label);
            }
        }
        catch (SystemException)
        {
        }
    }

    /// <summary>
    /// HotFixId may be an empty string and Date is null when InstalledOn was missing or could not
    /// be parsed.
    /// </summary>
    internal readonly record struct UpdateEntry(string HotFixId, DateTimeOffset? Date);

    /// <summary>
    /// A successful query with no rows gives an explicit Count of 0, while an exception gives a
    /// WindowsUpdatesInfo with none of its fields set here.
    /// </summary>
    private static WindowsUpdatesInfo TryCollectUpdates()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new WindowsUpdatesInfo();
        }

        try
        {
            var updates = QueryQuickFixEngineering();
            if (updates == null || updates.Count == 0)
            {
                return new WindowsUpdatesInfo { Count = 0 };
            }

            return BuildUpdatesInfo(updates);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Windows Updates collection failed");
            return new WindowsUpdatesInfo();
        }
    }

    /// <summary>
    /// Count covers every entry with a non-blank id, not just the ten kept. Entries without a date
    /// sort as DateTimeOffset.MinValue, so they fall behind all dated ones in LastKb. Max over the
    /// nullable dates skips nulls and is null only if every date is null. For example, 12 ids with
    /// 2 undated give Count 12, ten ids starting from the newest dated entry, and the newest date
    /// as LastInstalledUtc.
    /// </summary>
    internal static WindowsUpdatesInfo BuildUpdatesInfo(List<UpdateEntry> updates)
    {
        var withHotfix = updates.Where(u => !string.IsNullOrWhiteSpace(u.HotFixId)).ToList();
        if (withHotfix.Count == 0)
        {
            return new WindowsUpdatesInfo { Count = 0 };
        }

        var top10 = withHotfix
            .OrderByDescending(u => u.Date ?? DateTimeOffset.MinValue)
            .Take(10)
            .ToList();

        var maxDate = withHotfix.Max(u => u.Date);
        var kbs = top10.Select(u => u.HotFixId).ToArray();

        return new WindowsUpdatesInfo
        {
            Count = withHotfix.Count,
            LastInstalledUtc = maxDate,
            LastKb = kbs.Length > 0 ? kbs : null
        };
    }

    private static List<UpdateEntry>? QueryQuickFixEngineering()
    {
        // The query waits at most three seconds and returns results only once enumeration is
        // ready.
        var enumOptions = new System.Management.EnumerationOptions
        {
            Timeout = TimeSpan.FromSeconds(3),
            ReturnImmediately = false
        };

        using var searcher = new System.Management.ManagementObjectSearcher(
            @"root\cimv2",
            "SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering",
            enumOptions);

        var updates = new List<UpdateEntry>();
        foreach (var result in searcher.Get())
        {
            // Each WMI object is disposed at the end of its iteration.
            using var hotFix = result;
            var hotFixId = hotFix["HotFixID"]?.ToString() ?? string.Empty;

            DateTimeOffset? parsedDate = null;
            try
            {
                var raw = hotFix["InstalledOn"]?.ToString();
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    // A value of 14 or more characters containing a dot is treated as a DMTF
                    // datetime string. Anything else is parsed with the invariant culture, which
                    // reads slash dates month first. Values without an offset are taken as local
                    // time, and both branches convert to UTC.
                    if (raw.Length >= 14 && raw.Contains('.'))
                    {
                        parsedDate = new DateTimeOffset(System.Management.ManagementDateTimeConverter.ToDateTime(raw).ToUniversalTime());
                    }
                    else if (DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                    {
                        parsedDate = dt.ToUniversalTime();
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure only leaves the date null; the entry is still added below.
                Logger.Debug(ex, "Failed to parse InstalledOn for {HotFixId}", hotFixId);
            }

            updates.Add(new UpdateEntry(hotFixId, parsedDate));
        }

        return updates;
    }

    private static (string? osVersion, string? displayVersion) TryReadOsVersions()
    {
        if (!OperatingSystem.IsWindows())
        {
            return (null, null);
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key == null)
            {
                return (null, null);
            }

            var displayVersion = key.GetValue("DisplayVersion") as string;
            var productName = key.GetValue("ProductName") as string;
            var buildNumber = key.GetValue("CurrentBuildNumber") as string;
            var major = key.GetValue("CurrentMajorVersionNumber");
            var minor = key.GetValue("CurrentMinorVersionNumber");

            // The name is patched before composing so the version string reflects the corrected
            // product name.
            productName = PatchProductNameForWin11(productName, buildNumber);

            string? osVersion = null;
            // The version string is set only when all four values are present with the expected
            // types, e.g. "Windows 11 Pro 10.0.22631".
            if (!string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(buildNumber) && major is int majInt && minor is int minInt)
            {
                osVersion = $"{productName} {majInt}.{minInt}.{buildNumber}";
            }

            return (osVersion, displayVersion);
        }
        catch (SystemException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Rewrites "Windows 10" to "Windows 11", ignoring case, only when the build parses as an
    /// integer of at least 22000. For example, "Windows 10 Pro" with build "22631" becomes "Windows
    /// 11 Pro", while build "19045", a non-numeric build or an empty input returns the name
    /// unchanged.
    /// </summary>
    internal static string? PatchProductNameForWin11(string? productName, string? buildNumber)
    {
        if (string.IsNullOrEmpty(productName) || string.IsNullOrEmpty(buildNumber))
        {
            return productName;
        }

        if (!int.TryParse(buildNumber, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var build) || build < 22000)
        {
            return productName;
        }

        return productName.Contains("Windows 10", StringComparison.OrdinalIgnoreCase)
            ? productName.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase)
            : productName;
    }

    /// <summary>
    /// EnableLUA must be a DWORD. A value of 1 gives true and any other integer gives false, while
    /// a missing key, missing value or non-integer gives null.
    /// </summary>
    private static bool? TryReadUacEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            if (key?.GetValue("EnableLUA") is not int lua)
            {
                return null;
            }
            return lua == 1;
        }
        catch (SystemException)
        {
            return null;
        }
    }
}
