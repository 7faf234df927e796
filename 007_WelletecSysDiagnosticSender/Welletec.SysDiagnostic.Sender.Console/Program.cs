/*
 * Turns one crash record into a bundle in a temporary directory and uploads it. Main picks the
 * Linux or Windows path by platform. Each path fills the directory with anonymized files, system
 * info, logs and, on Windows, the dump analysis. Both paths end in Send, which tries the upload
 * within a timeout and otherwise zips the directory into the local reports folder. Exceptions from
 * either path are logged and become exit code 1, and the log is flushed on every return.
 */
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using Welletec.Coredump.Sender.Models;
using CoredumpctlParser = Welletec.Coredump.Sender.Service.Impls.CoredumpctlParser;
using Welletec.SysDiagnostic.Sender.Service;
using Welletec.SysDiagnostic.Sender.Service.Impls;
using Welletec.SysDiagnostic.Sender.Utils;
using AppKindUtils = Welletec.Coredump.Sender.Utils.AppKindUtils;

namespace Welletec.SysDiagnostic.Sender.Console;

/// <summary>
/// <c>Welletec.SysDiagnostic.Sender.Console &lt;crash json&gt;</c>: collects the crash bundle and sends it.
/// Linux: a coredumpinfo_*.json record; Windows: the crash-report plug-in's JSON.
/// Exit 0 sent, 3 not sent and saved locally, 1 any other failure (the error goes to stderr).
/// </summary>
internal static class Program
{
    /// <summary>
    /// The crash-report plug-in shows a network message for 3 and a generic one for any other
    /// non-zero code, so these values are shared with it.
    /// </summary>
    private const int Sent = 0, Failed = 1, SavedLocally = 3;

    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(20);

    private static async Task<int> Main(string[] args)
    {
        LoggingConfig.ConfigureForSender();
        try
        {
            if (args.Length != 1)
            {
                Log.Error("One argument is expected: the crash info json file");
                return Failed;
            }
            return OperatingSystem.IsWindows() ? await SendWindowsCrash(args[0]) : await SendLinuxCrash(args[0]);
        }
        catch (Exception ex)
        {
            Log.Error("Could not collect the report from {Path}: {Message}", args[0], ex.Message);
            return Failed;
        }
        finally
        {
            // Runs after the return value is chosen, so buffered log entries reach their sinks
            // before the process exits.
            await Log.CloseAndFlushAsync();
        }
    }

    private static async Task<int> SendLinuxCrash(string recordPath)
    {
        var info = CoredumpctlParser.ReadAndValidateCoredumpctlInfo(recordPath);
        if (!File.Exists(info.Executable) || !File.Exists(info.Storage))
            throw new ValidationException($"Executable {info.Executable} or storage {info.Storage} not found.");
        // The version getter runs the application with -v; a dump of that run is not sent.
        if (info.CommandLine.EndsWith("-v"))
            throw new ValidationException("The dump was made by the version query: " + info.CommandLine);
        // The lazy group stops at the first "_pid", so "coredumpinfo_a_b_pid-7.json" gives the
        // stamp "a_b", which is reused to find the matching message file.
        var stamp = Regex.Match(Path.GetFileName(recordPath), @"^coredumpinfo_(.+?)_pid");
        if (!stamp.Success)
            throw new ValidationException("Not a coredumpinfo_<stamp>_pid-<PID>.json file: " + recordPath);

        var identification = DependencyFactory.GetUUIDProvider();
        // Lives until the method returns, so Send still sees every file written into it.
        using var tmp = new TemporaryDirectory(identification.GetAgentId(), DateTime.Now);
        var dir = tmp.TmpDirPath;

        // Only the in-memory copy is masked; the record on disk keeps the original command line,
        // and the bundle gets the masked copy.
        info.CommandLine = DependencyFactory.CreateCommandLineAnonymizer().Sanitize(info.CommandLine);
        await CoredumpctlParser.WriteCoredumpctlInfoToFile(Path.Combine(dir, Path.GetFileName(recordPath)), info);
        // The message repeats the command line, so the file names in it are masked too.
        var message = $"dumpmessage_{stamp.Groups[1].Value}_pid-{info.PID}.txt";
        // The message file is read from beside the original record, under the same stamp and pid,
        // and written into the bundle under the same name.
        await File.WriteAllTextAsync(Path.Combine(dir, message), DependencyFactory.CreateFileAnonymizer()
            .Sanitize(await File.ReadAllTextAsync(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(recordPath))!, message))));
        await AppVersionServiceImpl.MakeVersionFile(info.Executable, dir);
        await DependencyFactory.CreateSystemInfoService(identification).WriteSystemReportToFile(Path.Combine(dir, "system_info.json"));
        await DependencyFactory.CreateBuildIdGetter().MakeBuildIds(info, tmp);
        // The timestamp is in microseconds since the epoch; log files carry local times. An unreadable
        // one leaves the logs out, as in the earlier sender.
        if (long.TryParse(info.Timestamp, out var timestamp))
            CopyAppLogs(info.ProcName, info.PID, dir, DateTimeOffset.FromUnixTimeMilliseconds(timestamp / 1000).LocalDateTime);
        else
            Log.Warning("Application logs not copied: the timestamp {Timestamp} is not a number", info.Timestamp);

        // The target has the form "<parent>/<proc>/<dir>_pid-<PID>", e.g. parent P, dir T, process
        // app and pid 42 give "P/app/T_pid-42".
        return await Send(tmp, $"{tmp.DirInfo.Parent!.Name}/{info.ProcName}/{tmp.DirInfo.Name}_pid-{info.PID}");
    }

    private static async Task<int> SendWindowsCrash(string crashJsonPath)
    {
        var crash = WindowsCrashInfoParser.ReadAndValidate(crashJsonPath);
        var identification = DependencyFactory.GetUUIDProvider(crashJsonPath);
        using var tmp = new TemporaryDirectory(identification.GetAgentId(), DateTime.Now);
        var dir = tmp.TmpDirPath;

        await File.WriteAllTextAsync(Path.Combine(dir, "comment.txt"), DependencyFactory.CreateFileAnonymizer().Sanitize(crash.Comment));
        await DependencyFactory.CreateSystemInfoService(identification).WriteSystemReportToFile(Path.Combine(dir, "system_info.json"));
        // The platform check satisfies the SupportedOSPlatform rule on AnalyzeMinidump. Elsewhere
        // pid stays null, so no logs are copied and the target gets no pid suffix.
        var pid = OperatingSystem.IsWindows() ? await AnalyzeMinidump(crash.MinidumpPath, dir) : null;
        if (pid is not null)
            CopyAppLogs(crash.AppName, pid, dir, File.GetLastWriteTime(crash.MinidumpPath));

        var target = $"{tmp.DirInfo.Parent!.Name}/{crash.AppName}/{tmp.DirInfo.Name}" + (pid is null ? "" : $"_pid-{pid}");
        return await Send(tmp, target);
    }

    /// <summary>
    /// Writes the minidump analysis into the bundle; gives the crashed process id when the dump names it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static async Task<string?> AnalyzeMinidump(string minidumpPath, string dir)
    {
        var (structured, rawOutput, nativeText) = await MinidumpAnalysisService.AnalyzeStructuredAsync(minidumpPath);
        await File.WriteAllTextAsync(Path.Combine(dir, "dump_analysis.json"), JsonSerializer.Serialize(structured, JsonDefaults.Options));
        await File.WriteAllTextAsync(Path.Combine(dir, "dump_raw.txt"), rawOutput);
        if (nativeText is not null)
            await File.WriteAllTextAsync(Path.Combine(dir, "dump_native_stacks.txt"), nativeText);
        // Null when the analysis found no exception or the exception has no process id.
        return structured.Exception?.ProcessId;
    }

    /// <summary>
    /// A missing log folder or an unknown application leaves the logs out; the report is still sent.
    /// </summary>
    private static void CopyAppLogs(string appName, string pid, string dir, DateTime crashTime)
    {
        try
        {
            // Only the three listed exception types are swallowed; any other reaches Main, and the
            // run ends with exit code 1.
            DependencyFactory.CreateAppLogService().FindAndCopyLogs(AppKindUtils.GetAppKindByProcName(appName), pid, dir, crashTime);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        {
            Log.Warning("Application logs not copied: {Message}", ex.Message);
        }
    }

    private static async Task<int> Send(TemporaryDirectory tmp, string target)
    {
        // False both when the sender reports failure and when the 20-second timeout runs out;
        // either way the bundle is kept locally.
        if (await TimedSend.TrySendAsync(DependencyFactory.CreateSender(), tmp, target, SendTimeout, Log.Logger))
        {
            Log.Information("Report sent to {Target}", target);
            return Sent;
        }

        // CreateDirectory also returns a folder that already exists, so repeated failures reuse
        // it.
        var localDir = Directory.CreateDirectory(LoggingConfig.GetLocalReportsPath()).FullName;
        // Slashes become underscores so the target is a single file name, e.g. "P/app/T_pid-42"
        // becomes "P_app_T_pid-42.zip".
        var zip = Path.Combine(localDir, target.Replace('/', '_') + ".zip");
        // CreateFromDirectory throws if that zip already exists, which Main turns into exit code
        // 1.
        ZipFile.CreateFromDirectory(tmp.TmpDirPath, zip);
        Log.Error("The report could not be sent and was saved locally: {Zip}", zip);
        return SavedLocally;
    }
}
