namespace Welletec.Coredump.Watcher.UI.ViewModels;
/// <summary>
/// ViewModel для ReportInfo.
/// </summary>
public class ReportInfoViewModel:ViewModelBase{}
