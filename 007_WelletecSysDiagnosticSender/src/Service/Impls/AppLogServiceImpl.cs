/*
 * Copies a running app's log files into a destination directory. The app kind selects one fixed
 * log directory. A top-level file there is kept when its name contains the PID as a standalone
 * number and its last write time is no earlier than fromTime minus delta. Arguments and the source
 * directory are checked before anything is created, so bad input leaves the destination untouched.
 */
using System.Text.RegularExpressions;
using Welletec.SysDiagnostic.Sender.Utils;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

/// <summary>
/// Implementation of <see cref="IAppLogService"/>
/// </summary>
internal sealed class AppLogServiceImpl : IAppLogService {
    private static readonly TimeSpan _defaultTimeSpan = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Any AppKind missing from this map makes FindAndCopyLogs throw InvalidOperationException.
    /// </summary>
    private static readonly IReadOnlyDictionary<AppKind, string> _logDirs = new Dictionary<AppKind, string> {
        [AppKind.kompas] = "/tmp/welletec/KOMPAS-3D/Logs",
        [AppKind.viewer] = "/tmp/welletec/KOMPAS-3D Viewer/Logs",
        [AppKind.ksinvisible] = "/tmp/welletec/KOMPAS-3D Invisible/Logs",
    };

    /// <inheritdoc />
    public void FindAndCopyLogs(AppKind app, string pid, string distDir, DateTime fromTime, TimeSpan delta = default) {
        if (string.IsNullOrWhiteSpace(pid)) {
            throw new ArgumentException("PID must be provided.", nameof(pid));
        }
        if (string.IsNullOrWhiteSpace(distDir)) {
            throw new ArgumentException("Destination directory must be provided.", nameof(distDir));
        }
        if (!_logDirs.TryGetValue(app, out var logDir) || string.IsNullOrWhiteSpace(logDir)) {
            throw new InvalidOperationException($"Log directory is not configured for app '{app}'.");
        }
        if (!Directory.Exists(logDir)) {
            throw new DirectoryNotFoundException($"Log directory does not exist: '{logDir}' (app '{app}').");
        }

        // This runs only after every check has passed, and an existing directory is left as it is.
        Directory.CreateDirectory(distDir);

        // A zero delta falls back to the default, whether the caller omitted it or passed
        // TimeSpan.Zero.
        if (delta == default) {
            delta = _defaultTimeSpan;
        }

        // Example: fromTime 12:00 with the default delta gives 11:50. There is no upper bound, so
        // files written after fromTime still qualify.
        var minModifiedTime = fromTime - delta;
        // A top-level file whose name holds the pid not touching other digits is a candidate, so
        // pid "12" does not match "123".
        var filesWithPid = Directory.GetFiles(logDir, $"*{pid}*", SearchOption.TopDirectoryOnly)
            .Where(file => new FileInfo(file).LastWriteTime >= minModifiedTime
                && Regex.IsMatch(Path.GetFileName(file), $@"(?<!\d){pid}(?!\d)"));

        foreach (var src in filesWithPid) {
            // Only the file name is kept, and a file of the same name already in distDir is
            // overwritten.
            var dst = Path.Combine(distDir, Path.GetFileName(src));
            FileUtils.SafeCopy(src, dst, overwrite: true);
        }
    }
}
