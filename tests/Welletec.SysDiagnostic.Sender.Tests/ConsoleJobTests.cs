using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Welletec.Tests;

namespace Welletec.SysDiagnostic.Sender.Tests;

/// <summary>The sender console as the watcher UI starts it: one crash record, the bundle sent over FTP.</summary>
public class ConsoleJobTests : IClassFixture<FtpServerFixture>
{
    private readonly FtpServerFixture _ftp;

    public ConsoleJobTests(FtpServerFixture ftp) => _ftp = ftp;

    [Fact]
    public void CrashRecordBundleReachesTheServerWithTheLinuxAccount()
    {
        using var crash = new Crash("/home/user/secret.cdw 300");
        // Log times are local; the crash time must be compared in the same zone.
        var run = Crash.RunExe("Welletec.SysDiagnostic.Sender.Console", new[] { crash.Record }, ("TZ", "America/New_York"));

        Assert.Equal((0, ""), (run.Code, run.Stderr));
        var record = Assert.Single(_ftp.Uploaded("reporter_linux"), f => f.EndsWith(Path.GetFileName(crash.Record)));
        var bundle = Path.GetDirectoryName(record)!;
        Assert.Matches($@"/kompas/\d{{4}}-\d\d-\d\d_\d\d-\d\d-\d\d_pid-{crash.Pid}$", bundle);
        Assert.Equal("kompas *****.cdw *****",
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
        Assert.Equal(1, Crash.RunExe("Welletec.SysDiagnostic.Sender.Console", Array.Empty<string>()).Code);
        // A dump of the version query (command line ending in -v) is not reported.
        using var crash = new Crash("-v");
        var run = Crash.RunExe("Welletec.SysDiagnostic.Sender.Console", new[] { crash.Record });
        Assert.Equal(1, run.Code);
        Assert.Contains("-v", run.Stderr);
        Assert.DoesNotContain(_ftp.Uploaded("reporter_linux"), f => f.Contains($"_pid-{crash.Pid}"));
    }
}

/// <summary>No FTP server answers: the bundle is kept as a zip and the exit code is 3.</summary>
public class ConsoleOfflineTests
{
    [Fact]
    public void UnsentBundleIsKeptLocallyWithExit3()
    {
        // The lock the FTP fixtures hold while their server runs: held here, no server is up.
        using var ftpLock = FtpServerFixture.HoldLock();
        using var crash = new Crash("300");

        var run = Crash.RunExe("Welletec.SysDiagnostic.Sender.Console", new[] { crash.Record });

        Assert.Equal(3, run.Code);
        Assert.Contains("saved locally", run.Stderr);
        var zip = Assert.Single(Directory.GetFiles("/tmp/welletec/coredump-watcher/reports", $"*_kompas_*_pid-{crash.Pid}.zip"));
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Contains(archive.Entries, e => e.Name == Path.GetFileName(crash.Record));
        File.Delete(zip);
    }
}
