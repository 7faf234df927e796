/*
 * Unit tests that check the sender's building blocks directly, without the console job: a helper
 * executable run against a throwaway script, the system report built from a stored agent id, the
 * text anonymizers, and the parsers for crash records and dump text. Tests that write to disk make
 * their own temp file or directory and delete it at the end, so they share no state.
 */
using Welletec.Tests;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Welletec.SysDiagnostic.Sender.Service.Impls;
using Welletec.SysDiagnostic.Sender.Utils;

namespace Welletec.SysDiagnostic.Sender.Tests;

public class SenderRulesTests
{
    /// <summary>
    /// The attribute marks the test as Linux-only because File.SetUnixFileMode below is not
    /// supported on Windows.
    /// </summary>
    [Fact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void VersionGetterWritesWhatTheAppAnswersToDashV()
    {
        var dir = Directory.CreateTempSubdirectory("app-").FullName;
        try
        {
            var app = Path.Combine(dir, "app");
            // The script prints a version line only when its first argument is -v, so the tool
            // must call the app with exactly that flag.
            File.WriteAllText(app, "#!/bin/sh\n[ \"$1\" = \"-v\" ] && echo \"App 24.1.0.5\"\n");
            // Without the execute bit the tool could not start the script.
            File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserExecute);

            // Arguments are the app and the output directory; echo adds the trailing newline that
            // kversion.txt keeps.
            Assert.Equal(0, Crash.RunExe("Welletec.Coredump.VersionGetter.Console", new[] { app, dir }).Code);
            Assert.Equal("App 24.1.0.5\n", File.ReadAllText(Path.Combine(dir, "kversion.txt")));

            // With the output directory left out, the tool must fail with a nonzero code and an
            // error message rather than write anywhere.
            var wrong = Crash.RunExe("Welletec.Coredump.VersionGetter.Console", new[] { app });
            Assert.Equal(255, wrong.Code);
            Assert.NotEmpty(wrong.Stderr);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task SystemReportCarriesTheStoredAgentIdAndThisMachinesFacts()
    {
        var dir = Directory.CreateTempSubdirectory("report-").FullName;
        try
        {
            var idFile = Path.Combine(dir, "agentGUID.txt");
            // The directory is new, so this first call cannot find a stored id; the equality check
            // below shows that it saved one at idFile.
            var agentId = new LinuxIdentificationProvider([idFile], idFile).GetAgentId();
            // A second provider reads the stored id instead of making a new one.
            Assert.Equal(agentId, new LinuxIdentificationProvider([idFile], idFile).GetAgentId());

            var service = DependencyFactory.CreateSystemInfoService(new LinuxIdentificationProvider([idFile], idFile));
            // The "out" subdirectory does not exist yet, so the writer has to create it.
            await service.WriteSystemReportToFile(Path.Combine(dir, "out", "system_info.json"));
            var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "out", "system_info.json"))).RootElement;

            Assert.Equal(agentId, report.GetProperty("identification").GetProperty("agentId").GetGuid());
            var system = report.GetProperty("system");
            Assert.Equal("Linux", system.GetProperty("osFamily").GetString());
            Assert.Equal(Environment.ProcessorCount, system.GetProperty("processor").GetProperty("countLogical").GetInt32());
            Assert.True(system.GetProperty("memory").GetProperty("availablePhysicalBytes").GetUInt64() > 0);
            // A target named .xml is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => service.WriteSystemReportToFile(Path.Combine(dir, "report.xml")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// First case: the double space collapses to one, path arguments become ***** with their
    /// extension kept, the -v flag stays, and the bare word is masked; empty input stays empty.
    /// </summary>
    [Theory]
    [InlineData("/opt/kompas  /home/ivan/part.m3d -v ivan", "/opt/kompas *****.m3d -v *****")]
    [InlineData("", "")]
    public void CommandLineKeepsProgramAndFlagsOnly(string input, string expected) =>
        Assert.Equal(expected, new CommandLineAnonymizer().Sanitize(input));

    /// <summary>
    /// Quotes around a path with a space survive while the path inside is masked; b.png is left
    /// alone because its extension is not masked.
    /// </summary>
    [Theory]
    [InlineData("open \"/home/ivan/my part.cdw\" now", "open \"*****.cdw\" now")]
    [InlineData("see /home/ivan/a.m3d and b.png", "see *****.m3d and b.png")]
    public void ProprietaryFileNamesAreMasked(string input, string expected) =>
        Assert.Equal(expected, new ProprietaryFileAnonymizer().Sanitize(input));

    [Fact]
    public void HostAndUserNamesAreReplacedInAnyCase()
    {
        // The upper-cased host name shows that matching ignores case.
        var host = Environment.MachineName.ToUpperInvariant();
        var text = $"{host} printer of {Environment.UserName}";
        // Names of two characters or fewer stay, so short words are not masked everywhere.
        Assert.Equal($"{(host.Length > 2 ? "<HOST>" : host)} printer of <USER>", new SystemInfoAnonymizer().Sanitize(text));
    }

    [Fact]
    public void BuildIdFilterKeepsElfLinesAndAcceptsNone()
    {
        // CRLF and LF line breaks are both handled; lines without ELF in any case are dropped, and
        // the kept lines are joined with \n.
        Assert.Equal("a: ELF 64-bit\nc: elf", BuildIdGetterImpl.FilterOnlyElfFiles("a: ELF 64-bit\r\nb: ASCII text\nc: elf"));
        // When no line matches, the result is an empty string, not null.
        Assert.Equal("", BuildIdGetterImpl.FilterOnlyElfFiles("b: cannot open"));
    }

    [Fact]
    public void WindowsCrashJsonIsReadAndRejectedWhenAFieldIsMissing()
    {
        var file = Path.GetTempFileName();
        try
        {
            // In the JSON source the doubled backslash reads back as a single one, as the check
            // below expects.
            File.WriteAllText(file, """{"agentId":"ffffffff-ffff-ffff-ffff-ffffffffffff","comment":"","appName":"kompas","minidumpPath":"C:\\d.dmp"}""");
            var info = WindowsCrashInfoParser.ReadAndValidate(file);
            Assert.Equal(("kompas", @"C:\d.dmp"), (info.AppName, info.MinidumpPath));

            // With minidumpPath removed, validation fails, and the message names that field.
            File.WriteAllText(file, """{"agentId":"ffffffff-ffff-ffff-ffff-ffffffffffff","comment":"","appName":"kompas"}""");
            Assert.Contains("minidumpPath", Assert.Throws<ValidationException>(() => WindowsCrashInfoParser.ReadAndValidate(file)).Message);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void AppNameComesFromTheRecordsProcessName()
    {
        // The file name follows the coredumpinfo_..._pid-... form of crash records.
        var file = Path.Combine(Directory.CreateTempSubdirectory("rec-").FullName, "coredumpinfo_1_pid-1.json");
        File.WriteAllText(file, """{"pid":"1","signal":"11","timestamp":"1","cmdline":"k","executable":"/k","proc_name":"KompasViewer","storage":"c.zst"}""");
        // The display name comes from proc_name, not from cmdline or executable.
        Assert.Equal("KOMPAS-3D Viewer", AppKindUtils.GetAppNameByReportFilePath(file));
        // Once the record is gone, the lookup returns an empty string instead of throwing.
        Directory.Delete(Path.GetDirectoryName(file)!, true);
        Assert.Equal("", AppKindUtils.GetAppNameByReportFilePath(file));
    }

    [Fact]
    public void DumpTextIsSplitIntoReportAndStackTexts()
    {
        // Lines before the first section and lines starting with # are skipped.
        const string native = """
            ignored before any section
            [Process]
            ImagePath=C:/App/kompas.exe
            [Exception]
            ProcessId=4242
            Code=0xC0000005 (ACCESS_VIOLATION)
            Module=kernel.dll+0x1A2B
            # comment
            [Modules]
            # FileName|Base|PdbAge
            kompas.exe|0x1000|2
            [CrashedStack]
            frame0
            [ThreadStack:17]
            frame1
            """;
        const string managed = "[ManagedRuntime]\r\nCLR=8.0.1\r\nFlavor=Core\r\n[ManagedException]\r\nThread=0x11\r\nType=System.NullReferenceException\r\n";

        var (report, nativeText, managedText) = DumpTextParser.Parse(native, managed);

        // InstallPath is the directory part of ImagePath.
        Assert.Equal("C:/App", report.Process!.InstallPath);
        // Code is split into the value and the name in parentheses, and Module is split at '+'
        // into module and offset.
        Assert.Equal(("4242", "0xC0000005", "ACCESS_VIOLATION", "kernel.dll", "0x1A2B"),
            (report.Exception!.ProcessId, report.Exception.Code, report.Exception.CodeName, report.Exception.Module, report.Exception.ModuleOffset));
        // The "# FileName|Base|PdbAge" header is skipped, leaving exactly one module row.
        var module = Assert.Single(report.Modules);
        Assert.Equal(("kompas.exe", "0x1000", 2), (module.FileName, module.Base, module.PdbAge));
        Assert.Equal(("8.0.1", "Core", "System.NullReferenceException"),
            (report.Managed!.ClrVersion, report.Managed.Flavor, report.Managed.Exception!.Type));
        // Each stack section gets an === header with a blank line between sections;
        // ReplaceLineEndings keeps the check independent of the raw literal's line endings.
        Assert.Equal("=== CRASHED_STACK ===\nframe0\n\n=== THREAD_STACK 17 ===\nframe1", nativeText!.ReplaceLineEndings("\n"));
        // The managed input has only runtime and exception sections, so no managed stack text is
        // produced.
        Assert.Null(managedText);
    }
}
