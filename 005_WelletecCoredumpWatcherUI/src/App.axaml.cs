/*
 * Starts the desktop UI only when a file path has already been set, building the main window
 * around a view model created from that path. When shutdown is requested, it passes the file's
 * directory and a 24-hour span to a rotation helper and then shuts the lifetime down. The static
 * path is shared state that must be assigned before framework initialization finishes.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Welletec.Coredump.Watcher.UI.ViewModels;
using Welletec.Coredump.Watcher.UI.Views;
using Welletec.SysDiagnostic.Sender.Utils;

namespace Welletec.Coredump.Watcher.UI
{
    public class App : Application
    {
        public static string FilePath { get; set; } = string.Empty;


        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }


        public override void OnFrameworkInitializationCompleted()
        {
            // With no path, neither a window nor the shutdown handler is set up, and base
            // initialization is skipped.
            if (FilePath == string.Empty) {
                return;
            }

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                desktop.MainWindow = new MainWindow { 
                    DataContext = new MainWindowViewModel(FilePath),
                };
                desktop.ShutdownRequested += DesktopOnShutdownRequested;
            }

            base.OnFrameworkInitializationCompleted();
        }


        private void DesktopOnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
        {
            var fileInfo = new FileInfo(FilePath);
            // new TimeSpan(24, 0, 0) equals 24 hours.
            FileUtils.RotateDirectory(fileInfo.Directory, new TimeSpan(24, 0, 0));

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown();
        }
    }
}
