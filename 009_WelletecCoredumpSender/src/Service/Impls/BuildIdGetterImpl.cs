/*
 * Finds the shared libraries the crashed executable loaded, runs the file utility over them and
 * the executable, and writes only the lines that describe ELF files to build_ids.txt in the
 * temporary directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Welletec.Coredump.Sender.Models;
using Welletec.Coredump.Sender.Utils;
using Serilog;

namespace Welletec.Coredump.Sender.Service.Impls;

internal class BuildIdGetterImpl(ISharedLibraryProxy sharedLibraryProxy) : IBuildIdGetter
{
    private static readonly ILogger _logger = Log.ForContext<IBuildIdGetter>();
    private readonly ISharedLibraryProxy _sharedLibraryProxy = sharedLibraryProxy;

    public static string FilterOnlyElfFiles(string inputText)
    {
        // Null or empty input comes back unchanged; otherwise line endings become \n and only
        // lines containing ELF in any case survive, e.g. "a: ELF 64-bit\nb: ASCII text" gives "a:
        // ELF 64-bit".
        return string.IsNullOrEmpty(inputText)
            ? inputText
            : string.Join("\n", inputText.ReplaceLineEndings("\n")
            .Split("\n")
            .Where(line => line.Contains("ELF", StringComparison.OrdinalIgnoreCase)));
    }
    public async Task MakeBuildIds(CoredumpctlInfo info, TemporaryDirectory temporaryDirectory)
    {
        var sharedLibraries = await _sharedLibraryProxy
                .GetSharedLibraries(info.Executable, info.Storage, temporaryDirectory.TmpDirPath);
        if (sharedLibraries.Count == 0)
        {
            _logger.Warning("No shared libraries found.");
        }
        // -L makes file follow symlinks, and each path is quoted so spaces survive; with no
        // libraries found, only the executable is inspected.
        var fileCommandArguments = "-L " + string.Join(" ", sharedLibraries.Select(library => $"\"{library}\"")) + " \"" + info.Executable + "\"";
        var (output, _) = await FileUtils.RunProcessAndLogAsync("file", fileCommandArguments, timeout: TimeSpan.FromSeconds(3));
        await File.WriteAllTextAsync(Path.Combine(temporaryDirectory.DirInfo.FullName, "build_ids.txt"),
            FilterOnlyElfFiles(output) + "\n");
    }
}
