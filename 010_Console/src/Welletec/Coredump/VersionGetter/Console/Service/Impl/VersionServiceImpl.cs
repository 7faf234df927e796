/*
 * Gets an application's version by running its executable with -v through bash, with
 * LD_LIBRARY_PATH set to the executable's own folder, and saves version text as kversion.txt in a
 * given directory.
 */
using Welletec.SysDiagnostic.Sender.Utils;

namespace Welletec.Coredump.VersionGetter.Console.Service.Impl;

public class VersionServiceImpl : IVersionService
{
    public static readonly string VERSION_FILE_NAME = "kversion.txt";


    public async Task<string> GetAppVersionAsync(string executablePathForApp)
    {
        var executableFileInfo = new FileInfo(executablePathForApp);
        if (!File.Exists(executableFileInfo.FullName))
        {
            throw new ArgumentException($"Executable {executableFileInfo.FullName} file not found.");
        }

        var fileName = "bash";
        // Each path is single-quoted so spaces survive bash word splitting.
        var args = $"-c \"export LD_LIBRARY_PATH={ShellQuote(executableFileInfo.Directory.FullName)}; {ShellQuote(executableFileInfo.FullName)} -v\"";

        var (outputText, errorText) = await FileUtils.RunProcessAndLogAsync(fileName,
            args,
            TimeSpan.FromSeconds(3),
            true);

        // Only standard output is returned; standard error is discarded.
        return outputText;
    }
    
    public async Task SaveVersionContentToFileAsync(string fullDistDir, string versionContent)
    {
        // Creates or overwrites the file; the directory must already exist.
        await File.WriteAllTextAsync(Path.Combine(fullDistDir, VERSION_FILE_NAME), versionContent);
    }

    private static string ShellQuote(string value)
    {
        // An embedded quote closes the quoting, adds an escaped quote, then reopens: it's becomes
        // 'it'\''s'.
        return "'" + value.Replace("'", "'\\''") + "'";
    }
}
