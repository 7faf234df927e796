using System.Diagnostics;
using System.Text.Json;
using Welletec.Tests;

namespace Welletec.Coredump.Sender.Tests;

/// <summary>The sender program as it is started: one crash record, the bundle uploaded over FTP.</summary>
public class SenderJobTests : IClassFixture<FtpServerFixture>
{
    internal const string LogDir = "/tmp/welletec/KOMPAS-3D/Logs";
    private readonly FtpServerFixture _ftp;

    public SenderJobTests(FtpServerFixture ftp)
    {
        _ftp = ftp;
        foreach (var dir in Directory.GetDirectories(ftp.Home("ftp_user"))) Directory.Delete(dir, true);
    }

    [Fact]
    public void CrashRecordIsCollectedAndUploaded()
    {
        var sleeper = Process.Start("sleep", "300");
        var dir = Directory.CreateTempSubdirectory("crash-").FullName;
        try
        {
            var pid = sleeper.Id.ToString();
            Run("gcore", $"-o {dir}/core {pid}");
            Run("zstd", $"-q --rm {dir}/core.{pid}");
            var crash = DateTimeOffset.Now;
            var log = Path.Combine(LogDir, $"app_{pid}.log");
            Directory.CreateDirectory(LogDir);
            File.WriteAllText(log, "log line");
            var json = WriteRecord(dir, pid, "/usr/bin/sleep /home/user/secret.cdw 300 --flag", $"{dir}/core.{pid}.zst",
                crash.ToUnixTimeMilliseconds() * 1000);

            // The local time of the log is compared with the crash time in a zone far from UTC.
            var (code, _) = RunSender(new[] { json }, ("TZ", "America/New_York"));
            File.Delete(log);

            Assert.Equal(0, code);
            var files = _ftp.Uploaded("ftp_user");
            var bundle = Path.GetDirectoryName(Assert.Single(files, f => f.EndsWith(Path.GetFileName(json))))!;
            Assert.Matches($@"/sleep/\d{{4}}-\d\d-\d\d_\d\d-\d\d-\d\d_pid-{pid}$", bundle);
            var record = JsonDocument.Parse(File.ReadAllText(Path.Combine(bundle, Path.GetFileName(json)))).RootElement;
            Assert.Equal("/usr/bin/sleep *****.cdw ***** --flag", record.GetProperty("cmdline").GetString());
            Assert.Equal("crash message", File.ReadAllText(Path.Combine(bundle, $"dumpmessage_2024-01-02_10-20-30_pid-{pid}.txt")));
            Assert.Contains("libc", File.ReadAllText(Path.Combine(bundle, "build_ids.txt")));
            Assert.True(new FileInfo(Path.Combine(bundle, "system_info.json")).Length > 0);
            Assert.Equal("log line", File.ReadAllText(Path.Combine(bundle, $"app_{pid}.log")));
        }
        finally
        {
            sleeper.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void WrongArgumentCountOrInvalidRecordSendsNothing()
    {
        Assert.Equal(255, RunSender(Array.Empty<string>()).Code);
        Assert.Equal(255, RunSender(new[] { "a.json", "b.json" }).Code);

        var dir = Directory.CreateTempSubdirectory("crash-").FullName;
        try
        {
            var storage = Path.Combine(dir, "core.1.zst");
            File.WriteAllText(storage, "");
            // A command line ending in -v is the version getter's own run.
            RunSender(new[] { WriteRecord(dir, "1", "/usr/bin/sleep -v", storage, 0) });
            // The core file does not exist.
            RunSender(new[] { WriteRecord(dir, "2", "/usr/bin/sleep 1", Path.Combine(dir, "none.zst"), 0) });
            // The pid is not a number.
            RunSender(new[] { WriteRecord(dir, "x1", "/usr/bin/sleep 1", storage, 0) });
            Assert.Empty(_ftp.Uploaded("ftp_user"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    private static string WriteRecord(string dir, string pid, string cmdline, string storage, long timestampUs)
    {
        var json = Path.Combine(dir, $"coredumpinfo_2024-01-02_10-20-30_pid-{pid}.json");
        File.WriteAllText(json, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["pid"] = pid, ["uid"] = "1000", ["gid"] = "1000", ["signal"] = "11", ["timestamp"] = timestampUs.ToString(),
            ["cmdline"] = cmdline, ["executable"] = "/usr/bin/sleep", ["proc_name"] = "sleep", ["owner_uid"] = "1000",
            ["hostname"] = "host", ["storage"] = storage,
        }));
        File.WriteAllText(Path.Combine(dir, $"dumpmessage_2024-01-02_10-20-30_pid-{pid}.txt"), "crash message");
        return json;
    }

    private static (int Code, string Output) RunSender(string[] args, params (string Name, string Value)[] env)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Welletec.Coredump.Sender.Console"), args)
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        foreach (var (name, value) in env) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static void Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
