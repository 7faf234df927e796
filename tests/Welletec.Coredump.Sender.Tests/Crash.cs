/*
 * Sets up a real crashed-process scene for the sender tests. The constructor copies sleep under a
 * folder whose name has a space and starts it, dumps its core with gcore and compresses it with
 * zstd. It then writes the JSON record naming the compressed core, a message file beside the
 * record and a log named by the pid. RunExe starts a built program from the test output folder,
 * and Dispose kills the process and removes the log and the temporary folder.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Welletec.Tests;

/// <summary>
/// A real core of a running "kompas" (a copy of sleep, in a folder whose name has a space), compressed with zstd, its crash record
/// coredumpinfo_&lt;stamp&gt;_pid-&lt;PID&gt;.json, the dump message beside it and an application log.
/// </summary>
public sealed class Crash : IDisposable
{
    public const string LogDir = "/tmp/welletec/KOMPAS-3D/Logs";
    private readonly string _dir = Directory.CreateTempSubdirectory("crash-").FullName;
    private readonly Process _app;
    /// <summary>
    /// Record and MessageName embed this pid, so they name real files only once the constructor has
    /// started the process.
    /// </summary>
    public string Pid => _app.Id.ToString();
    public string Exe => Path.Combine(_dir, "app dir", "kompas");
    public string Record => Path.Combine(_dir, $"coredumpinfo_2024-01-02_10-20-30_pid-{Pid}.json");
    public string MessageName => $"dumpmessage_2024-01-02_10-20-30_pid-{Pid}.txt";

    public Crash(string args)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Exe)!);
        File.Copy("/usr/bin/sleep", Exe);
        _app = Process.Start(Exe, "300");
        Run("gcore", $"-o {_dir}/core {Pid}");
        // gcore with the prefix core writes core.<pid>, and --rm then leaves only core.<pid>.zst,
        // which is the path the storage field gives.
        Run("zstd", $"-q --rm {_dir}/core.{Pid}");
        // The timestamp field is milliseconds times 1000, i.e. microseconds (5 ms becomes 5000),
        // the same unit WriteRecord's timestampUs uses; cmdline carries the constructor's args
        // after the program name.
        File.WriteAllText(Record, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["pid"] = Pid, ["uid"] = "0", ["gid"] = "0", ["signal"] = "11",
            ["timestamp"] = (DateTimeOffset.Now.ToUnixTimeMilliseconds() * 1000).ToString(),
            ["cmdline"] = $"kompas {args}", ["executable"] = Exe, ["proc_name"] = "kompas", ["owner_uid"] = "0",
            ["hostname"] = "host", ["storage"] = $"{_dir}/core.{Pid}.zst",
        }));
        File.WriteAllText(Path.Combine(_dir, MessageName), "Command Line: kompas /home/user/secret.cdw");
        Directory.CreateDirectory(LogDir);
        File.WriteAllText(Path.Combine(LogDir, $"app_{Pid}.log"), "log line");
    }

    /// <summary>Runs a program of the test's output folder from that folder, as the senders expect.</summary>
    public static (int Code, string Stderr) RunExe(string exe, string[] args, params (string, string)[] env)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, exe), args)
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in env) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is drained, so neither pipe fills and stalls
        // the child; reading the two one after the other could deadlock.
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stderr.Result);
    }

    private static void Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A failing gcore or zstd throws here, so the constructor does not finish.
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {args} exited {process.ExitCode}");
    }

    public void Dispose()
    {
        _app.Kill();
        File.Delete(Path.Combine(LogDir, $"app_{Pid}.log"));
        Directory.Delete(_dir, true);
    }
}
