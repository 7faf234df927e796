namespace Welletec.Coredump.Watcher.UI.Models.Service;using Welletec.SysDiagnostic.Sender.Utils;using System;using System.Threading.Tasks;
/// <summary>
/// Сервис, запускающий консольное приложение отправки.
/// </summary>
internal static class CoredumpSenderService{
/// <summary>
///  Метод, запускающий консольное приложение отправки.
/// </summary>
/// <param name="filePath">Путь к файлу(-ам), передаваемый(-ые) в консольное приложение.</param>
/// <returns>(string stdOut, string stdError).</returns>
public static async Task<(string stdOut, string stdError)>RunCoredumpSender(string filePath)
=> await FileUtils.RunProcessAndLogAsync(
"./Welletec.SysDiagnostic.Sender.Console",
filePath??"",
TimeSpan.FromSeconds(40),
true);}
