/*
 * Defines the shape of system_info.json. SystemInfoReport is the root and holds time, uptime,
 * collection timing, agent id, runtime, cross-platform facts and one OS-specific section. Nullable
 * members mean the fact is unknown. Nested records, lists and the time zone start with non-null
 * defaults, so those nodes are never written as null. Each enum is written by name, not by number.
 */
using System.Text.Json.Serialization;

namespace Welletec.SysDiagnostic.Sender.Models;

/// <summary>
/// The converter is set on the enum type, so every property of this type is written as its name,
/// such as "Linux" rather than 2.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OsFamily>))]
public enum OsFamily { Unknown, Windows, Linux }

/// <summary>
/// This enum has no Unknown member. An unknown policy is expressed by the nullable DepPolicy in
/// SecurityInfo.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DepPolicy>))]
public enum DepPolicy { Enabled, Disabled }

/// <summary>
/// Unknown is the default value, so a StorageInfo keeps it unless a collector sets DriveType.
/// CommonInfoCollector does not set it.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DriveTypeInfo>))]
public enum DriveTypeInfo { Unknown, HardDisk, SolidState }

/// <summary>
/// The system_info.json report that SystemInfoServiceImpl writes.
/// </summary>
internal sealed record SystemInfoReport
{
    public DateTimeOffset Timestamp { get; init; }
    public string TimeZoneId { get; init; } = "Unknown";
    public long ApplicationUptimeMs { get; init; }
    public CollectionDiagnostics Collection { get; init; } = new();
    public Identification Identification { get; init; } = new();
    public RuntimeInfo Runtime { get; init; } = new();
    public CommonSystemInfo System { get; init; } = new();
    /// <summary>
    /// Declared as the interface, so System.Text.Json writes a "kind" discriminator, "unknown" or
    /// "windows", before the derived properties. Serializing any other implementing type fails,
    /// because only these two are registered. The default has a null Reason.
    /// </summary>
    public IOsSpecificInfo OsSpecific { get; init; } = new UnknownSpecificInfo();
}

internal sealed record CollectionDiagnostics
{
    public long DebugTimeMs { get; init; }
}

internal sealed record Identification
{
    public Guid AgentId { get; init; }
}

internal sealed record RuntimeInfo
{
    public string? FrameworkDescription { get; init; }
    public string? OsDescription { get; init; }
    public string? OsArchitecture { get; init; }
    public string? ProcessArchitecture { get; init; }
}

/// <summary>
/// Cross-platform facts; an <see cref="Service.Collectors.IOsEnricher"/> fills what stays null.
/// </summary>
internal sealed record CommonSystemInfo
{
    /// <summary>
    /// Not nullable, so it reads Unknown until some collector or enricher sets it.
    /// </summary>
    public OsFamily OsFamily { get; init; }
    public string? SystemLocale { get; init; }
    public ProcessorInfo Processor { get; init; } = new();
    public MemoryInfo Memory { get; init; } = new();
    public SecurityInfo Security { get; init; } = new();
    public IReadOnlyList<StorageInfo> Storage { get; init; } = [];
    public IReadOnlyList<PrinterInfo> Printers { get; init; } = [];
    public IReadOnlyList<DisplayDeviceInfo> DisplayDevices { get; init; } = [];
}

internal sealed record ProcessorInfo
{
    public int? CountLogical { get; init; }
    public int? CountPhysical { get; init; }
    public int? FrequencyMHz { get; init; }
}

internal sealed record MemoryInfo
{
    /// <summary>
    /// Physical memory sizes are unsigned, while StorageInfo sizes are signed long, matching what
    /// DriveInfo returns.
    /// </summary>
    public ulong? TotalPhysicalBytes { get; init; }
    public ulong? AvailablePhysicalBytes { get; init; }
}

internal sealed record SecurityInfo
{
    public DepPolicy? DepPolicy { get; init; }
    public bool? IsVirtualMachine { get; init; }
}

internal sealed record StorageInfo
{
    /// <summary>
    /// An empty string, not null, when no mount point is given.
    /// </summary>
    public string MountPoint { get; init; } = "";
    public DriveTypeInfo DriveType { get; init; }
    public long? TotalBytes { get; init; }
    public long? FreeBytes { get; init; }
}

internal sealed record PrinterInfo
{
    public string? Name { get; init; }
}

internal sealed record DisplayDeviceInfo
{
    public string? Name { get; init; }
}

/// <summary>
/// Facts only one OS family has; serialized with a "kind" discriminator.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(UnknownSpecificInfo), "unknown")]
[JsonDerivedType(typeof(WindowsSpecificInfo), "windows")]
internal interface IOsSpecificInfo;

internal sealed record UnknownSpecificInfo : IOsSpecificInfo
{
    public string? Reason { get; init; }
}

internal sealed record WindowsSpecificInfo : IOsSpecificInfo
{
    public WindowsOsInfo Os { get; init; } = new();
    public WindowsSecurityInfo Security { get; init; } = new();
    public WindowsDotNetInfo DotNet { get; init; } = new();
    public WindowsUpdatesInfo Updates { get; init; } = new();
}

internal sealed record WindowsOsInfo
{
    public string? OsVersion { get; init; }
    public string? DisplayVersion { get; init; }
    public bool? AeroEnabled { get; init; }
}

internal sealed record WindowsSecurityInfo
{
    public bool? UacEnabled { get; init; }
}

internal sealed record WindowsDotNetInfo
{
    public string[]? InstalledNetFx { get; init; }
}

internal sealed record WindowsUpdatesInfo
{
    /// <summary>
    /// Count and the last install time are null when the update history could not be read, not
    /// zero.
    /// </summary>
    public int? Count { get; init; }
    public DateTimeOffset? LastInstalledUtc { get; init; }
    public string[]? LastKb { get; init; }
}
