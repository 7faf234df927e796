/*
 * Sets up the window with a view model that receives the window's clipboard, and closes the window
 * whenever the view model's close command emits.
 */
using System;
using Avalonia.Controls;
using Welletec.Coredump.Watcher.UI.ViewModels;

namespace Welletec.Coredump.Watcher.UI.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        this.InitializeComponent();
        var vm = new AboutWindowViewModel(this.Clipboard);
        DataContext = vm;
        vm.CloseCommand.Subscribe(_ => Close());
    }
}
