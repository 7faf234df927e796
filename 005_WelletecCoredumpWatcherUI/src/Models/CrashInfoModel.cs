namespace Welletec.Coredump.Watcher.UI.Models;using Welletec.Coredump.Watcher.UI.Models.Service;using Welletec.SysDiagnostic.Sender.Utils;using System;using System.Diagnostics;using System.Threading.Tasks;
/// <summary>
/// Модель ViewModel, для отправки файла.
/// </summary>
internal class CrashInfoModel
{
/// <summary>
/// Ctor.
/// </summary>
/// <param name="filePath">Путь к файлу.</param>
public CrashInfoModel(string filePath){FilePath=filePath;}
/// <summary>
/// Путь к отправляемому файлу.
/// </summary>
public string FilePath{get;}
/// <summary>
/// Отправить файл <see cref="FilePath"/> в консольное приложение отправки.
/// </summary>
/// <returns>результат отправки.</returns>
public async Task<string> SendCrashInfo()
{var processResult=await CoredumpSenderService.RunCoredumpSender(FilePath);if(string.IsNullOrEmpty(processResult.stdError))
return"Информация отправлена успешно";return"При отправке отчета произошли ошибки. " +"Дополнительную информацию можно найти в /tmp/welletec/coredump-watcher/logs/";}
/// <summary>
/// Получает имя приложения из файла <see cref="FilePath"/>.
/// </summary>
/// <returns>Имя приложения.</returns>
public string GetAppName() => AppKindUtils.GetAppNameByReportFilePath(FilePath);}
