/*
 * Tests the diagnostic service helpers and the updater executable by putting a shell script named
 * sc first on PATH, so each service command they run reaches it and not the system tool. The
 * script appends its arguments to the file named by SC_LOG, and ScCalls, the lines of that log, is
 * compared with the expected sequence of commands. Sc sets the exit code and output of the calls
 * that follow through environment variables, which child processes inherit. Each instance gets its
 * own directory and log, and Dispose removes them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Welletec.AU.DiagnosticServiceManagement;
using Xunit;

/// <summary>
/// Runs against a fake "sc" put first on PATH: it records its arguments, prints SC_OUT (and SC_ERR
/// to stderr) and exits with SC_EXIT; its first SC_PENDING queries answer STOP_PENDING.
/// </summary>
public class DiagnosticServiceManagerTests : IDisposable
{
    readonly string Dir = Path.Combine(Path.GetTempPath(), "sc-" + Guid.NewGuid().ToString("N"));
    string ScLog => Path.Combine(Dir, "sc.log");
    /// <summary>
    /// An absent log means sc was never run, and reads as an empty array.
    /// </summary>
    string[] ScCalls => File.Exists(ScLog) ? File.ReadAllLines(ScLog) : new string[0];

    public DiagnosticServiceManagerTests()
    {
        Directory.CreateDirectory(Dir);
        // A query counts the query lines logged so far, itself included, and prints STOP_PENDING
        // while that count is at most SC_PENDING; with 2, the first two queries report pending and
        // the third does not.
        File.WriteAllText(Path.Combine(Dir, "sc"), "#!/bin/sh\necho \"$*\" >> \"$SC_LOG\"\n" +
            "[ \"$1\" = query ] && [ $(grep -c ^query \"$SC_LOG\") -le ${SC_PENDING:-0} ] && echo 'STATE : 3  STOP_PENDING'\n" +
            "printf '%s' \"$SC_OUT\"\nprintf '%s' \"$SC_ERR\" >&2\nexit ${SC_EXIT:-0}\n");
        Process.Start("chmod", "+x " + Path.Combine(Dir, "sc")).WaitForExit();
        // Put first, so this script wins the PATH lookup for sc.
        Environment.SetEnvironmentVariable("PATH", Dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SC_LOG", ScLog);
        // Environment variables are shared by the whole process, so values set by one test are
        // cleared here and do not leak into the next.
        Environment.SetEnvironmentVariable("SC_ERR", null);
        Environment.SetEnvironmentVariable("SC_PENDING", null);
    }

    public void Dispose() => Directory.Delete(Dir, true);

    static void Sc(int exitCode, string output)
    {
        Environment.SetEnvironmentVariable("SC_EXIT", exitCode.ToString());
        Environment.SetEnvironmentVariable("SC_OUT", output);
    }

    [Fact]
    public void ServiceChecks_ReadScExitCodeAndState()
    {
        Sc(0, "[SC] GetServiceDisplayName SUCCESS");
        Assert.True(DiagnosticServiceManager.IsServiceInstalled());
        Sc(1060, "[SC] OpenService FAILED 1060");
        Assert.False(DiagnosticServiceManager.IsServiceInstalled());

        // interrogate answers by its text: RUNNING counts whatever the exit code.
        Sc(1061, "STATE : 4  RUNNING");
        Assert.True(DiagnosticServiceManager.IsServiceStarted());
        Sc(0, "STATE : 1  STOPPED");
        Assert.False(DiagnosticServiceManager.IsServiceStarted());

        // Each check runs sc once: GetDisplayName for installed, interrogate for started.
        Assert.Equal(new[] { "GetDisplayName WelletecGARVANEXDiagnostic", "GetDisplayName WelletecGARVANEXDiagnostic",
            "interrogate WelletecGARVANEXDiagnostic", "interrogate WelletecGARVANEXDiagnostic" }, ScCalls);
    }

    [Fact]
    public void ServiceChecks_ReadOutputLargerThanThePipeHolds()
    {
        // 100,000 characters on both stdout and stderr is more than a pipe buffer holds, so the
        // child blocks unless both streams are drained while it runs; the 30-second wait turns
        // such a hang into a failed test.
        Sc(0, new string('-', 100000) + "RUNNING");
        Environment.SetEnvironmentVariable("SC_ERR", new string('-', 100000));
        var started = System.Threading.Tasks.Task.Run(() => DiagnosticServiceManager.IsServiceStarted());
        Assert.True(started.Wait(TimeSpan.FromSeconds(30)) && started.Result);
    }

    /// <summary>
    /// Runs the updater under mono with each argument quoted, so paths with spaces arrive whole; sc
    /// output is emptied first.
    /// </summary>
    int Updater(params string[] args)
    {
        Sc(0, "");
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Welletec.AU.Updater.exe");
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void Updater_Diag_RegistersTheServiceAnewOnceItHasStopped()
    {
        // Two pending answers make the updater query three times before it deletes and starts the
        // service.
        Environment.SetEnvironmentVariable("SC_PENDING", "2");
        Assert.Equal(0, Updater("/diag"));
        Assert.Equal(new[] { "stop WelletecGARVANEXDiagnostic", "query WelletecGARVANEXDiagnostic", "query WelletecGARVANEXDiagnostic",
            "query WelletecGARVANEXDiagnostic", "delete WelletecGARVANEXDiagnostic", "start WelletecGARVANEXDiagnostic" }, ScCalls);
    }

    [Fact]
    public void Updater_Update_StopsTheServiceOnlyForAnExistingPackage()
    {
        // A package path that does not exist leaves the service alone, and so does /diag-no: no sc
        // call at all.
        Assert.Equal(0, Updater("/update", Path.Combine(Dir, "missing.msi")));
        Assert.Empty(ScCalls);
        Assert.Equal(0, Updater("/diag-no"));
        Assert.Empty(ScCalls);

        // The space in the name checks that the quoted argument arrives whole.
        var package = Path.Combine(Dir, "Welletec Services.msi");
        File.WriteAllText(package, "");
        Assert.Equal(0, Updater("/update", package));
        // For an update the service is stopped, polled until stopped and deleted, but not started
        // again.
        Assert.Equal(new[] { "stop WelletecGARVANEXDiagnostic", "query WelletecGARVANEXDiagnostic", "delete WelletecGARVANEXDiagnostic" }, ScCalls);
    }
}
