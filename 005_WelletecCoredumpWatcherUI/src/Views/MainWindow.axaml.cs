/*
 * Main window that shows an About dialog on pointer press and closes itself on a routed click.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Welletec.Coredump.Watcher.UI.Views;

public partial class MainWindow : Window
{    
    public MainWindow()
    {
        InitializeComponent();
    }

    async private void OnAboutClicked(object? sender, PointerPressedEventArgs e)
    {
        // Passing this as owner makes the dialog modal to this window.
        await new AboutWindow().ShowDialog(this);
    }

    private void OnDontSendClicked(object? sender, RoutedEventArgs e) => Close();
}
