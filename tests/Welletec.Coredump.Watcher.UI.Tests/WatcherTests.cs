/*
 * Tests the watcher UI on Avalonia's headless platform, with the app built by Program's own
 * builder. The send test opens MainWindow on a Crash record, ticks consent and clicks send. It
 * then polls the view model until the result text changes and looks for the record in the FTP
 * fixture's reporter_linux home. Other tests copy the computer id from AboutWindow, call App's
 * private shutdown handler by reflection, and call Program.Main with bad arguments before reading
 * its log folder.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Welletec.Coredump.Watcher.UI.ViewModels;
using Welletec.Coredump.Watcher.UI.Views;
using Welletec.SysDiagnostic.Sender;
using Welletec.Tests;

[assembly: AvaloniaTestApplication(typeof(Welletec.Coredump.Watcher.UI.Tests.WatcherTests))]

namespace Welletec.Coredump.Watcher.UI.Tests;

/// <summary>The watcher window as the program builds it, on the headless platform.</summary>
public class WatcherTests : IClassFixture<FtpServerFixture>
{
    private const string LogDir = "/tmp/welletec/coredump-watcher/logs/UI";
    private readonly FtpServerFixture _ftp;

    public WatcherTests(FtpServerFixture ftp) => _ftp = ftp;

    /// <summary>
    /// The assembly attribute names this class, so the headless test runner builds the app with
    /// this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public async Task SendWithConsentRunsTheSenderConsoleAndShowsSuccess()
    {
        using var crash = new Crash("300");
        var json = crash.Record;
        // The window starts ./Welletec.SysDiagnostic.Sender.Console from the working folder.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        var window = new MainWindow { DataContext = new MainWindowViewModel(json) };
        window.Show();
        Assert.Contains(Texts(window), t => t == "В работе приложения KOMPAS-3D произошел сбой");
        var send = window.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Отправить");
        // Send stays disabled until the consent box is ticked.
        Assert.False(send.IsEffectivelyEnabled);
        Click(window, window.GetVisualDescendants().OfType<CheckBox>().Single());
        Click(window, send);

        var model = (MainWindowViewModel)window.DataContext!;
        // Waits up to 900 × 100 ms, i.e. 90 seconds, while the result is empty or still the
        // in-progress text; any other text ends the wait, and the next assert decides.
        for (var i = 0; i < 900 && model.Result is "" or "Выполняется отправка..."; i++)
            await Task.Delay(100);
        Assert.Contains("Информация отправлена успешно", Texts(window));
        Assert.Contains(_ftp.Uploaded("reporter_linux"), f => f.EndsWith(Path.GetFileName(json)));
        Assert.Contains(window.GetVisualDescendants().OfType<Button>(), b => (string?)b.Content == "Закрыть" && b.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task AboutWindowShowsAndCopiesTheComputerId()
    {
        var about = new AboutWindow();
        about.Show();
        // Runs queued dispatcher work, so the window's text is set before the test reads it.
        Dispatcher.UIThread.RunJobs();
        var id = DependencyFactory.GetUUIDProvider().GetAgentId().ToString();
        Assert.Contains(id, Texts(about));

        Click(about, about.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Копировать"));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(id, await about.Clipboard!.GetTextAsync());
    }

    [AvaloniaFact]
    public void ClosingDeletesFilesOlderThanADayBesideTheRecord()
    {
        var dir = Directory.CreateTempSubdirectory("records-").FullName;
        var record = Path.Combine(dir, "coredumpinfo_2024-01-02_10-20-30_pid-1.json");
        var old = Path.Combine(dir, "coredumpinfo_2023-01-01_00-00-00_pid-2.json");
        File.WriteAllText(record, "{}");
        File.WriteAllText(old, "{}");
        // 25 hours is past the one-day limit, while the record itself keeps its fresh write time.
        File.SetLastWriteTime(old, DateTime.Now.AddHours(-25));
        // App.FilePath is static and shared by all the tests; the Main test expects it to be
        // empty, so the finally block resets it.
        App.FilePath = record;
        try
        {
            // What the desktop lifetime runs when the window closes.
            typeof(App).GetMethod("DesktopOnShutdownRequested", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(Application.Current, new object?[] { null, new ShutdownRequestedEventArgs() });

            Assert.Equal(new[] { record }, Directory.GetFiles(dir));
        }
        finally
        {
            App.FilePath = string.Empty;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void MainShowsNoWindowWithoutExactlyOneNonEmptyFile()
    {
        var marker = Guid.NewGuid().ToString();
        var empty = Path.Combine(Directory.CreateTempSubdirectory().FullName, marker + ".json");
        File.WriteAllText(empty, "");

        // Two arguments, then a single empty file: neither call may set App.FilePath.
        Program.Main(new[] { "a.json", marker });
        Program.Main(new[] { empty });

        Assert.Equal(string.Empty, App.FilePath);
        var log = string.Concat(Directory.GetFiles(LogDir).Select(f =>
            new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd()));
        Assert.Contains($"a.json, {marker}...", log);
        Assert.Contains($"fileContent is empty: {empty}", log);
    }

    private static List<string?> Texts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    private static void Click(Window window, Control control)
    {
        // Translates the control's centre into window coordinates so the simulated press lands on
        // it; RunJobs then handles the work the click queued.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
