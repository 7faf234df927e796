/*
 * Returns the current Avalonia application's string resource for a key, or the supplied default.
 */
namespace Welletec.Coredump.Watcher.UI.Utils;using Avalonia;
/// <summary>
/// Класс-обертка для получения текстовых ресурсов.
/// </summary>
internal static class StringResourceGetter
{public static string Get(string key,string defaultValue="")
{var app=Application.Current;if(app!=null&&app.Resources.TryGetValue(key,out var resource)&&resource is string stringValue)
{return stringValue;}
// Reached when no application exists, the key is missing, or its value is not a string.
return defaultValue;}}
