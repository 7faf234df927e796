/*
 * Sets the global Serilog logger for either the sender or the UI; each call replaces Log.Logger,
 * so the last call wins. Both write every level to a rolling file of about 1 MB and keep five
 * files; the sender also writes to the console, sending Error and above to stderr.
 */
using Serilog;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;

namespace Welletec.Coredump.Sender.Utils
{
    public static class LoggingConfig
    {
        /// <summary>
        /// Template fields: time to the second, three-letter level, source context, then the
        /// message with strings unquoted.
        /// </summary>
        private static readonly string _OutputTemplate = "[{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3} {SourceContext}] {Message:lj}{NewLine}{Exception}";

        public static void ConfigureForSender()
        {
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console(LogEventLevel.Verbose,
                    outputTemplate: _OutputTemplate, standardErrorFromLevel: LogEventLevel.Error)
                .WriteTo.File("/tmp/welletec/coredump-watcher/logs/sender/coredump-sender-log.txt", LogEventLevel.Verbose,
                    outputTemplate: _OutputTemplate, fileSizeLimitBytes: 1000000, rollOnFileSizeLimit: true, retainedFileCountLimit: 5)
                .CreateLogger();
        }

        public static void ConfigureForUI()
        {
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File("/tmp/welletec/coredump-watcher/logs/UI/coredump-watcher-log.txt", LogEventLevel.Verbose,
                    outputTemplate: _OutputTemplate, fileSizeLimitBytes: 1000000, rollOnFileSizeLimit: true, retainedFileCountLimit: 5)
                .CreateLogger();
        }
    }
}
