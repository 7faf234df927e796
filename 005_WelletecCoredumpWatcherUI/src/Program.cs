/*
 * Entry point. The static constructor configures logging first, then Main checks that exactly one
 * argument was given and reads that file. The Avalonia desktop lifetime starts only when the
 * content is non-empty. The path reaches App through its static property before the builder runs,
 * because App reads it during initialization.
 */
using System;
using Avalonia;
using Avalonia.ReactiveUI;
using Serilog;
using Welletec.SysDiagnostic.Sender.Utils;

namespace Welletec.Coredump.Watcher.UI
{
    internal static class Program
    {
        private static readonly ILogger _logger;


        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<App>()
            #pragma warning disable CA1416
                .UsePlatformDetect()
            #pragma warning restore CA1416
                .WithInterFont()
                .LogToTrace()
                .UseReactiveUI();
        }


        [STAThread]
        public static void Main(string[] args)
        {
            // Arguments are joined with ", ", so "a" and "b" are logged as "a, b".
            _logger.Information("Запуск Coredump Watcher c параметрами: {Args}...", string.Join(", ", args));

            if (args.Length != 1) {
                _logger.Error("Ожидается один параметр - путь к текстовому файлу с инфо о дампе.");
                return;
            }

            var filePath = args[0];
            var fileContent = FileUtils.ReadFile(filePath);
            // Empty content also ends the program without opening any window.
            if (fileContent == string.Empty) {
                _logger.Error("fileContent is empty: {FilePath}", filePath);
                return;
            }

            App.FilePath = filePath;
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }


        /// <summary>
        /// This runs before Main, so _logger is ready at its first use. Debug logging is on only
        /// when the variable equals exactly "1".
        /// </summary>
        static Program()
        {
            LoggingConfig.ConfigureForUI(Environment.GetEnvironmentVariable("WELLETEC_SYSDIAGCOLLECTOR_LOG_DEBUG") == "1");
            _logger = Log.ForContext(typeof(Program));
        }
    }
}
