using System;
using System.IO;
using System.Linq;
using Serilog;
using Welletec.Coredump.Sender.Utils;

namespace Welletec.Coredump.Sender.Service.Impls;
internal class AppLogServiceImpl : IAppLogService
{
    /// <summary>
    /// Copies the log files whose name contains PID and that were written no earlier than delta
    /// before fromTime. A zero delta counts as unset and becomes the ten-minute default.
    /// </summary>
    public void FindAndCopyLogs(string PID, string distDir, DateTime fromTime, TimeSpan delta = default)
    {
        if (delta == default)
        {
            delta = _defaultTimeSpan;
        }

        var minModifiedTime = fromTime - delta;

        // A PID of "12" also matches names containing "123", so logs of other processes can be
        // copied.
        var files = Directory.GetFiles(_logDir, $"*{PID}*").Where(file =>
        {
            var info = new FileInfo(file);
            return info.LastWriteTime >= minModifiedTime;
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
