/*
 * Loads coredumpctl metadata from a JSON file into CoredumpctlInfo and checks it against its
 * data-annotation attributes, and writes such an object back as indented JSON. Reading throws
 * ValidationException when the file is empty or unreadable, or when validation fails.
 */
using Welletec.Coredump.Sender.Models;
using Welletec.Coredump.Sender.Utils;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;


namespace Welletec.Coredump.Sender.Service.Impls;
public static class CoredumpctlParser
{
    private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static CoredumpctlInfo ReadAndValidateCoredumpctlInfo(string filePath)
    {
        var data = FileUtils.ReadFile(filePath);
        // ReadFile returns an empty string for missing, denied or unreadable files as well as
        // empty ones, so all of these end here.
        if (data == string.Empty)
        {
            throw new ValidationException("Invalid coredumpctl data json file: " + filePath);
        }

        CoredumpctlInfo coredumpctlInfo = JsonSerializer.Deserialize<CoredumpctlInfo>(data);

        var validationContext = new ValidationContext(coredumpctlInfo);
        var validationResults = new List<ValidationResult>();

        // validateAllProperties: true checks every annotation, not only [Required]; all failures
        // are joined into one message.
        if (!Validator.TryValidateObject(coredumpctlInfo, validationContext, validationResults, validateAllProperties: true))
        {
            var errorMessages = validationResults.Select(r => r.ErrorMessage);
            throw new ValidationException("Invalid coredumpctl data. Errors:\n" + string.Join("\n", errorMessages));
        }
        return coredumpctlInfo;
    }

    public static async Task WriteCoredumpctlInfoToFile(string filePath, CoredumpctlInfo coredumpctlInfo)
    {
        string json = JsonSerializer.Serialize(coredumpctlInfo, _options);
        await File.WriteAllTextAsync(filePath, json);
    }
}
