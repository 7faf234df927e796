/*
 * Loads a crash-info JSON file into WindowsCrashInfo and enforces its data-annotation rules,
 * throwing ValidationException instead of returning null. A missing, unreadable or blank file all
 * look the same here, because ReadFile turns read errors into an empty string.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Welletec.SysDiagnostic.Sender.Models;
using static Welletec.SysDiagnostic.Sender.Utils.FileUtils;

namespace Welletec.SysDiagnostic.Sender.Utils;

internal static class WindowsCrashInfoParser
{
    internal static WindowsCrashInfo ReadAndValidate(string filePath)
    {
        var content = ReadFile(filePath);
        
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ValidationException($"Invalid Windows crash info json file: {filePath}");
        }
        
        // Malformed JSON throws JsonException rather than ValidationException. A literal null
        // document deserialises to null and is rejected below.
        var info = JsonSerializer.Deserialize<WindowsCrashInfo>(content, JsonDefaults.Options);
        
        if (info is null)
        {
            throw new ValidationException($"Invalid Windows crash info json file: {filePath}");
        }
        
        var ctx = new ValidationContext(info);
        var results = new List<ValidationResult>();
        
        // Checks every annotated property, not only the required ones; nested objects are not
        // validated.
        if (!Validator.TryValidateObject(info, ctx, results, validateAllProperties: true))
        {
            var errors = results.Select(r => r.ErrorMessage);
            throw new ValidationException("Invalid Windows crash info. Errors:\n" + string.Join("\n", errors));
        }
        
        return info;
    }
}
