namespace Welletec.Coredump.Watcher.UI.Models;
/// <summary>
/// Модель для получения версии приложения.
/// </summary>
internal static class MyAppVersion{
/// <summary>
/// Метод для получения версии приложения.
/// </summary>
/// <returns>Версия приложения.</returns>
public static string GetThisAppVersion(){return typeof(App).Assembly.GetName().Version?.ToString()??"unknown";}}
