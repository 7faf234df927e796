using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Welletec.Tests;

namespace Welletec.SysDiagnostic.Sender.Tests;

/// <summary>The sender console as the watcher UI starts it: one crash record, the bundle sent over FTP.</summary>
public class ConsoleJobTests : IClassFixture<FtpServerFixture>
{
    private const string LogDir = "/tmp/welletec/KOMPAS-3D/Logs";
    private readonly FtpServerFixture _ftp;

    public ConsoleJobTests(FtpServerFixture ftp) => _ftp = ftp;

    [Fact]
    public void CrashRecordBundleReachesTheServerWithTheLinuxAccount()
    {
        using var crash = new Crash("/home/user/secret.cdw 300");
        // Log times are local; the crash time must be compared in the same zone.
        var run = RunExe("Welletec.SysDiagnostic.Sender.Console", new[] { crash.Record }, ("TZ", "America/New_York"));

        Assert.Equal((0, ""), (run.Code, run.Stderr));
        var record = Assert.Single(_ftp.Uploaded("reporter_linux"), f => f.EndsWith(Path.GetFileName(crash.Record)));
        var bundle = Path.GetDirectoryName(record)!;
        Assert.Matches($@"/kompas/\d{{4}}-\d\d-\d\d_\d\d-\d\d-\d\d_pid-{crash.Pid}$", bundle);
        Assert.Equal($"{crash.Exe} *****.cdw *****",
            JsonDocument.Parse(File.ReadAllText(record)).RootElement.GetProperty("cmdline").GetString());
        Assert.Equal("Command Line: kompas *****.cdw", File.ReadAllText(Path.Combine(bundle, crash.MessageName)));
        Assert.Contains("libc", File.ReadAllText(Path.Combine(bundle, "build_ids.txt")));
        Assert.True(File.Exists(Path.Combine(bundle, "kversion.txt")));
        Assert.Equal("Linux", JsonDocument.Parse(File.ReadAllText(Path.Combine(bundle, "system_info.json")))
            .RootElement.GetProperty("system").GetProperty("osFamily").GetString());
        Assert.Equal("log line", File.ReadAllText(Path.Combine(bundle, $"app_{crash.Pid}.log")));
    }

    [Fact]
    public void InvalidCallOrRecordFailsWithoutSending()
    {
        Assert.Equal(1, RunExe("Welletec.SysDiagnostic.Sender.Console", Array.Empty<string>()).Code);
        // A dump of the version query (command line ending in -v) is not reported.
        using var crash = new Crash("-v");
        var run = RunExe("Welletec.SysDiagnostic.Sender.Console", new[] { crash.Record });
        Assert.Equal(1, run.Code);
        Assert.Contains("-v", run.Stderr);
        Assert.DoesNotContain(_ftp.Uploaded("reporter_linux"), f => f.Contains($"_pid-{crash.Pid}"));
    }

    internal static (int Code, string Stderr) RunExe(string exe, string[] args, params (string, string)[] env)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, exe), args)
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in env) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stderr.Result);
    }

    /// <summary>A real core of a running "kompas" (a copy of sleep), its record, message and log.</summary>
    internal sealed class Crash : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("crash-").FullName;
        private readonly Process _app;
        public string Pid => _app.Id.ToString();
        public string Exe => Path.Combine(_dir, "kompas");
        public string Record => Path.Combine(_dir, $"coredumpinfo_2024-01-02_10-20-30_pid-{Pid}.json");
        public string MessageName => $"dumpmessage_2024-01-02_10-20-30_pid-{Pid}.txt";

        public Crash(string args)
        {
            File.Copy("/usr/bin/sleep", Exe);
            _app = Process.Start(Exe, "300");
            Run("gcore", $"-o {_dir}/core {Pid}");
            Run("zstd", $"-q --rm {_dir}/core.{Pid}");
            File.WriteAllText(Record, JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["pid"] = Pid, ["uid"] = "0", ["gid"] = "0", ["signal"] = "11",
                ["timestamp"] = (DateTimeOffset.Now.ToUnixTimeMilliseconds() * 1000).ToString(),
                ["cmdline"] = $"{Exe} {args}", ["executable"] = Exe, ["proc_name"] = "kompas", ["owner_uid"] = "0",
                ["hostname"] = "host", ["storage"] = $"{_dir}/core.{Pid}.zst",
            }));
            File.WriteAllText(Path.Combine(_dir, MessageName), "Command Line: kompas /home/user/secret.cdw");
            Directory.CreateDirectory(LogDir);
            File.WriteAllText(Path.Combine(LogDir, $"app_{Pid}.log"), "log line");
        }

        private static void Run(string file, string args)
        {
            using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        public void Dispose()
        {
            _app.Kill();
            File.Delete(Path.Combine(LogDir, $"app_{Pid}.log"));
            Directory.Delete(_dir, true);
        }
    }
}

/// <summary>No FTP server answers: the bundle is kept as a zip and the exit code is 3.</summary>
public class ConsoleOfflineTests
{
    [Fact]
    public void UnsentBundleIsKeptLocallyWithExit3()
    {
        // The lock the FTP fixtures hold while their server runs: held here, no server is up.
        using var ftpLock = HoldFtpLock();
        using var crash = new ConsoleJobTests.Crash("300");

        var run = ConsoleJobTests.RunExe("Welletec.SysDiagnostic.Sender.Console", new[] { crash.Record });

        Assert.Equal(3, run.Code);
        Assert.Contains("saved locally", run.Stderr);
        var zip = Assert.Single(Directory.GetFiles("/tmp/welletec/coredump-watcher/reports", $"*_kompas_*_pid-{crash.Pid}.zip"));
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Contains(archive.Entries, e => e.Name == Path.GetFileName(crash.Record));
        File.Delete(zip);
    }

    private static FileStream HoldFtpLock()
    {
        for (var i = 0; ; i++)
        {
            try
            {
                return new FileStream(Path.Combine(Path.GetTempPath(), "welletec-ftp-tests.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (i < 1200) { Thread.Sleep(250); }
        }
    }
}
