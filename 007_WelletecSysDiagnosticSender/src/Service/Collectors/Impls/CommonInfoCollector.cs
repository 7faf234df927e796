/*
 * Gathers the facts the .NET runtime can give on any platform: local time and time zone id,
 * runtime and architecture strings, culture, logical processor count, GC-visible memory and fixed
 * drives. Physical core count, frequency, drive type and security facts are left unset.
 */
using System.Globalization;
using System.Runtime.InteropServices;

using Welletec.SysDiagnostic.Sender.Models;

namespace Welletec.SysDiagnostic.Sender.Service.Collectors.Impls;

/// <summary>
/// Cross-platform facts from the .NET runtime: time, runtime, locale, processor count, memory,
/// fixed drives. What it cannot tell stays null for the OS enricher.
/// </summary>
internal sealed class CommonInfoCollector : ICommonSystemInfoCollector
{
    public (DateTimeOffset Timestamp, string TimeZoneId) CollectTime() => (DateTimeOffset.Now, TimeZoneInfo.Local.Id);

    public RuntimeInfo CollectRuntime() => new()
    {
        FrameworkDescription = RuntimeInformation.FrameworkDescription,
        OsDescription = RuntimeInformation.OSDescription,
        OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
        ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
    };

    public CommonSystemInfo CollectCommon()
    {
        // This is the memory the GC may use, which a container or GC limit can lower below
        // installed RAM. A value of zero or less is stored as null.
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return new CommonSystemInfo
        {
            SystemLocale = CultureInfo.CurrentCulture.Name,
            Processor = new ProcessorInfo { CountLogical = Environment.ProcessorCount },
            Memory = new MemoryInfo { TotalPhysicalBytes = memory > 0 ? (ulong)memory : null },
            Storage = [.. DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => new StorageInfo { MountPoint = d.Name, TotalBytes = d.TotalSize, FreeBytes = d.AvailableFreeSpace })],
        };
    }
}
