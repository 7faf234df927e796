/*
 * Copies a process's log files into a destination folder. It looks only at the top level of the
 * app's log folder under CommonApplicationData. A file is picked when its name has a date-like
 * prefix and ends in "_<pid>.log", and it was last written no earlier than fromTime minus delta.
 * When the app is not AppKind.kompas and its own folder gives no match, the AppKind.kompas folder
 * is searched instead. Matches are copied flat by file name, overwriting existing files.
 */
using System.IO;
using System.Text.RegularExpressions;
using Welletec.SysDiagnostic.Sender.Utils;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

/// <summary>
/// Поиск логов KOMPAS / Viewer / Viewer/Invisible, соответствующих процессу
/// (по PID в имени и Modified &gt;= fromTime - delta).
/// </summary>
internal sealed class WindowsAppLogServiceImpl : IAppLogService
{
    private static readonly TimeSpan _defaultTimeSpan = TimeSpan.FromMinutes(10);
    
    private static readonly IReadOnlyDictionary<AppKind, string> _logDirs =
        new Dictionary<AppKind, string>
        {
            [AppKind.kompas] = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "WELLETEC", "KOMPAS-3D", "Logs"),
            
            [AppKind.viewer] = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "WELLETEC", "KOMPAS-3D Viewer", "Logs"),
            
            [AppKind.ksinvisible] = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "WELLETEC", "KOMPAS-3D Invisible", "Logs")
        };

    public void FindAndCopyLogs(
        AppKind app,
        string pid,
        string distDir,
        DateTime fromTime,
        TimeSpan delta = default)
    {
        if (string.IsNullOrWhiteSpace(distDir))
        {
            throw new ArgumentException("Destination directory must be provided.", nameof(distDir));
        }

        if (!_logDirs.TryGetValue(app, out var srcDir) || string.IsNullOrWhiteSpace(srcDir))
        {
            throw new InvalidOperationException($"Log directory is not configured for app '{app}'.");
        }

        // TimeSpan.Zero equals default, so passing zero explicitly also gives the 10-minute
        // window.
        if (delta == default)
            delta = _defaultTimeSpan;

        // With fromTime at 12:00 and the default delta, files written at or after 11:50 qualify. A
        // missing source folder is skipped rather than treated as an error.
        var minModifiedTime = fromTime - delta;

        var filesToCopy = new List<string>();

        // 1) Основная папка по app
        if (Directory.Exists(srcDir))
        {
            var primaryFiles = FindMatchingLogsInDirectory(
                directory: srcDir,
                pid: pid,
                minModifiedTime: minModifiedTime);
            
            filesToCopy.AddRange(primaryFiles);
        }
        
        // 2) Резерв: viewer и ksinvisible в основной папке KOMPAS
        if (filesToCopy.Count == 0 && app != AppKind.kompas)
        {
            var kompasDir = _logDirs[AppKind.kompas];
            
            if (Directory.Exists(kompasDir))
            {
                var fallbackFiles = FindMatchingLogsInDirectory(
                    directory: kompasDir,
                    pid: pid,
                    minModifiedTime: minModifiedTime);
                
                filesToCopy.AddRange(fallbackFiles);
            }
        }

        foreach (var srcPath in filesToCopy)
        {
            // Only the file name is kept, so a file of the same name already in distDir is
            // replaced.
            var dstPath = Path.Combine(distDir, Path.GetFileName(srcPath));
            FileUtils.SafeCopy(srcPath, dstPath, overwrite: true);
        }
    }

    private static List<string> FindMatchingLogsInDirectory(
        string directory,
        string pid,
        DateTime minModifiedTime)
    {
        var result = new List<string>();

        foreach (var filePath in Directory.EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(filePath);
            var fileInfo = new FileInfo(filePath);

            var isPidMatch = IsLogFileName(fileName, pid);
            // LastWriteTime is local time, and DateTime comparison ignores Kind, so fromTime is
            // expected in local time.
            var isTimeMatch = fileInfo.LastWriteTime >= minModifiedTime;

            if (isPidMatch && isTimeMatch)
            {
                result.Add(filePath);
            }
        }

        return result;
    }

    public static bool IsLogFileName(string fileName, string pid)
    {
        // An empty pid matches nothing, so no files are copied.
        if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(pid))
        {
            return false;
        }

        var escapedPid = Regex.Escape(pid);
        // The pid is escaped so any regex characters match literally. The match is case-sensitive
        // and anchored at both ends. With pid "1234", a name ending "_1234.log" matches, but names
        // ending "_01234.log" or "_1234.LOG" do not.
        var pattern = $@"^\d{{4}}-\d{{2}}-\d{{2}}_.+_{escapedPid}\.log$";

        return Regex.IsMatch(fileName, pattern);
    }
}
