/*
 * Maps the current operating system to OsFamily, reporting Unknown for anything besides Windows
 * and Linux, macOS included.
 */
using Welletec.SysDiagnostic.Sender.Models;
using Serilog;

namespace Welletec.SysDiagnostic.Sender.Utils;

internal static class PlatformInfo
{
    public static OsFamily GetOsFamily()
    {
        if (OperatingSystem.IsWindows())
            return OsFamily.Windows;
        
        if (OperatingSystem.IsLinux())
            return OsFamily.Linux;
        
        return OsFamily.Unknown;
    }
}
