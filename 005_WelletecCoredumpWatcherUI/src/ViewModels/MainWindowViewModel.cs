namespace Welletec.Coredump.Watcher.UI.ViewModels;using Welletec.Coredump.Watcher.UI.Models;using Welletec.Coredump.Watcher.UI.Utils;using ReactiveUI;using System;using System.Reactive;using System.Threading.Tasks;
/// <summary>
/// ViewModel для MainWindow.
/// </summary>
public class MainWindowViewModel:ViewModelBase{private readonly CrashInfoModel _crashInfoModel;
/// <summary>
/// Свойство модели, отвечающее за имя приложения, в котором произошел некорректный выход,
/// определенное по файлу отчета. В случае отсутствия отчета, будет отображено пустое имя приложения.
/// </summary>
public string AppName=>_crashInfoModel.GetAppName();
/// <summary>
/// Свойство, сохраняющее состояние CheckBox согласия на сбор и отправку отчета (пользователь предупрежден о содержимом
/// и цели использования). Кнопка Отправить доступна только при согласии.
 /// </summary>
public bool IsAgreed{get=>_isAgreed;set=>this.RaiseAndSetIfChanged(ref _isAgreed,value);}private bool _isAgreed;
/// <summary>
/// Свойство, показывающее, что отправка начата: вместо описания отчета окно показывает результат отправки,
/// а кнопка Отмена становится кнопкой Закрыть.
/// </summary>
public bool IsSent{get=>_isSent;set=>this.RaiseAndSetIfChanged(ref _isSent,value);}private bool _isSent;
/// <summary>
/// Свойство, определяющее содержимое окна.
/// </summary>
public string Result{get=>_result;set=>this.RaiseAndSetIfChanged(ref _result,value);}private string _result=string.Empty;
/// <summary>
/// Свойство, сохраняющее текущий текст кнопки Отмена.
/// </summary>
public string DontSendContent{get=>_dontSendContent;set=>this.RaiseAndSetIfChanged(ref _dontSendContent,value);}private string _dontSendContent=string.Empty;
/// <summary>
/// Ctor.
/// </summary>
/// <param name="filePath">Путь к файлу отчета.</param>
public MainWindowViewModel(string filePath){_crashInfoModel=new(filePath);SendCommand=ReactiveCommand.CreateFromTask(
async()=>{IsSent=true;DontSendContent=StringResourceGetter.Get("Close");Result=StringResourceGetter.Get("Sending");Result=await _crashInfoModel.SendCrashInfo();});
// Устанавливаем текст кнопки Отмена из файла ресурсов приложения
DontSendContent=StringResourceGetter.Get("DontSend");}
/// <summary>
/// Default Ctor
/// </summary>
/// <remarks>конструктор нужен только для превью в Avalonia</remarks>
public MainWindowViewModel():this("Empty filePath"){}
/// <summary>
/// Команда кнопки Отправить.
/// </summary>
public ReactiveCommand<Unit,Unit> SendCommand { get; }}
