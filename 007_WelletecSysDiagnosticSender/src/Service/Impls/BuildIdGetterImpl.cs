/*
 * Records build identification for a crashed executable and its shared libraries. The library list
 * comes from the proxy, and the file tool is run with -L over every library plus the executable.
 * Only the output lines that mention ELF are written to build_ids.txt in the temporary directory.
 */
using Welletec.Coredump.Sender.Models;
using Welletec.SysDiagnostic.Sender.Models;
using Welletec.Coredump.Sender.Service;
using Welletec.SysDiagnostic.Sender.Utils;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

/// <inheritdoc />
internal class BuildIdGetterImpl : IBuildIdGetter {
    private static readonly Serilog.ILogger Logger = Log.ForContext<BuildIdGetterImpl>();
    private readonly ISharedLibraryProxy _sharedLibraryProxy;

    public BuildIdGetterImpl(ISharedLibraryProxy sharedLibraryProxy) {
        this._sharedLibraryProxy = sharedLibraryProxy;
    }

    /// <summary>
    /// Line endings are normalized first, so CRLF output splits the same way as LF. Example: "a:
    /// ELF 64-bit" CRLF "b: ASCII text" becomes "a: ELF 64-bit". Null or empty input is returned as
    /// given.
    /// </summary>
    public static string FilterOnlyElfFiles(string inputText) {
        if (string.IsNullOrEmpty(inputText)) {
            return inputText;
        }
        // Non-empty input with no ELF line gives an empty string.
        return string.Join("\n", inputText
            .ReplaceLineEndings("\n")
            .Split("\n")
            .Where(line => line.Contains("ELF", StringComparison.OrdinalIgnoreCase)));
    }

    public async Task MakeBuildIds(CoredumpctlInfo coredumpctlInfo, TemporaryDirectory temporaryDirectory) {
        var sharedLibraries = await this._sharedLibraryProxy.GetSharedLibraries(coredumpctlInfo.Executable, coredumpctlInfo.Storage, temporaryDirectory.TmpDirPath);
        // An empty list only logs a warning, and file still runs on the executable alone.
        if(sharedLibraries.Count == 0) {
            Logger.Warning("No shared libraries found.");
        }

        // Each path is quoted, so a path with spaces stays one argument to file.
        var cmdLine = "-L " + string.Join(" ", sharedLibraries.Select(library => $"\"{library}\"")) + $" \"{coredumpctlInfo.Executable}\"";
        var outputText = (await FileUtils.RunProcessAndLogAsync("file", cmdLine, TimeSpan.FromSeconds(3), true)).Stdout;

        var path = Path.Combine(temporaryDirectory.DirInfo.FullName, "build_ids.txt");
        // A trailing newline is always appended, so output with no ELF lines still produces a
        // one-line file.
        await File.WriteAllTextAsync(path, FilterOnlyElfFiles(outputText)+"\n");
    }
}
