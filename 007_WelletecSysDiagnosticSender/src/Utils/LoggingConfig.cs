/*
 * Sets up the global Serilog logger for one of two hosts and works out where logs and unsent
 * reports live on disk. ConfigureForSender writes to the console and a rolling file, and
 * ConfigureForUI writes only to a rolling file. Both replace Log.Logger outright, so the one
 * called last decides the setup. Paths come from GetLogPath, which uses a per-user folder on
 * Windows and a fixed /tmp tree elsewhere.
 */
using Serilog;
using System.Runtime.InteropServices;

namespace Welletec.SysDiagnostic.Sender.Utils;

public static class LoggingConfig
{
    private const string SystemDiagnosticCollectorName = "sys-diagnostic-collector";
    private static readonly string _OutputTemplate = "[{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3} {SourceContext}] {Message:lj}{NewLine}{Exception}";
    
    public static void ConfigureForSender(bool verbose = false)
    {
        // verbose lowers the global minimum to Debug. The sinks themselves accept Verbose, so the
        // global minimum alone decides what gets written.
        var minimumLevel = verbose ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information;
        var logFileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "system-diagnostic-collector.txt"
            : "coredump-sender-log.txt";

        // Error and Fatal go to stderr and lower levels to stdout. Each file rolls at about 1 MB,
        // keeping at most five.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .WriteTo.Console(Serilog.Events.LogEventLevel.Verbose, outputTemplate: _OutputTemplate,
                standardErrorFromLevel: Serilog.Events.LogEventLevel.Error)
            .WriteTo.File(
                path: GetLogPath("sender", logFileName),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: _OutputTemplate,
                fileSizeLimitBytes: 1_000_000,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 5)
            .CreateLogger();
    }

    public static void ConfigureForUI(bool verbose = false)
    {
        var minimumLevel = verbose ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information;
        
        var uiLogFileName = "coredump-watcher-log.txt";
        
         Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Is(minimumLevel)
                .WriteTo.File(
                    path: GetLogPath("UI", uiLogFileName),
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: _OutputTemplate,
                    fileSizeLimitBytes: 1_000_000,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 5)
                .CreateLogger();
          
    }

    /// <summary>
    /// Where a report that could not be sent is kept: "reports" beside the "logs" folder.
    /// </summary>
    public static string GetLocalReportsPath() => Path.GetFullPath(GetLogPath("..", "reports"));

    /// <summary>
    /// Windows: LocalApplicationData\WELLETEC\sys-diagnostic-collector\logs\&lt;subDir&gt;;
    /// elsewhere: /tmp/welletec/coredump-watcher/logs/&lt;subDir&gt;.
    /// </summary>
    private static string GetLogPath(string subDir, string fileName)
    {
        string logsFolder;
        
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            logsFolder = Path.Combine(localAppData, "WELLETEC", SystemDiagnosticCollectorName, "logs");
        }
        else
        {
            // Every non-Windows platform, Linux and unrecognised systems alike, shares this one
            // path under /tmp.
            logsFolder = Path.Combine("/tmp", "welletec", "coredump-watcher", "logs");
        }
        
        // Example: on Linux, GetLogPath("..", "reports") gives
        // /tmp/welletec/coredump-watcher/logs/../reports, which GetFullPath reduces to
        // /tmp/welletec/coredump-watcher/reports.
        return Path.Combine(logsFolder, subDir, fileName);
    }
}
