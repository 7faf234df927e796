/*
 * Wraps a native dump-reading library. Each public method validates the dump path and calls one
 * native entry point that returns an HRESULT. It then pulls the text through DumpGetResult and
 * DumpGetResultLength, falling back to an error line built from DumpGetLastError. The synchronous
 * methods call the plain entry points with no timeout. The async methods call the Ex variants on a
 * thread-pool task, pass a native timeout in milliseconds, and await that task with a managed
 * timeout. A nonzero HRESULT is reported as text rather than as an exception, while bad arguments
 * still throw.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

/// <summary>
/// Per-host <c>dumptext.dll</c> backend for postmortem 
/// crash dump analysis on Windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class DumpTextInterop {
    /// <summary>
    /// These are bit flags that can be combined; for example, NoStacks | NoModules gives 0x3, which
    /// is passed to the native call as a uint.
    /// </summary>
    [Flags]
    internal enum ExtractTypes : uint {
        None = 0,
        NoStacks = 0x1,
        NoModules = 0x2,
        NoException = 0x4,
        Verbose = 0x10
    }

    private const string DllName = "dumptext.dll";

    private static readonly Serilog.ILogger Logger = Log.ForContext(typeof(DumpTextInterop));

    /// <summary>
    /// This is added to the native timeout for the managed wait, giving the native call time to
    /// stop on its own before the managed side gives up.
    /// </summary>
    private static readonly TimeSpan ManagedTimeoutBuffer = TimeSpan.FromSeconds(5);

    /// <summary>
    /// These defaults apply when a caller passes no timeout to the matching async method.
    /// </summary>
    private static readonly TimeSpan DefaultExtractTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DefaultRawTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DefaultCommandsTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The extract entry points return only an HRESULT, so ReadResult and ReadLastError fetch their
    /// text through these getters after each call.
    /// </summary>
    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvStdcall)])]
    private static partial nint DumpGetResult();

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvStdcall)])]
    private static partial int DumpGetResultLength();

    [LibraryImport(DllName)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvStdcall)])]
    private static partial nint DumpGetLastError();

    /// <summary>
    /// String arguments are marshalled as UTF-8 bytes.
    /// </summary>
    [LibraryImport(DllName, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvStdcall)])]
    internal static partial int DumpExtract(
        string? dumpPath,
        int maxStackLines,
        uint flags);

    [LibraryImport(DllName, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvStdcall)])]
    internal static partial int DumpExtractEx(
        string? dumpPath,
        int maxStackLines,
        uint flags,
        uint timeoutMs);

    [LibraryImport(DllName, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvStdcall)])]
    internal static partial int DumpExtractCommands(
        string? dumpPath,
        string? commands);

    [LibraryImport(DllName, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvStdcall)])]
    internal static partial int DumpExtractCommandsEx(
        string? dumpPath,
        string? commands,
        uint timeoutMs);

    [LibraryImport(DllName, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvStdcall)])]
    internal static partial int DumpExtractRaw(string? dumpPath);

    internal static Task<string> ExtractAsync(
        string dumpPath,
        TimeSpan? timeout = null,
        int maxStackLines = 50,
        ExtractTypes flags = ExtractTypes.None,
        CancellationToken ct = default)
    {
        // This method is not async, so a ValidatePath exception reaches the caller directly rather
        // than through the returned task.
        ValidatePath(dumpPath);

        // Example: the default of 30 s becomes 30000 ms for the native call and 35 s for the
        // managed wait.
        var effectiveTimeout = timeout ?? DefaultExtractTimeout;
        var timeoutMs = ToMs(effectiveTimeout);

        return InvokeWithTimeoutAsync(
            funcName: "DumpExtractEx",
            nativeCall: () =>
            {
                var hr = DumpExtractEx(dumpPath, maxStackLines, (uint)flags, timeoutMs);
                return ReadOutcome(hr, "DumpExtractEx");
            },
            timeout: effectiveTimeout + ManagedTimeoutBuffer,
            ct: ct);
    }

    internal static Task<string> ExtractRawOnlyAsync(
        string dumpPath,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        ValidatePath(dumpPath);

        // DumpExtractRaw takes no timeout, so the managed wait uses the effective timeout with no
        // buffer added.
        var effectiveTimeout = timeout ?? DefaultRawTimeout;

        return InvokeWithTimeoutAsync(
            funcName: "DumpExtractRaw",
            nativeCall: () =>
            {
                var hr = DumpExtractRaw(dumpPath);
                return ReadOutcome(hr, "DumpExtractRaw");
            },
            timeout: effectiveTimeout,
            ct: ct);
    }

    internal static Task<string> ExecuteCommandsAsync(
        string dumpPath,
        string commands,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        ValidatePath(dumpPath);

        if (string.IsNullOrEmpty(commands))
        {
            throw new ArgumentException("Commands cannot be null or empty", nameof(commands));
        }

        var effectiveTimeout = timeout ?? DefaultCommandsTimeout;
        var timeoutMs = ToMs(effectiveTimeout);

        return InvokeWithTimeoutAsync(
            funcName: "DumpExtractCommandsEx",
            nativeCall: () =>
            {
                var hr = DumpExtractCommandsEx(dumpPath, commands, timeoutMs);
                return ReadOutcome(hr, "DumpExtractCommandsEx");
            },
            timeout: effectiveTimeout + ManagedTimeoutBuffer,
            ct: ct);
    }

    /// <summary>
    /// This is a blocking variant with no timeout at either level; it waits for as long as the
    /// native call runs.
    /// </summary>
    internal static string Extract(
        string dumpPath,
        int maxStackLines = 50,
        ExtractTypes flags = ExtractTypes.None)
    {
        ValidatePath(dumpPath);
        var hr = DumpExtract(dumpPath, maxStackLines, (uint)flags);
        return ReadOutcome(hr, "DumpExtract");
    }

    internal static string ExtractRawOnly(string dumpPath)
    {
        ValidatePath(dumpPath);
        var hr = DumpExtractRaw(dumpPath);
        return ReadOutcome(hr, "DumpExtractRaw");
    }

    internal static string ExecuteCommands(string dumpPath, string commands)
    {
        ValidatePath(dumpPath);
        if (string.IsNullOrEmpty(commands))
        {
            throw new ArgumentException("Commands cannot be null or empty", nameof(commands));
        }
        var hr = DumpExtractCommands(dumpPath, commands);
        return ReadOutcome(hr, "DumpExtractCommands");
    }

    /// <summary>
    /// The first call into the library loads it, so a missing DLL or export shows up here as false,
    /// while any other exception propagates.
    /// </summary>
    internal static bool IsAvailable()
    {
        try
        {
            DumpGetResultLength();
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static void ValidatePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("Dump path cannot be null or empty", nameof(path));
        }
        // A missing file throws FileNotFoundException here instead of being handed to the native
        // code.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Dump file not found: " + path, path);
        }
    }

    private static string ReadResult()
    {
        nint pResultData = DumpGetResult();
        // A null pointer or a non-positive length yields an empty string. Otherwise exactly
        // resultLen bytes are read, so the text need not be null-terminated.
        if (pResultData == nint.Zero)
        {
            return "";
        }
        int resultLen = DumpGetResultLength();
        if (resultLen <= 0)
        {
            return "";
        }
        return Marshal.PtrToStringAnsi(pResultData, resultLen) ?? "";
    }

    private static string ReadLastError()
    {
        nint pErrorData = DumpGetLastError();
        // The error text is read up to its terminating null, and a null pointer becomes "unknown".
        return pErrorData == nint.Zero ? "unknown" : (Marshal.PtrToStringAnsi(pErrorData) ?? "unknown");
    }

    private static string ReadOutcome(int hr, string funcName)
    {
        string content = ReadResult();
        // Non-empty result text is returned even when the HRESULT is nonzero, so partial output is
        // kept. Example: hr -1 with no text gives "# Error: DumpExtract failed with HRESULT
        // 0xFFFFFFFF -- " followed by the last error.
        if (hr != 0 && string.IsNullOrEmpty(content))
        {
            return FormattableString.Invariant($"# Error: {funcName} failed with HRESULT 0x{hr:X8} -- {ReadLastError()}");
        }
        return content;
    }

    private static uint ToMs(TimeSpan t)
    {
        // Clamps to the uint range: a zero or negative span gives 0, 2.5 s gives 2500, and
        // anything at or above uint.MaxValue ms gives uint.MaxValue.
        double ms = t.TotalMilliseconds;
        return ms <= 0 ? 0u : (ms >= uint.MaxValue ? uint.MaxValue : (uint)ms);
    }

    private static async Task<string> InvokeWithTimeoutAsync(
        string funcName,
        Func<string> nativeCall,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The token prevents the task only if it has not started yet; once the native call is
        // running, ct only ends the wait.
        var work = Task.Run(nativeCall, ct);

        try
        {
            // A cancelled token throws OperationCanceledException from here, and only the timeout
            // is turned into a result string.
            return await work.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            Logger.Error(
                ex,
                "{Func} exceeded managed timeout of {Timeout}. "
              + "Native thread abandoned; will be collected on process exit",
                funcName,
                timeout);
            // Callers receive the timeout as output text, not an exception, while the native call
            // keeps running.
            return $"# FATAL: {funcName} managed timeout after {timeout.TotalSeconds:F0}s, "
                 + "native thread abandoned\n";
        }
    }
}
