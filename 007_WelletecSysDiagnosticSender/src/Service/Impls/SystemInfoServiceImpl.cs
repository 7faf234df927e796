/*
 * Builds a system-information report step by step and can write it to a JSON file. Every
 * collection step goes through Safe, so a step that throws logs a warning and puts a default value
 * in the report instead of stopping it. The steps run in this order: time, runtime, common info,
 * OS-specific info, enrichment, anonymization of the common info, and agent id. The Stopwatch
 * times all of these steps together. WriteSystemReportToFile first prepares the target directory,
 * then builds the report, and only then checks the extension.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Welletec.SysDiagnostic.Sender.Models;
using Welletec.SysDiagnostic.Sender.Service.Collectors;
using Welletec.SysDiagnostic.Sender.Utils;
using Serilog;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

internal sealed class SystemInfoServiceImpl : ISystemInfoService
{
    private static readonly ILogger Logger = Log.ForContext<SystemInfoServiceImpl>();
    private readonly ICommonSystemInfoCollector _commonCollector;
    private readonly IOsSpecificCollector? _osSpecificCollector;
    private readonly IOsEnricher _osEnricher;
    private readonly IIdentificationProvider _identificationProvider;
    private readonly IAnonymizer _anonymizer;

    public SystemInfoServiceImpl(
        ICommonSystemInfoCollector commonCollector,
        IOsSpecificCollector? osSpecificCollector,
        IOsEnricher osEnricher,
        IIdentificationProvider identificationProvider,
        IAnonymizer anonymizer)
    {
        _commonCollector = commonCollector;
        _osSpecificCollector = osSpecificCollector;
        _osEnricher = osEnricher;
        _identificationProvider = identificationProvider;
        _anonymizer = anonymizer;
    }

    internal SystemInfoReport MakeSystemInfoReport()
    {
        var sw = Stopwatch.StartNew();

        // If CollectTime throws, the report uses the local time at this call and a zone id of
        // "Unknown".
        var (timestamp, timeZoneId) = Safe(() => _commonCollector.CollectTime(), (DateTimeOffset.Now, "Unknown"));
        
        var runtime = Safe(() => _commonCollector.CollectRuntime(), new RuntimeInfo());

        var common = Safe(() => _commonCollector.CollectCommon(), new CommonSystemInfo());
        var osFamily = PlatformInfo.GetOsFamily();
        // OsFamily comes from PlatformInfo after collection, so it replaces any value the common
        // collector set.
        common = common with { OsFamily = osFamily };

        // The two Reason texts tell apart "no collector was supplied" and "the collector threw".
        var specific = _osSpecificCollector is not null
            ? Safe(() => _osSpecificCollector.CollectSpecific(), new UnknownSpecificInfo { Reason = "Collector failed" })
            : new UnknownSpecificInfo { Reason = $"No collector for {osFamily}" };

        // Enrichment runs before Anonymize, so locale, printer or display names that the enricher
        // fills in are also sanitized. If either step throws, it falls back to the record as it
        // was before that step.
        common = Safe(() => _osEnricher.Enrich(common), common);
        common = Safe(() => Anonymize(common), common);

        // Guid.Empty in the report means the agent id could not be obtained.
        var agentId = Safe(() => _identificationProvider.GetAgentId(), Guid.Empty);

        // DebugTimeMs covers every step above, including steps that failed and fell back.
        sw.Stop();

        return new SystemInfoReport
        {
            Timestamp = timestamp,
            TimeZoneId = timeZoneId,
            ApplicationUptimeMs = 0,
            Collection = new CollectionDiagnostics
            {
                DebugTimeMs = sw.ElapsedMilliseconds
            },
            Identification = new Identification
            {
                AgentId = agentId
            },
            Runtime = runtime,
            System = common,
            OsSpecific = specific
        };
    }

    public async Task WriteSystemReportToFile(string path)
    {
        // Null, empty and whitespace-only paths are all rejected.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path cannot be empty or null.");

        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current directory.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // The report is collected before the extension check, so a non-.json path still creates
        // the directory and runs every step before it throws.
        var report = MakeSystemInfoReport();
        
        // Дальнейшая логика для записи файла
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            var json = JsonSerializer.Serialize(
                report,
                JsonDefaults.Options
            );
            await File.WriteAllTextAsync(path, json);
        }
        else
        {
            throw new ArgumentException("Invalid file format. Only .json is supported.");
        }
    }
    
    /// <summary>
    /// Builds three successive copies with `with`, so the record passed in is left untouched. A
    /// null locale becomes an empty string, while null printer and display names stay null.
    /// Printers and DisplayDevices must not be null; if one is, the exception goes to the caller's
    /// Safe.
    /// </summary>
    private CommonSystemInfo Anonymize(CommonSystemInfo common)
    {
        var withLocale = common with
        {
            SystemLocale = common.SystemLocale is null ? string.Empty : _anonymizer.Sanitize(common.SystemLocale)
        };

        var withPrinters = withLocale with
        {
            Printers = [..withLocale.Printers.Select(p => p with {
                Name = p.Name is null ? null : _anonymizer.Sanitize(p.Name) } )]
        };


        return withPrinters with
        {
            DisplayDevices = [.. withPrinters.DisplayDevices.Select(d => d with {
                Name = d.Name is null ? null : _anonymizer.Sanitize(d.Name) })]
        };
    }
    
    /// <summary>
    /// The caller evaluates the fallback before the step runs, so the default is built even when
    /// the step succeeds. Any exception type is caught.
    /// </summary>
    private static T Safe<T>(Func<T> fn, T fallback)
    {
        try
        {
            return fn();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "SystemInfo step failed: {Message}", ex.Message);
            return fallback;
        }
    }
}
