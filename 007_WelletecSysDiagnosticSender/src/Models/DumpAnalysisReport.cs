/*
 * Holds the parsed minidump result as init-only records with value equality. Facts the parser did
 * not find stay null, and Modules starts as an empty list, so callers can iterate it without a
 * null check. Addresses, codes, sizes and ids are kept as text, not parsed into numbers.
 */
namespace Welletec.SysDiagnostic.Sender.Models;

/// <summary>
/// Structured result of the minidump analysis (DumpTextParser).
/// </summary>
internal sealed record DumpAnalysisReport
{
    public DumpProcessInfo? Process { get; init; }
    public DumpExceptionInfo? Exception { get; init; }
    public List<DumpModuleInfo> Modules { get; init; } = [];
    public DumpManagedInfo? Managed { get; init; }
}

internal sealed record DumpProcessInfo
{
    public string? ImagePath { get; init; }
    public string? InstallPath { get; init; }
}

internal sealed record DumpExceptionInfo
{
    public string? ProcessId { get; init; }
    public string? Code { get; init; }
    public string? CodeName { get; init; }
    public string? Address { get; init; }
    public string? ThreadId { get; init; }
    public string? Module { get; init; }
    public string? ModuleOffset { get; init; }
}

internal sealed record DumpModuleInfo
{
    public string? FileName { get; init; }
    public string? Base { get; init; }
    public string? Size { get; init; }
    public string? TimeDateStamp { get; init; }
    public string? FileVersion { get; init; }
    public string? PdbName { get; init; }
    public string? PdbGuid { get; init; }
    /// <summary>
    /// The only numeric field of a module; every other module fact is text.
    /// </summary>
    public int? PdbAge { get; init; }
}

internal sealed record DumpManagedInfo
{
    public string? ClrVersion { get; init; }
    public string? Flavor { get; init; }
    public DumpManagedExceptionInfo? Exception { get; init; }
}

internal sealed record DumpManagedExceptionInfo
{
    public string? Thread { get; init; }
    public string? Type { get; init; }
    public string? Message { get; init; }
    public string? HResult { get; init; }
}
