/*
 * User control that loads its XAML markup, then sets a new view model as its DataContext.
 */
namespace Welletec.Coredump.Watcher.UI.Views;using Welletec.Coredump.Watcher.UI.ViewModels;using Avalonia.Controls;using Avalonia.Markup.Xaml;
public partial class ReportInfo:UserControl{
public ReportInfo(){InitializeComponent();DataContext=new ReportInfoViewModel();}private void InitializeComponent()
{
AvaloniaXamlLoader.Load(this);}}
