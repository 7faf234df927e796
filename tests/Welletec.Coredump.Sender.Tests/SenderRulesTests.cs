/*
 * Checks three sender rules in-process, without an FTP server: how a command line is masked, where
 * a report given as a bare file name is written, and which logs are copied for a pid by their
 * write time.
 */
using Welletec.Coredump.Sender.Service.Impls;
using Welletec.Tests;

namespace Welletec.Coredump.Sender.Tests;

public class SenderRulesTests
{
    [Theory]
    [InlineData("", "")]
    [InlineData("/opt/app/kompas", "/opt/app/kompas")]
    [InlineData("/opt/app/kompas  /home/ivan/part.m3d -v", "/opt/app/kompas *****.m3d -v")]
    [InlineData("kompas ivan --mode=x.y", "kompas ***** *****.y")]
    public void CommandLineKeepsProgramAndFlagsButHidesNamesAndPaths(string input, string expected)
    {
        Assert.Equal(expected, new CommandLineAnonymizer().AnonymizeUserData(input));
    }

    [Fact]
    public async Task SystemReportGivenAsABareFileNameIsWrittenInTheWorkingFolder()
    {
        var name = $"system_info_{Guid.NewGuid()}.json";
        try
        {
            await DependencyFactory.CreateSystemInfoProxy().WriteSystemReportToFile(name);
            Assert.True(new FileInfo(Path.Combine(Directory.GetCurrentDirectory(), name)).Length > 0);
        }
        finally
        {
            File.Delete(name);
        }
    }

    [Fact]
    public void OnlyLogsOfThePidWrittenWithinTheWindowAreCopied()
    {
        // A random nine-digit pid keeps these files apart from the other logs in the shared log
        // folder.
        var pid = Random.Shared.Next(100000000, 999999999).ToString();
        var crash = DateTime.Now;
        Directory.CreateDirectory(Crash.LogDir);
        string Log(string name, double minutesBefore)
        {
            var path = Path.Combine(Crash.LogDir, name);
            File.WriteAllText(path, name);
            File.SetLastWriteTime(path, crash.AddMinutes(-minutesBefore));
            return path;
        }
        // Against the ten-minute default, the 9-minute-old file is inside and the 11-minute-old
        // one is outside. other_<pid>0x has the pid only inside a longer name and other_1 has
        // another pid, so exactly one file is copied.
        var logs = new[] { Log($"recent_{pid}.log", 9), Log($"old_{pid}.log", 11), Log($"other_{pid}0x.log", 1), Log("other_1.log", 1) };
        var dest = Directory.CreateTempSubdirectory("logs-").FullName;
        try
        {
            new AppLogServiceImpl().FindAndCopyLogs(pid, dest, crash);
            Assert.Equal(new[] { $"recent_{pid}.log" }, Directory.GetFiles(dest).Select(Path.GetFileName));

            // A window given by the caller replaces the ten-minute default.
            new AppLogServiceImpl().FindAndCopyLogs(pid, dest, crash, TimeSpan.FromMinutes(12));
            Assert.True(File.Exists(Path.Combine(dest, $"old_{pid}.log")));
        }
        finally
        {
            foreach (var log in logs) File.Delete(log);
            Directory.Delete(dest, true);
        }
    }
}
