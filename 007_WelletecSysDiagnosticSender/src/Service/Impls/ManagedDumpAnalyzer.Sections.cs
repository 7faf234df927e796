using System.Text;
using Microsoft.Diagnostics.Runtime;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

internal static partial class ManagedDumpAnalyzer
{
    /// <summary>
    /// Writes the [ManagedRuntime] section with the CLR= and Flavor= keys DumpTextParser reads.
    /// </summary>
    private static void AppendRuntimeInfo(StringBuilder sb, ClrInfo clrInfo, ClrRuntime runtime)
    {
        sb.AppendLine(SectionRuntime);
        sb.AppendLine($"CLR={clrInfo.Version}");
        sb.AppendLine($"Flavor={clrInfo.Flavor}");
        sb.AppendLine();
    }

    /// <summary>
    /// Lists at most <see cref="MaxExceptionFrames"/> frames of the exception's own stack trace.
    /// </summary>
    private static void AppendExceptionStackTrace(StringBuilder sb, ClrException ex, string indent)
    {
        IReadOnlyList<ClrStackFrame> frames;
        try
        {
            frames = ex.StackTrace;
        }
        catch (InvalidOperationException readError)
        {
            Logger.Warning(readError, "Best-effort: exception stack trace not readable");
            return;
        }

        if (frames.Count == 0)
        {
            return;
        }

        sb.AppendLine($"{indent}StackTrace:");
        foreach (ClrStackFrame frame in frames.Take(MaxExceptionFrames))
        {
            sb.AppendLine($"{indent}  {FormatFrame(frame)}");
        }

        if (frames.Count > MaxExceptionFrames)
        {
            sb.AppendLine($"{indent}  ... (truncated at {MaxExceptionFrames} frames)");
        }
    }
}
