/*
 * Lists the shared libraries a crashed process had loaded. The input is an executable and a
 * zstd-compressed core. GetSharedLibraries first validates both, then decompresses the core into
 * tmpDir with unzstd. It then runs gdb in batch mode to write "info sharedlibrary" output to a log
 * file and collects the absolute paths found in that log. The decompressed core and the log are
 * deleted in a finally block, so they are removed whether gdb succeeds or throws.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.RegularExpressions;
using Welletec.Coredump.Sender.Service;
using Welletec.Coredump.Sender.Utils;

namespace Welletec.Coredump.Sender.Service.Impls
{
    public partial class GdbSharedLibraryProxy : ISharedLibraryProxy
    {
        /// <summary>
        /// Пример команды для извлечения списка разделяемых объектов из coredump файла и исполняемого кода
        /// gdb --batch --nh --nx \
        /// --ex "file /home/user/.KompasServer/18.1/KOMPASPdmServer" \
        /// --ex "core-file /home/user/.KompasServer/18.1/core.KOMPASPdmServer.1000.7ce34af69a9b46a98e9ffbc2f6851bee.2170.1732561345000000.gz" \
        /// --ex "set logging file log/log1.txt" \
        /// --ex "set logging on" \
        /// --ex "info sharedlibrary"
        /// 
        /// </summary>
        public async Task<HashSet<string>> GetSharedLibraries(string executablePath, string coreZstPath, string tmpDir)
        {
            // Validation runs before anything is written to tmpDir, so bad input leaves no
            // temporary files behind.
            ValidateInputFiles(executablePath, coreZstPath);
            string coreFilePath = string.Empty;
            string gdbLogPath = string.Empty;
            try
            {
                coreFilePath = await _GetUnZstdCoreFilePath(coreZstPath, tmpDir);
                // The log name is derived from the decompressed core path, so each core gets its
                // own log file.
                gdbLogPath = Path.Combine(tmpDir, $"{coreFilePath}.gdb.log");
                var argumentsString = _MakeGdbArgsString(executablePath, coreFilePath, gdbLogPath);
                // gdb gets 20 seconds and unzstd gets 5, so a large core must decompress and load
                // within those limits.
                await FileUtils.RunProcessAndLogAsync("gdb", argumentsString, TimeSpan.FromSeconds(20), true);
                return _ExtractAbsolutePaths(gdbLogPath);
            } finally
            {
                FileUtils.DeleteFile(coreFilePath);
                FileUtils.DeleteFile(gdbLogPath);
            }
        }

        private static async Task<string> _GetUnZstdCoreFilePath(string coreZstPath, string tmpDir)
        {
            // GetFileNameWithoutExtension drops only the final ".zst", so "core.app.1.zst" becomes
            // tmpDir/"core.app.1".
            var coreFile = Path.Combine(tmpDir, Path.GetFileNameWithoutExtension(coreZstPath));
            // A leftover file with the same name is removed first, so the output of this run is
            // what gdb reads.
            if (File.Exists(coreFile))
            {
                File.Delete(coreFile);
            }
            var argumentsString = $"{_QuoteArgument(coreZstPath)} -o {_QuoteArgument(coreFile)}";
            await FileUtils.RunProcessAndLogAsync("unzstd", argumentsString, TimeSpan.FromSeconds(5), true);
            return coreFile;
        }

        private static string _MakeGdbArgsString(string executablePath, string coreFilePath, string gdbLogPath)
        {
            var argsString = new StringBuilder();
            // --batch makes gdb exit after the --ex commands, and --nh/--nx stop it from reading
            // init files that could change its output.
            argsString.Append("gdb --batch --nh --nx ");
            argsString.Append($"--ex {_QuoteArgument($"file {executablePath}")} ");
            argsString.Append($"--ex {_QuoteArgument($"core-file {coreFilePath}")} ");
            // "set logging file" must come before "set logging on", and both must precede "info
            // sharedlibrary"; otherwise the listing does not reach gdbLogPath.
            argsString.Append($"--ex {_QuoteArgument($"set logging file {gdbLogPath}")} ");
            argsString.Append("--ex \"set logging on\" ");
            argsString.Append("--ex \"info sharedlibrary\" ");
            return argsString.ToString();
        }

        /// <summary>
        /// Wraps value in double quotes so that a parser treating 2n backslashes before a quote as
        /// n literal backslashes recovers value unchanged. For example, a\"b becomes "a\\\"b", and
        /// dir\ becomes "dir\\".
        /// </summary>
        private static string _QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes that precede a quote are doubled and one more is added to escape the
                // quote itself. Other backslashes are copied as they are.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so that the closing quote is not escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// The result is a HashSet, so a library listed twice is returned once. Lines with no match
        /// are skipped.
        /// </summary>
        private static HashSet<string> _ExtractAbsolutePaths(string filePath)
        {
            var absolutePaths = new HashSet<string>();
            var lines = File.ReadAllLines(filePath);
            var pathRegex = PathRegex();
            foreach (var line in lines)
            {
                var match = pathRegex.Match(line);
                if (match.Success)
                {
                    absolutePaths.Add(match.Value);
                }
            }
            return absolutePaths;
        }

        private static void ValidateInputFiles(string executablePath, string coreZstPath)
        {
            if (!File.Exists(coreZstPath))
            {
                throw new ValidationException($"Core file '{coreZstPath}' doesn't exist.");
            }

            if (!File.Exists(executablePath))
            {
                throw new ValidationException($"Executable file '{executablePath}' doesn't exist.");
            }

            if (!coreZstPath.EndsWith(".zst", StringComparison.OrdinalIgnoreCase))
            {
                throw new ValidationException($"Core file '{coreZstPath}' is not a zst file.");
            }
        }

        /// <summary>
        /// The match starts at the first slash in the last whitespace-free run of a line, so a line
        /// ending in "Yes /lib/libc.so.6" yields "/lib/libc.so.6".
        /// </summary>
        [GeneratedRegex(@"(/\S+)$", RegexOptions.Compiled)]
        private static partial Regex PathRegex();
    }
}
