/*
 * Runs the built sender console as a separate process against crash records and checks what lands
 * in the ftp_user home of the shared FtpServerFixture. xUnit makes a new instance for each test
 * while the fixture and its server live for the whole class, so the constructor first clears
 * bundle folders left by earlier tests. The last test calls the sender object directly, to check
 * that an upload adds to a folder that already holds files.
 */
using System.Text.Json;
using Welletec.Coredump.Sender.Models;
using Welletec.Tests;

namespace Welletec.Coredump.Sender.Tests;

/// <summary>The sender program as it is started: one crash record, the bundle uploaded over FTP.</summary>
public class SenderJobTests : IClassFixture<FtpServerFixture>
{
    private const string Sender = "Welletec.Coredump.Sender.Console";
    private readonly FtpServerFixture _ftp;

    public SenderJobTests(FtpServerFixture ftp)
    {
        _ftp = ftp;
        // Bundles are uploaded as folders, so removing the subfolders is enough for Assert.Single
        // and Assert.Empty to see only this test's uploads.
        foreach (var dir in Directory.GetDirectories(ftp.Home("ftp_user"))) Directory.Delete(dir, true);
    }

    [Fact]
    public void CrashRecordIsCollectedAndUploaded()
    {
        using var crash = new Crash("/home/user/secret.cdw 300 --flag");

        // The local time of the log is compared with the crash time in a zone far from UTC.
        var (code, _) = Crash.RunExe(Sender, new[] { crash.Record }, ("TZ", "America/New_York"));

        Assert.Equal(0, code);
        // Uploaded searches all subfolders, and exactly one uploaded file may carry the record's
        // file name.
        var record = Assert.Single(_ftp.Uploaded("ftp_user"), f => f.EndsWith(Path.GetFileName(crash.Record)));
        var bundle = Path.GetDirectoryName(record)!;
        // The bundle folder is named by the crash stamp and the pid, and it sits inside a folder
        // named after the process name.
        Assert.Matches($@"/kompas/\d{{4}}-\d\d-\d\d_\d\d-\d\d-\d\d_pid-{crash.Pid}$", bundle);
        // Masking of the uploaded record: the file path keeps only its extension (*****.cdw), the
        // argument 300 is hidden and --flag stays as it is.
        Assert.Equal("kompas *****.cdw ***** --flag",
            JsonDocument.Parse(File.ReadAllText(record)).RootElement.GetProperty("cmdline").GetString());
        // The message file is copied as it is, unmasked path and all.
        Assert.Equal("Command Line: kompas /home/user/secret.cdw", File.ReadAllText(Path.Combine(bundle, crash.MessageName)));
        Assert.Contains("libc", File.ReadAllText(Path.Combine(bundle, "build_ids.txt")));
        Assert.True(new FileInfo(Path.Combine(bundle, "system_info.json")).Length > 0);
        Assert.Equal("log line", File.ReadAllText(Path.Combine(bundle, $"app_{crash.Pid}.log")));
    }

    [Fact]
    public void WrongArgumentCountOrInvalidRecordSendsNothing()
    {
        // Calls with zero arguments and with two arguments must both end with exit code 255.
        Assert.Equal(255, Crash.RunExe(Sender, Array.Empty<string>()).Code);
        Assert.Equal(255, Crash.RunExe(Sender, new[] { "a.json", "b.json" }).Code);

        // The log folder exists, so only validation can keep a record from being sent.
        Directory.CreateDirectory(Crash.LogDir);
        var dir = Directory.CreateTempSubdirectory("crash-").FullName;
        try
        {
            var storage = Path.Combine(dir, "core.1.zst");
            // The core file exists, although it is empty, so each of the three records below
            // breaks exactly one rule.
            File.WriteAllText(storage, "");
            // A command line ending in -v is the version getter's own run.
            Crash.RunExe(Sender, new[] { WriteRecord(dir, "1", "/usr/bin/sleep -v", storage, 0) });
            // The core file does not exist.
            Crash.RunExe(Sender, new[] { WriteRecord(dir, "2", "/usr/bin/sleep 1", Path.Combine(dir, "none.zst"), 0) });
            // The pid is not a number.
            Crash.RunExe(Sender, new[] { WriteRecord(dir, "x1", "/usr/bin/sleep 1", storage, 0) });
            // The three exit codes are not checked; a bundle uploaded for any of the records would
            // show up here.
            Assert.Empty(_ftp.Uploaded("ftp_user"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void UploadKeepsReportsAlreadyInTheTargetFolder()
    {
        var folder = Path.Combine(_ftp.Home("ftp_user"), "agent", "kompas");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "earlier.txt"), "earlier report");
        using var tmp = new TemporaryDirectory(Guid.NewGuid(), DateTime.Now);
        File.WriteAllText(Path.Combine(tmp.TmpDirPath, "new.txt"), "new report");

        // Uploads the temporary folder's files into agent/kompas under the account's home, where
        // earlier.txt already is.
        DependencyFactory.CreateSender().Send(tmp, "agent/kompas");

        // Order sorts the names, so the check does not depend on the order GetFiles returns.
        Assert.Equal(new[] { "earlier.txt", "new.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order());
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
}
