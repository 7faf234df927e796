/*
 * Carries operating system and hardware details for a report: bitness, processor count and runtime
 * description come from the current process at construction, and every other member keeps its
 * default until a caller sets it.
 */
using System.Runtime.InteropServices;

namespace Welletec.Coredump.Sender.Models;

internal class OperatingSystemInfo
{
    public string Name { get; set; }
    public string Version { get; set; }
    public bool Isx64 { get; set; } = Environment.Is64BitOperatingSystem;
    public string SystemLocale { get; set; }
    public int ProcessorCount { get; set; } = Environment.ProcessorCount;
    public string DepPolicy { get; set; }
    public bool IsUacEnabled { get; set; }
    public int ProcessorCoreCount { get; set; }
    public ulong TotalPhysicalMemory { get; set; }
    public int ProcessorFrequency { get; set; }
    public string DotNetVersion { get; set; } = RuntimeInformation.FrameworkDescription;
    public string LastLogonUser { get; set; }
    public string DesktopEnvironment { get; set; }
}
