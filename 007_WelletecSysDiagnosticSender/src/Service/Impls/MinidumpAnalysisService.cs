using System.Runtime.Versioning;

using Welletec.SysDiagnostic.Sender.Models;
using Welletec.SysDiagnostic.Sender.Utils;

using Serilog;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

/// <summary>
/// Three-phase dump analysis runner. Phase 1 (raw) runs first with a short timeout.
/// Phase 2 (stacks+exceptions+locals) and Phase 3 (ClrMD managed data) are independent of
/// each other and run in parallel after Phase 1 succeeds.
///
/// Failure model: each phase has its own timeout so a failure in dumptext.dll (Phase 2) cannot
/// lose Phase 1's raw data, and a slow ClrMD load (Phase 3) cannot block the whole analysis.
/// If Phase 1 itself fails (fatal marker in output) the whole call returns the Phase 1 result
/// — there is nothing useful to overlay.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MinidumpAnalysisService
{
    private static readonly ILogger Logger = Log.ForContext(typeof(MinidumpAnalysisService));
    private static readonly DumpAnalysisReport EmptyReport = new();

    private static readonly TimeSpan Phase1Timeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Phase2Timeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Phase3Timeout = TimeSpan.FromSeconds(20);

    internal static async Task<(DumpAnalysisReport structured, string rawOutput, string? nativeText)> AnalyzeStructuredAsync(
        string dmpPath, int maxStackLines = 50, CancellationToken ct = default)
    {
        if (!DumpTextInterop.IsAvailable())
        {
            Logger.Warning("dumptext.dll not found, skipping minidump analysis");
            return (EmptyReport, "# dumptext.dll not found. Native analysis unavailable.", null);
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Phase 1 runs alone first, and its raw text is what later phases fall back to, so it must
        // finish before Phases 2 and 3 start.
        string phase1Raw = await DumpTextInterop.ExtractRawOnlyAsync(dmpPath, Phase1Timeout, ct)
            .ConfigureAwait(false);
        sw.Stop();
        Logger.Debug("Phase 1 (raw) completed in {Elapsed}ms, {Bytes} bytes",
            sw.ElapsedMilliseconds, phase1Raw.Length);

        // Only Phase 1 treats "# Error" as fatal; Phase 2 below checks for "# FATAL" alone.
        if (phase1Raw.StartsWith("# FATAL") || phase1Raw.StartsWith("# Error"))
        {
            Logger.Error("Phase 1 failed: {Error}", phase1Raw.Split('\n')[0]);
            return (EmptyReport, phase1Raw, null);
        }

        // Phase 2 (stacks/exceptions/locals) and Phase 3 (ClrMD managed) run in parallel —
        // they operate on the same dump but don't share state.
        // Phase 2 receives Phase 1's raw output as its fallback result.
        Task<string> phase2Task = RunPhase2Async(dmpPath, maxStackLines, phase1Raw, ct);
        Task<string> phase3Task = RunPhase3Async(dmpPath, maxStackLines, ct);

        // Neither phase task throws for an ordinary failure, since each turns its errors into
        // text, so WhenAll only faults on cancellation.
        await Task.WhenAll(phase2Task, phase3Task).ConfigureAwait(false);

        // The raw output keeps both phases' text; nativeText is the native stack text.
        var (report, nativeText, _) = DumpTextParser.Parse(phase2Task.Result, phase3Task.Result);
        return (report, phase2Task.Result + "\n" + phase3Task.Result, nativeText);
    }

    private static async Task<string> RunPhase2Async(
        string dmpPath, int maxStackLines, string rawResult, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        string phase2Raw;
        try
        {
            phase2Raw = await DumpTextInterop.ExtractAsync(
                dmpPath, Phase2Timeout, maxStackLines,
                DumpTextInterop.ExtractTypes.None, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warning(ex, "Phase 2 threw, falling back to raw-only result");
            return rawResult;
        }

        sw.Stop();
        Logger.Debug("Phase 2 (stacks) completed in {Elapsed}ms, {Bytes} bytes",
            sw.ElapsedMilliseconds, phase2Raw.Length);

        if (phase2Raw.StartsWith("# FATAL"))
        {
            Logger.Warning("Phase 2 fatal: {Error}. Falling back to raw-only result",
                phase2Raw.Split('\n')[0]);
            return rawResult;
        }

        return phase2Raw;
    }

    private static async Task<string> RunPhase3Async(
        string dmpPath, int maxStackLines, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // WaitAsync stops only the wait; the ClrMD work on the thread pool keeps running after
            // a timeout until Extract returns.
            string phase3 = await Task.Run(() => ManagedDumpAnalyzer.Extract(dmpPath, maxStackLines), ct)
                .WaitAsync(Phase3Timeout, ct)
                .ConfigureAwait(false);
            sw.Stop();
            Logger.Debug("Phase 3 (ClrMD) completed in {Elapsed}ms, {Bytes} bytes",
                sw.ElapsedMilliseconds, phase3.Length);
            return phase3;
        }
        catch (TimeoutException ex)
        {
            Logger.Warning(ex, "Phase 3 (ClrMD) timed out after {Timeout}s", Phase3Timeout.TotalSeconds);
            // The timeout text uses the same [ManagedRuntime] header that Extract writes, so the
            // parser handles it like any other Phase 3 result.
            return $"[ManagedRuntime]\n# ClrMD analysis timed out after {Phase3Timeout.TotalSeconds:F0}s\n";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warning(ex, "Phase 3 (ClrMD) threw");
            return $"[ManagedRuntime]\n# ClrMD analysis failed: {ex.GetType().Name}: {ex.Message}\n";
        }
    }
}
