/*
 * Maps the crash JSON. The Required checks apply only when DataAnnotations validation is run on an
 * instance; deserialization alone can leave a field null despite the null! initializer. Comment
 * allows an empty string, while an empty agentId, appName or minidumpPath fails validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Welletec.SysDiagnostic.Sender.Models;

/// <summary>
/// The crash JSON the Windows crash-report plug-in writes: {"agentId","comment","appName","minidumpPath"}.
/// </summary>
internal sealed class WindowsCrashInfo
{
    [Required(ErrorMessage = "agentId is required")]
    public string AgentId { get; set; } = null!;

    [Required(AllowEmptyStrings = true, ErrorMessage = "comment is required")]
    public string Comment { get; set; } = null!;

    [Required(ErrorMessage = "appName is required")]
    public string AppName { get; set; } = null!;

    [Required(ErrorMessage = "minidumpPath is required")]
    public string MinidumpPath { get; set; } = null!;
}
