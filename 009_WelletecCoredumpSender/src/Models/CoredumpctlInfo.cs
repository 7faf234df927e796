/*
 * Holds one crash record read from JSON through System.Text.Json, with DataAnnotations rules that
 * apply only when a validator checks the object, since deserialization alone does not enforce
 * them.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Welletec.Coredump.Sender.Models;

public record CoredumpctlInfo
{
    /// <summary>
    /// A PID of "0042" passes the digit-only pattern and "12a" fails it, while "" is rejected by
    /// Required before the pattern matters.
    /// </summary>
    [Required(ErrorMessage = "PID is required")]
    [RegularExpression(@"^\d+$", ErrorMessage = "PID must contains only digits")]
    [JsonPropertyName("pid")]
    public string PID { get; set; } = "";

    [JsonPropertyName("uid")]
    public string UID { get; set; } = "";

    [JsonPropertyName("gid")]
    public string GID { get; set; } = "";

    /// <summary>
    /// Signal, Timestamp and Storage have no initializer, so they stay null when the JSON omits
    /// them, and Required then reports each one.
    /// </summary>
    [Required(ErrorMessage = "Signal is required")]
    [JsonPropertyName("signal")]
    public string Signal { get; set; }

    [Required(ErrorMessage = "Timestamp is required")]
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; }

    [Required(ErrorMessage = "CommandLine is required")]
    [JsonPropertyName("cmdline")]
    public string CommandLine { get; set; } = "";

    [Required(ErrorMessage = "Executable is required")]
    [JsonPropertyName("executable")]
    public string Executable { get; set; } = "";

    [Required(ErrorMessage = "ProcName is required")]
    [JsonPropertyName("proc_name")]
    public string ProcName { get; set; } = "";

    [JsonPropertyName("owner_uid")]
    public string OwnerUID { get; set; } = "";

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = "";

    [Required(ErrorMessage = "Storage is required")]
    [JsonPropertyName("storage")]
    public string Storage { get; set; }
}
