using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;
using Welletec.Coredump.Sender.Utils;

namespace Welletec.Coredump.Sender.Service.Impls;
internal class AppLogServiceImpl : IAppLogService
{
    /// <summary>
    /// Copies the log files whose name contains PID, not within a longer number, and that were
    /// written no earlier than delta before fromTime. A zero delta counts as unset and becomes the
    /// ten-minute default.
    /// </summary>
    public void FindAndCopyLogs(string PID, string distDir, DateTime fromTime, TimeSpan delta = default)
    {
        if (delta == default)
        {
            delta = _defaultTimeSpan;
        }

        var minModifiedTime = fromTime - delta;

        // The PID must not touch other digits, so a PID of "12" does not match names containing
        // "123".
        var files = Directory.GetFiles(_logDir, $"*{PID}*").Where(file =>
        {
            var info = new FileInfo(file);
            return info.LastWriteTime >= minModifiedTime && Regex.IsMatch(info.Name, $@"(?<!\d){PID}(?!\d)");
        });

        foreach (var file in files)
        {
            var destPath = Path.Combine(distDir, Path.GetFileName(file));
            FileUtils.SafeCopy(file, destPath);
        }
    }

    private static readonly string _logDir = "/tmp/welletec/KOMPAS-3D/Logs";
    private static readonly TimeSpan _defaultTimeSpan = TimeSpan.FromMinutes(10);
}
