/*
 * Shared System.Text.Json settings: indented output, camelCase names, and relaxed escaping that
 * leaves non-ASCII text such as Cyrillic readable.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Welletec.SysDiagnostic.Sender.Utils;

internal static class JsonDefaults
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
