namespace Welletec.Coredump.Watcher.UI.ViewModels;using ReactiveUI;
/// <summary>
/// Базовый класс (для MVVM), наследующий <see cref="ReactiveObject"/>.
/// </summary>
public class ViewModelBase:ReactiveObject{}
