/*
 * Turns the plain-text output of a native dump analysis, plus an optional managed analysis, into a
 * structured DumpAnalysisReport and two condensed raw-text blocks. Parse first splits each input
 * into named sections at bracketed header lines. It then hands the Process, Exception and Modules
 * sections to their own parsers and the managed sections to BuildManagedInfo. Key=value sections
 * go through EnumerateKeyValues, while Modules is a pipe-separated table whose columns come from a
 * preceding '#' header line. Thread listings and stacks are never parsed; the two Build*Text
 * methods copy them under '=== NAME ===' banners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Welletec.SysDiagnostic.Sender.Models;

namespace Welletec.SysDiagnostic.Sender.Utils;

internal static class DumpTextParser
{
    /// <summary>
    /// Either input may be null or empty, which gives an empty section dictionary, so the report
    /// has null Process, Exception and Managed and an empty module list. The second tuple item is
    /// an empty string, not null, when no native thread sections exist. The third is null when no
    /// managed stack sections exist.
    /// </summary>
    internal static (DumpAnalysisReport, string?, string?) Parse(string? nativeOutput, string? managedOutput)
    {
        var nativeSections = SplitSections(nativeOutput);
        var managedSections = SplitSections(managedOutput);

        // Section lookups ignore case because SplitSections builds its dictionary with
        // OrdinalIgnoreCase, so a '[process]' header still fills Process.
        var report = new DumpAnalysisReport
        {
            Process = nativeSections.TryGetValue("Process", out var process) ? ParseProcess(process) : null,
            Exception = nativeSections.TryGetValue("Exception", out var exception) ? ParseException(exception) : null,
            Modules = nativeSections.TryGetValue("Modules", out var modules) ? ParseModules(modules) : [],
            Managed = BuildManagedInfo(managedSections)
        };

        // Сырые тексты — отдельно, без дублирования в DumpAnalysisReport
        var nativeText = BuildNativeText(nativeSections);
        var managedText = BuildManagedText(managedSections);

        return (report, nativeText, managedText);
    }

    // --- сборка сырых текстов ---

    private static string BuildNativeText(Dictionary<string, string> sections)
    {
        // Output order is fixed: Threads, then CrashedStack, then each ThreadStack:<id> section in
        // dictionary enumeration order. Every block is trimmed and followed by a blank line, and
        // the final TrimEnd drops the last blank line.
        var sb = new StringBuilder();

        if (sections.TryGetValue("Threads", out var threads))
        {
            sb.AppendLine("=== THREADS ===");
            sb.AppendLine(threads.Trim());
            sb.AppendLine();
        }
        if (sections.TryGetValue("CrashedStack", out var crashed))
        {
            sb.AppendLine("=== CRASHED_STACK ===");
            sb.AppendLine(crashed.Trim());
            sb.AppendLine();
        }

        foreach (var (key, value) in sections)
        {
            if (key.StartsWith("ThreadStack:", StringComparison.OrdinalIgnoreCase))
            {
                // For a header '[ThreadStack:12]' the key is 'ThreadStack:12', so tidPart is '12'
                // and the banner reads '=== THREAD_STACK 12 ==='. The prefix test ignores case and
                // Substring only uses the prefix length, so any casing works.
                var tidPart = key.Substring("ThreadStack:".Length);
                sb.AppendLine($"=== THREAD_STACK {tidPart} ===");
                sb.AppendLine(value.Trim());
                sb.AppendLine();
            }
        }

        return sb.ToString().TrimEnd();
    }

    private static string? BuildManagedText(Dictionary<string, string> sections)
    {
        // Only stack sections count here; ManagedRuntime and ManagedException are parsed into the
        // report instead, so a dump with just those gets null managed text.
        var hasAnyManagedData = sections.ContainsKey("ManagedCrashedStack") ||
                                sections.Keys.Any(k => k.StartsWith("ManagedThreadStack:", StringComparison.OrdinalIgnoreCase));
        if (!hasAnyManagedData) return null;

        var sb = new StringBuilder();

        if (sections.TryGetValue("ManagedCrashedStack", out var managedCrashed))
        {
            sb.AppendLine("=== MANAGED_CRASHED_STACK ===");
            sb.AppendLine(managedCrashed.Trim());
            sb.AppendLine();
        }

        foreach (var (key, value) in sections)
        {
            if (key.StartsWith("ManagedThreadStack:", StringComparison.OrdinalIgnoreCase))
            {
                var tidPart = key.Substring("ManagedThreadStack:".Length);
                sb.AppendLine($"=== MANAGED_THREAD_STACK {tidPart} ===");
                sb.AppendLine(value.Trim());
                sb.AppendLine();
            }
        }

        var result = sb.ToString().TrimEnd();
        return string.IsNullOrEmpty(result) ? null : result;
    }

    // --- разделение текста на секции ---

    internal static Dictionary<string, string> SplitSections(string? input)
    {
        // A header is a whole line '[Name]' with at least one character inside, and text before
        // the first header is discarded. Example: '[A]\nx\n[B]\ny' gives A -> "x" plus a newline
        // and B -> "y" plus a newline. A repeated header, in any casing, replaces the earlier
        // section's text because the later assignment wins.
        var sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(input)) return sections;

        string? currentKey = null;
        var sb = new StringBuilder();

        foreach (var rawLine in input.Split('\n'))
        {
            // Splitting on '\n' and then trimming '\r' accepts both LF and CRLF input.
            var line = rawLine.TrimEnd('\r');

            // Length > 2 rejects '[]', which would give an empty key; such a line is kept as body
            // text of the current section.
            if (line.StartsWith('[') && line.EndsWith(']') && line.Length > 2)
            {
                // The previous section is stored before a new one starts; the last section is
                // stored after the loop ends.
                if (currentKey != null)
                    sections[currentKey] = sb.ToString();

                currentKey = line.Substring(1, line.Length - 2);
                sb.Clear();
            }
            else if (currentKey != null)
            {
                sb.AppendLine(line);
            }
        }

        if (currentKey != null)
            sections[currentKey] = sb.ToString();

        return sections;
    }

    // --- парсинг key=value построчно ---

    private static IEnumerable<(string Key, string Value)> EnumerateKeyValues(string section)
    {
        // Blank lines, lines starting with '#', and lines without '=' after at least one character
        // are skipped. Only the first '=' splits, so 'Message=a=b' gives key 'Message' and value
        // 'a=b'. Callers compare keys case-sensitively, unlike section names.
        foreach (var rawLine in section.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r').Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith('#')) continue;

            var idx = line.IndexOf('=');
            // idx < 1 covers both a missing '=' (-1) and a line that starts with '=' (empty key).
            if (idx < 1) continue;

            yield return (line[..idx].Trim(), line[(idx + 1)..].Trim());
        }
    }

    // --- native секции ---

    private static DumpProcessInfo? ParseProcess(string section)
    {
        // If ImagePath appears more than once the last value wins. InstallPath is the directory
        // part, e.g. 'C:\App\bin\app.exe' gives 'C:\App\bin' on Windows.
        string? imagePath = null;
        foreach (var (key, value) in EnumerateKeyValues(section))
        {
            if (key == "ImagePath") imagePath = value;
        }

        // Without an ImagePath there is no process info at all, rather than an object with empty
        // fields.
        if (string.IsNullOrEmpty(imagePath)) return null;
        return new DumpProcessInfo { ImagePath = imagePath, InstallPath = Path.GetDirectoryName(imagePath) };
    }

    private static DumpExceptionInfo? ParseException(string section)
    {
        // Unlike ParseProcess, this returns an object whenever the section exists, even if every
        // field stays null.
        string? processId = null, code = null, codeName = null, address = null;
        string? threadId = null, module = null, moduleOffset = null;

        foreach (var (key, value) in EnumerateKeyValues(section))
        {
            switch (key)
            {
                case "ProcessId": processId = value; break;
                case "Code": (code, codeName) = ParseCodeValue(value); break;
                case "Module": (module, moduleOffset) = ParseModuleValue(value); break;
                case "Address": address = value; break;
                case "ThreadId": threadId = value; break;
            }
        }

        return new DumpExceptionInfo
        {
            ProcessId = processId,
            Code = code,
            CodeName = codeName,
            Address = address,
            ThreadId = threadId,
            Module = module,
            ModuleOffset = moduleOffset
        };
    }

    private static (string code, string? name) ParseCodeValue(string value)
    {
        // Splits 'X (NAME)' into code 'X' and name 'NAME'. A value with no '(' or one that starts
        // with '(' is kept whole as the code with no name, and '()' also gives a null name.
        var nameStart = value.IndexOf('(');
        if (nameStart <= 0) return (value, null);
        var code = value[..nameStart].Trim();
        var name = value[(nameStart + 1)..].TrimEnd(')').Trim();
        return (code, string.IsNullOrEmpty(name) ? null : name);
    }

    private static (string module, string offset) ParseModuleValue(string value)
    {
        // Splits at the last '+' only when text follows it and that text starts with lowercase
        // '0x': 'mod.dll+0x10' gives ('mod.dll', '0x10'). Any other value is the module as a whole
        // with a null offset.
        var lastPlus = value.LastIndexOf('+');
        if (lastPlus > 0 && lastPlus < value.Length - 1 &&
            value[(lastPlus + 1)..].StartsWith("0x"))
        {
            return (value[..lastPlus], value[(lastPlus + 1)..]);
        }
        return (value, null);
    }

    private static List<DumpModuleInfo> ParseModules(string section)
    {
        // Each '#' line is tried as a header. One containing '|' replaces the column list; one
        // without '|' sets it to null, so rows are ignored until the next real header. Data rows
        // before any header, or without '|', are dropped.
        var result = new List<DumpModuleInfo>();
        string[]? headers = null;

        foreach (var rawLine in section.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r').Trim();
            if (string.IsNullOrEmpty(line)) continue;

            if (line.StartsWith('#'))
            {
                headers = TryParseModuleHeader(line);
            }
            else if (headers != null && line.Contains('|'))
            {
                var values = ZipHeaderValues(headers, line.Split('|'));
                // A row whose cells are all empty gives an empty dictionary and adds no module.
                if (values.Count > 0) result.Add(BuildModuleInfo(values));
            }
        }

        return result;
    }

    private static string[]? TryParseModuleHeader(string commentLine)
    {
        // Drops the leading '#', so '# FileName | Base | Size' gives the columns FileName, Base
        // and Size.
        var content = commentLine[1..].Trim();
        return content.Contains('|') ? content.Split('|').Select(h => h.Trim()).ToArray() : null;
    }

    private static Dictionary<string, string> ZipHeaderValues(string[] headers, string[] parts)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Columns pair by position up to the shorter array, so extra cells and missing trailing
        // cells are ignored. Empty cells are left out, so their property stays null, and column
        // names match without regard to case.
        for (var i = 0; i < Math.Min(headers.Length, parts.Length); i++)
        {
            var value = parts[i].Trim();
            if (!string.IsNullOrEmpty(value)) dict[headers[i]] = value;
        }
        return dict;
    }

    /// <summary>
    /// PdbAge is null when the column is missing or not a valid integer; every other column stays
    /// the string as read.
    /// </summary>
    private static DumpModuleInfo BuildModuleInfo(Dictionary<string, string> values) => new()
    {
        FileName = values.GetValueOrDefault("FileName"),
        Base = values.GetValueOrDefault("Base"),
        Size = values.GetValueOrDefault("Size"),
        TimeDateStamp = values.GetValueOrDefault("TimeDateStamp"),
        FileVersion = values.GetValueOrDefault("FileVersion"),
        PdbName = values.GetValueOrDefault("PdbName"),
        PdbGuid = values.GetValueOrDefault("PdbGuid"),
        PdbAge = values.TryGetValue("PdbAge", out var age) && int.TryParse(age, out var a) ? a : null
    };

    // --- managed секции ---

    private static DumpManagedInfo? BuildManagedInfo(Dictionary<string, string> managedSections)
    {
        // Managed info exists only when a ManagedRuntime section is present and contains neither
        // marker phrase. The marker test is a case-sensitive substring search over the whole
        // section text.
        if (!managedSections.TryGetValue("ManagedRuntime", out var runtime)) return null;

        if (runtime.Contains("No CLR detected") || runtime.Contains("not supported")) return null;

        string? clrVersion = null;
        string? flavor = null;
        foreach (var (key, value) in EnumerateKeyValues(runtime))
        {
            if (key == "CLR") clrVersion = value;
            else if (key == "Flavor") flavor = value;
        }

        // ManagedException is read only after the runtime checks pass, so it is ignored when the
        // runtime section is missing or marked.
        DumpManagedExceptionInfo? exception = null;
        if (managedSections.TryGetValue("ManagedException", out var managedException))
        {
            exception = ParseManagedException(managedException);
        }

        return new DumpManagedInfo { ClrVersion = clrVersion, Flavor = flavor, Exception = exception };
    }

    private static DumpManagedExceptionInfo? ParseManagedException(string section)
    {
        // Null is returned for the marker phrase, or when none of the four keys is found, so an
        // empty or unrecognised section gives no exception object.
        if (section.Contains("No managed exceptions found")) return null;

        string? thread = null, type = null, message = null, hResult = null;
        foreach (var (key, value) in EnumerateKeyValues(section))
        {
            switch (key)
            {
                case "Thread": thread = value; break;
                case "Type": type = value; break;
                case "Message": message = value; break;
                case "HResult": hResult = value; break;
            }
        }

        if (thread == null && type == null && message == null && hResult == null) return null;

        return new DumpManagedExceptionInfo { Thread = thread, Type = type, Message = message, HResult = hResult };
    }
}
