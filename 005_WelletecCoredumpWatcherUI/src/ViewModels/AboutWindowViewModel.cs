namespace Welletec.Coredump.Watcher.UI.ViewModels;using Welletec.Coredump.Watcher.UI.Models;using Welletec.Coredump.Watcher.UI.Models.Service;using Avalonia;using Avalonia.Input.Platform;using ReactiveUI;using Serilog;using System;using System.Reactive;using System.Reactive.Linq;using System.Threading.Tasks;
/// <summary>
/// ViewModel для окна "О программе".
/// </summary>
public class AboutWindowViewModel:ViewModelBase{private readonly ObservableAsPropertyHelper<string> _agentUID;private readonly IClipboard? _clipboard;
/// <summary>
/// Свойство, связанное с текстом, отображающим уникальный ID компьютера.
/// </summary>
public string AgentUID=>_agentUID.Value;
/// <summary>
/// Свойство для получения версии приложения.
/// </summary>
public static string Version=>MyAppVersion.GetThisAppVersion();public ReactiveCommand<Unit,Unit> CopyComputerIdCommand { get; }
/// <summary>Свойство, проверяющее доступность буфера обмена </summary>
public bool IsClipboardAvailable=>_clipboard!=null;/// <summary>
/// Default Ctor.
/// </summary>
/// <remarks>Для работы превью в редакторе.</remarks>
public AboutWindowViewModel():this(null){}public ReactiveCommand<Unit,Unit> CloseCommand { get; } = ReactiveCommand.Create(
()=>{});
/// <summary>
/// Ctor.
/// </summary>
/// <param name="clipboard">Буфер обмена.</param>
/// <remarks>clipboard Может приходить null, если нельзя получить сборку.</remarks>
public AboutWindowViewModel(IClipboard? clipboard){_clipboard=clipboard;
// Определяем IObservable, который подключает уникальный ID компьютера
var thisPcIdObservable=Observable.Defer(()=>Observable.Return(IdentificationProvider.GetAgentId().ToString()));
// Определяем ICommand копирования уникального ID компьютера в буфер обмена
CopyComputerIdCommand=ReactiveCommand.CreateFromTask(async()=>
{if(_clipboard==null){_logger.Error("Clipboard is null.");return;}
// The command copies whatever AgentUID holds when it runs, which is the "Загрузка..." initial
// value until the ID observable has delivered. Without a clipboard it only logs, and the command
// still completes without an error.
await _clipboard.SetTextAsync(AgentUID);});
// Подключаем IObservable как обработчик свойства
_agentUID=thisPcIdObservable.ToProperty(this,x=>x.AgentUID,"Загрузка...");}
/// <summary>
/// Свойство, содержащее текст из таблицы string, отображающий "О программе"
/// </summary>
public static string AboutInfoLong =>string.Format(Application.Current?.Resources["AboutInfoLong"] as string ?? "",DateTime.Now.Year);
/// <summary>
/// Being static, this is set before any constructor runs, wherever it is declared. ForContext binds
/// to the Log.Logger in place when the type is first used, so Log.Logger has to be configured
/// before that.
/// </summary>
private static readonly ILogger _logger=Log.ForContext<AboutWindowViewModel>();}
