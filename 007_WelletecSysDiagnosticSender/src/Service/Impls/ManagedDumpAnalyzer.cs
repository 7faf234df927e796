/*
 * Opens a dump with ClrMD, takes the first CLR it finds, and writes plain-text sections into one
 * StringBuilder in a fixed order: runtime details, then thread stacks, then exceptions. Threads
 * are enumerated twice, once for stacks and once for exceptions. Each per-thread read (current
 * exception, frames, markers, frame names, messages) sits in its own try/catch that logs and falls
 * back, so one unreadable thread or frame loses only its own detail. Failures that escape to the
 * outer handlers append the [ManagedRuntime] header and a '#' note instead of throwing to the
 * caller.
 */
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Diagnostics.Runtime;
using Serilog;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

/// <summary>
/// Extracts managed .NET data from a minidump using ClrMD (Microsoft.Diagnostics.Runtime).
/// Runs in-process with the managed ClrMD API.
///
/// Output sections:
///   [ManagedRuntime]      — CLR runtime information
///   [ManagedCrashedStack] — managed stack of the thread that had exception at crash
///   [ManagedThreadStack:0x..] — managed stacks of other threads
///   [ManagedException]    — exception type, message, HResult, inner exceptions (up to 5 levels)
///
/// Fallback behavior:
///   - Dump not of .NET process → returns only [ManagedRuntime] with no CLR detected
///   - Dump format not supported by ClrMD → returns error message in [ManagedRuntime]
///   - ClrDiagnosticsException → logged, returns error
///   - Unexpected exception → logged, returns error
///
/// File paths in exception messages are stripped (replaced with filename only).
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class ManagedDumpAnalyzer
{
    /// <summary>
    /// Builds the whole report, with maxFramesPerThread capping the printed frames of each thread.
    /// Loading happens inside the outer try, so any exception from opening the file ends in one of
    /// the catch blocks. When several CLRs are present, only the first listed one is analyzed.
    /// </summary>
    internal static string Extract(string dmpPath, int maxFramesPerThread = 50)
    {
        var sb = new StringBuilder(8192);

        try
        {
            using DataTarget dataTarget = DataTarget.LoadDump(dmpPath);

            // An empty ClrVersions list means no CLR was found in the dump, so the result is only
            // the header and a note, with no stacks or exception section.
            if (dataTarget.ClrVersions.Length == 0)
            {
                sb.AppendLine(SectionRuntime);
                sb.AppendLine("# No CLR detected in dump (pure native process)");
                return sb.ToString();
            }

            ClrInfo clrInfo = dataTarget.ClrVersions[0];
            ClrRuntime runtime;
            // Runtime creation has its own catch so the detected CLR version can still be
            // reported; the generic catch below would print only the exception type and message.
            try
            {
                runtime = clrInfo.CreateRuntime();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to create CLR runtime for dump");
                sb.AppendLine(SectionRuntime);
                sb.AppendLine($"CLR={clrInfo.Version}");
                sb.AppendLine($"# Failed to create runtime: {ex.Message}");
                return sb.ToString();
            }
            // Declared after dataTarget, so it is disposed before the DataTarget it reads from,
            // and only after all three Append calls have finished.
            using var runtimeToDispose = runtime;

            // The order of these calls fixes the section order in the output: runtime info,
            // crashed and other stacks, then exceptions.
            AppendRuntimeInfo(sb, clrInfo, runtime);
            AppendThreadStacks(sb, runtime, maxFramesPerThread);
            AppendManagedExceptions(sb, runtime);

            return sb.ToString();
        }
        catch (InvalidDataException ex)
        {
            // Text already appended before a failure stays in sb, so in these handlers the header
            // and note follow any partial sections.
            Logger.Warning(ex, "Dump format not supported by ClrMD");
            sb.AppendLine(SectionRuntime);
            sb.AppendLine("# Dump format not supported by ClrMD");
            return sb.ToString();
        }
        catch (ClrDiagnosticsException ex)
        {
            Logger.Warning(ex, "ClrMD error while analyzing dump");
            sb.AppendLine(SectionRuntime);
            sb.AppendLine($"# ClrMD error: {ex.Message}");
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Unexpected error while analyzing managed dump");
            sb.AppendLine(SectionRuntime);
            sb.AppendLine($"# Unexpected error: {ex.GetType().Name}: {ex.Message}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Walks each thread once and routes its formatted stack into one of two buffers, so threads
    /// with a current exception are printed before all other threads wherever they appear in
    /// runtime.Threads. Each thread with an exception gets its own [ManagedCrashedStack] header, so
    /// several such headers can appear.
    /// </summary>
    private static void AppendThreadStacks(StringBuilder sb, ClrRuntime runtime, int maxFramesPerThread)
    {
        var crashedSection = new StringBuilder();
        var otherSection = new StringBuilder();

        foreach (ClrThread thread in runtime.Threads)
        {
            var frames = SafeEnumerateFrames(thread);
            var hasException = false;
            // If reading the current exception fails, the thread is treated as having none and
            // still lands in the other-threads section when it has frames.
            try
            {
                hasException = thread.CurrentException is not null;
            }
            catch (InvalidOperationException ex)
            {
                Logger.Warning(ex, "Best-effort: corrupted thread exception info for 0x{Tid:X}", thread.OSThreadId);
            }

            // Threads with no frames and no exception are dropped, which keeps idle or unwalkable
            // threads out of the report.
            if (frames.Count == 0 && !hasException)
            {
                continue;
            }

            StringBuilder threadSb = FormatThreadStack(thread, frames, hasException, maxFramesPerThread);

            if (hasException)
            {
                crashedSection.AppendLine(SectionCrashedStack);
                crashedSection.Append(threadSb);
                crashedSection.AppendLine();
            }
            else
            {
                // The header carries the OS thread id in hex, e.g. id 4660 becomes
                // [ManagedThreadStack:0x1234].
                otherSection.AppendLine($"[ManagedThreadStack:0x{thread.OSThreadId:X}]");
                otherSection.Append(threadSb);
                otherSection.AppendLine();
            }
        }

        sb.Append(crashedSection);
        sb.Append(otherSection);
    }

    /// <summary>
    /// Returns a header line plus one indented line per frame. With maxFrames 50 and 60 frames, 50
    /// frames are printed followed by one truncation line; with exactly 50 frames no truncation
    /// line appears. A maxFrames of 0 prints only the header and, if any frames exist, the
    /// truncation note.
    /// </summary>
    private static StringBuilder FormatThreadStack(
        ClrThread thread,
        List<ClrStackFrame> frames,
        bool hasException,
        int maxFrames)
    {
        string markers = BuildThreadMarkers(thread, hasException);
        var sb = new StringBuilder();

        sb.AppendLine($"Thread 0x{thread.OSThreadId:X}{markers}");

        int frameCount = 0;
        foreach (ClrStackFrame frame in frames)
        {
            if (frameCount >= maxFrames)
            {
                sb.AppendLine($"  ... (truncated at {maxFrames} frames)");
                break;
            }

            sb.AppendLine($"  {FormatFrame(frame)}");
            frameCount++;
        }

        return sb;
    }

    /// <summary>
    /// Writes the section header unconditionally, then a Thread= line and a formatted chain for
    /// each thread whose CurrentException is readable and non-null. A thread whose read throws is
    /// skipped here, independently of how AppendThreadStacks treated it. When nothing was written,
    /// the section ends with a note instead.
    /// </summary>
    private static void AppendManagedExceptions(StringBuilder sb, ClrRuntime runtime)
    {
        sb.AppendLine(SectionException);

        bool foundAny = false;

        foreach (ClrThread thread in runtime.Threads)
        {
            ClrException? exception = null;
            try
            {
                exception = thread.CurrentException;
            }
            catch (InvalidOperationException ex)
            {
                Logger.Warning(ex, "Best-effort: corrupted exception data for thread 0x{Tid:X}", thread.OSThreadId);
                continue;
            }

            if (exception is null)
            {
                continue;
            }

            foundAny = true;
            sb.AppendLine($"Thread=0x{thread.OSThreadId:X}");
            FormatException(sb, exception, 0);
            sb.AppendLine();
        }

        if (!foundAny)
        {
            sb.AppendLine("# No managed exceptions found");
        }
    }

    /// <summary>
    /// Copies frames into a list as they are enumerated, so if the walk throws partway the frames
    /// read so far are kept and returned. An empty list means either no managed frames or a failure
    /// on the first frame.
    /// </summary>
    private static List<ClrStackFrame> SafeEnumerateFrames(ClrThread thread)
    {
        var frames = new List<ClrStackFrame>();

        try
        {
            foreach (ClrStackFrame frame in thread.EnumerateStackTrace(includeContext: false))
            {
                frames.Add(frame);
            }
        }
        catch (InvalidOperationException ex)
        {
            Logger.Warning(ex, "Best-effort: corrupted thread context for 0x{Tid:X}, returning {Count} frames",
                thread.OSThreadId, frames.Count);
        }
        catch (AccessViolationException ex)
        {
            Logger.Warning(ex, "Thread 0x{Tid:X}: access violation during stack walk, returning {Count} frames",
                thread.OSThreadId, frames.Count);
        }

        return frames;
    }

    /// <summary>
    /// Builds the suffix shown after the thread id, with each probe wrapped separately so a failed
    /// one only drops its marker. The managed id is inserted at index 0, so a thread with managed
    /// id 1, an exception and the finalizer role yields " (managed=1, exception, finalizer)". With
    /// no markers the result is an empty string.
    /// </summary>
    private static string BuildThreadMarkers(ClrThread thread, bool hasException)
    {
        var markers = new List<string>();

        if (hasException)
        {
            markers.Add("exception");
        }

        try
        {
            if (thread.IsFinalizer)
            {
                markers.Add("finalizer");
            }
        }
        catch (InvalidOperationException ex)
        {
            Logger.Warning(ex, "Best-effort: IsFinalizer not available for thread 0x{Tid:X}", thread.OSThreadId);
        }

        try
        {
            // The GC flag is found by reflection under either IsGc or IsGC; if the ClrThread type
            // has neither property, no GC marker is added. Exceptions thrown inside the getter
            // arrive wrapped in TargetInvocationException, hence that catch.
            PropertyInfo? isGcProp = thread.GetType().GetProperty("IsGc") ??
                                     thread.GetType().GetProperty("IsGC");
            if (isGcProp is not null)
            {
                var isGc = (bool?)isGcProp.GetValue(thread);
                if (isGc == true)
                {
                    markers.Add("GC");
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            Logger.Warning(ex, "Best-effort: GC thread detection failed for 0x{Tid:X}", thread.OSThreadId);
        }
        catch (TargetInvocationException ex)
        {
            Logger.Warning(ex, "Best-effort: GC thread reflection failed for 0x{Tid:X}", thread.OSThreadId);
        }

        try
        {
            // Zero or negative managed ids are not shown.
            if (thread.ManagedThreadId > 0)
            {
                markers.Insert(0, $"managed={thread.ManagedThreadId}");
            }
        }
        catch (InvalidOperationException ex)
        {
            Logger.Warning(ex, "Best-effort: ManagedThreadId not available for 0x{Tid:X}", thread.OSThreadId);
        }

        return markers.Count > 0 ? " (" + string.Join(", ", markers) + ")" : "";
    }

    /// <summary>
    /// Picks the text by frame kind. Managed-method frames get a signature and runtime frames get a
    /// bracketed name. Other kinds get a signature when a method is attached, and otherwise a
    /// bracketed instruction address. Any InvalidOperationException not handled inside falls back
    /// to that address form.
    /// </summary>
    private static string FormatFrame(ClrStackFrame frame)
    {
        try
        {
            if (frame.Kind == ClrStackFrameKind.ManagedMethod)
            {
                return FormatManagedFrame(frame);
            }

            if (frame.Kind == ClrStackFrameKind.Runtime)
            {
                string? name = null;
                try
                {
                    name = frame.FrameName;
                }
                catch (InvalidOperationException ex)
                {
                    Logger.Warning(ex, "Best-effort: frame name not readable at 0x{Ip:X}", frame.InstructionPointer);
                }

                // An empty or unreadable FrameName falls back to the frame's ToString(); if that
                // also fails, the label becomes "Native transition".
                if (string.IsNullOrEmpty(name))
                {
                    try
                    {
                        name = frame.ToString();
                    }
                    catch (InvalidOperationException ex)
                    {
                        Logger.Warning(ex, "Best-effort: frame ToString failed at 0x{Ip:X}", frame.InstructionPointer);
                    }
                }

                return $"[{name ?? "Native transition"}]";
            }

            // Fallback for any other kind — use Method if available
            if (frame.Method is not null)
            {
                return FormatManagedFrame(frame);
            }

            return $"[Frame at 0x{frame.InstructionPointer:X}]";
        }
        catch (InvalidOperationException ex)
        {
            Logger.Warning(ex, "Best-effort: corrupted frame data at 0x{Ip:X}", frame.InstructionPointer);
            return $"[Frame at 0x{frame.InstructionPointer:X}]";
        }
    }

    /// <summary>
    /// Uses the method signature, or Type.Method() with '?' for missing names when the signature is
    /// empty; "(...)" instead of "()" marks that reading the signature threw. The native offset is
    /// appended only when both the instruction pointer and the method's native code start are
    /// nonzero.
    /// </summary>
    private static string FormatManagedFrame(ClrStackFrame frame)
    {
        ClrMethod? method = frame.Method;
        if (method is null)
        {
            return $"[Managed frame at 0x{frame.InstructionPointer:X}]";
        }

        string signature;
        try
        {
            string? sig = method.Signature;
            signature = !string.IsNullOrEmpty(sig)
                ? sig
                : $"{method.Type?.Name ?? "?"}.{method.Name ?? "?"}()";
        }
        catch (InvalidOperationException ex)
        {
            Logger.Warning(ex, "Best-effort: method signature not available at 0x{Ip:X}", frame.InstructionPointer);
            signature = $"{method.Type?.Name ?? "?"}.{method.Name ?? "?"}(...)";
        }

        // Add native offset if available for debugging
        try
        {
            if (frame.InstructionPointer != 0 && method.NativeCode != 0)
            {
                // Offset from the start of the method's native code, e.g. IP 0x7FFA1234 and
                // NativeCode 0x7FFA1200 give " +0x34".
                ulong offset = frame.InstructionPointer - method.NativeCode;
                signature += $" +0x{offset:X}";
            }
        }
        catch (InvalidOperationException ex)
        {
            Logger.Warning(ex, "Best-effort: native code offset not available at 0x{Ip:X}", frame.InstructionPointer);
        }

        return signature;
    }

    /// <summary>
    /// Recursive formatter for one exception and its Inner chain, adding two spaces of indentation
    /// per depth. Depths 0 to 5 are formatted in full; reaching depth 6 prints only the truncation
    /// line, which ends the recursion.
    /// </summary>
    private static void FormatException(StringBuilder sb, ClrException ex, int depth)
    {
        if (depth > MaxExceptionDepth)
        {
            sb.AppendLine($"  {"".PadLeft(depth * 2)}... (inner exception chain truncated)");
            return;
        }

        string indent = "".PadLeft(depth * 2);

        string typeName = ex.Type?.Name ?? "UnknownException";
        sb.AppendLine($"{indent}Type={typeName}");

        AppendExceptionMessage(sb, ex, indent);
        AppendExceptionHResult(sb, ex, indent);
        AppendExceptionStackTrace(sb, ex, indent);
        AppendInnerException(sb, ex, indent, depth);
    }

    /// <summary>
    /// Null, empty or unreadable messages produce no line. Drive-letter paths are reduced to file
    /// names first, then anything over 500 characters is cut to the first 500 plus "...", so the
    /// limit applies to the stripped text.
    /// </summary>
    private static void AppendExceptionMessage(StringBuilder sb, ClrException ex, string indent)
    {
        string? message = null;
        try
        {
            message = ex.Message;
        }
        catch (InvalidOperationException readError)
        {
            Logger.Warning(readError, "Best-effort: exception message not readable");
        }

        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        message = StripPathsFromMessage(message);

        if (message.Length > MaxMessageLength)
        {
            message = message[..MaxMessageLength] + "...";
        }

        sb.AppendLine($"{indent}Message={message}");
    }

    private static void AppendExceptionHResult(StringBuilder sb, ClrException ex, string indent)
    {
        try
        {
            int hr = ex.HResult;
            // Zero HResults are omitted. X8 prints the 32-bit pattern, so negative values show as
            // unsigned hex, e.g. -1 becomes 0xFFFFFFFF.
            if (hr != 0)
            {
                sb.AppendLine($"{indent}HResult=0x{hr:X8}");
            }
        }
        catch (InvalidOperationException readError)
        {
            Logger.Warning(readError, "Best-effort: HResult not available");
        }
    }

    /// <summary>
    /// An unreadable Inner is treated as absent. Otherwise the InnerException: label is written at
    /// the current indent and the inner exception is formatted one level deeper.
    /// </summary>
    private static void AppendInnerException(StringBuilder sb, ClrException ex, string indent, int depth)
    {
        ClrException? inner = null;
        try
        {
            inner = ex.Inner;
        }
        catch (InvalidOperationException readError)
        {
            Logger.Warning(readError, "Best-effort: inner exception not readable");
        }

        if (inner is not null)
        {
            sb.AppendLine($"{indent}InnerException:");
            FormatException(sb, inner, depth + 1);
        }
    }

    /// <summary>
    /// Scans left to right for a letter followed by ':' and then '/' or '\'. Everything up to the
    /// next space, tab, quote, ')', ']', '&gt;' or line break is treated as a path, and only
    /// Path.GetFileName of it is kept. For example, Could not load 'C:\app\bin\x.dll'. becomes
    /// Could not load 'x.dll'. Text without a drive letter is left unchanged, and a path ending in
    /// a separator reduces to nothing.
    /// </summary>
    private static string StripPathsFromMessage(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message;
        }

        var result = new StringBuilder(message.Length);
        int i = 0;
        while (i < message.Length)
        {
            // The i + 2 bound ensures all three lookahead characters exist, so a message ending in
            // "C:" is copied unchanged.
            if (i + 2 < message.Length && char.IsLetter(message[i]) && message[i + 1] == ':'
                && (message[i + 2] == '\\' || message[i + 2] == '/'))
            {
                int pathStart = i;
                i += 3;
                while (i < message.Length && message[i] != ' ' && message[i] != '\t'
                       && message[i] != '"' && message[i] != '\'' && message[i] != ')'
                       && message[i] != ']' && message[i] != '>' && message[i] != '\n'
                       && message[i] != '\r')
                {
                    i++;
                }

                string fullPath = message[pathStart..i];
                result.Append(Path.GetFileName(fullPath));
                // continue skips the per-character copy because i already points at the delimiter,
                // which is then copied on the next pass.
                continue;
            }

            result.Append(message[i]);
            i++;
        }

        return result.ToString();
    }

    /// <summary>
    /// Serilog logger tagged with this class as its source context, used by every best-effort
    /// warning above.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext(typeof(ManagedDumpAnalyzer));

    private const string SectionRuntime = "[ManagedRuntime]";
    private const string SectionCrashedStack = "[ManagedCrashedStack]";
    private const string SectionException = "[ManagedException]";
    /// <summary>
    /// Deepest level that FormatException formats in full; the next level prints only the
    /// truncation line.
    /// </summary>
    private const int MaxExceptionDepth = 5;
    private const int MaxExceptionFrames = 20;
    /// <summary>
    /// Cap applied in AppendExceptionMessage after path stripping.
    /// </summary>
    private const int MaxMessageLength = 500;
}
