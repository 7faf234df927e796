/*
 * Maps a view model to a view by renaming its type and creating an instance, showing a TextBlock
 * when no such type exists.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Welletec.Coredump.Watcher.UI.ViewModels;

namespace Welletec.Coredump.Watcher.UI;

public class ViewLocator : IDataTemplate
{
    public Control Build(object? param)
    {
        if (param is null)
            return null;

        // Replace affects every occurrence, so A.ViewModels.MainWindowViewModel becomes
        // A.Views.MainWindowView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null) {
            return (Control)Activator.CreateInstance(type);
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object data)
    {
        return data is ViewModelBase;
    }
}
