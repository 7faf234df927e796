using Welletec.Coredump.Sender.Utils;

namespace Welletec.Coredump.VersionGetter.Console.Service.Impl;

public class KompasVersionServiceImpl: IVersionService
{
    /// <summary>имя файла, в который сохранится версия приложения</summary>
    public static readonly string VERSION_FILE_NAME = "kversion.txt";

    public async Task<string> GetAppVersionAsync(string executablePathForApp)
    {
        var file = new FileInfo(executablePathForApp);
        if (!File.Exists(file.FullName))
        {
            throw new ArgumentException("Executable " + file.FullName + " file not found.");
        }
        
        /*
         * Чтобы использовать данный метод, необходимо запустить файл kompasapi.exe,
         * указав ключ -v.
         * Например, для KOMPAS-3D можно запустить kompasapi.exe -v
         * */
        
        var cmd = "bash";
        // LD_LIBRARY_PATH points at the executable's own folder so that shared libraries beside it
        // can be found.
        var arguments = "-c \"export LD_LIBRARY_PATH="+ QuoteForShell(file.Directory!.FullName)+"; "+ QuoteForShell(file.FullName) + " -v\"";
        (string output, string error) runProcessOutput = await FileUtils.RunProcessAndLogAsync(
            cmd, 
            arguments, 
            TimeSpan.FromSeconds(3), 
            true);

        // Only standard output is returned, and error output is dropped.
        return runProcessOutput.output;
    }

    /// <summary>
    /// сохранять информацию о версии KOMPAS-3D, запущенной до краша,
    /// в папку, куда сохраняется трейс, образцово это DistDir/mini/dmp.
    /// Эта информация получается в VersionGetter-приложении
    /// </summary>
    /// <param name="fullDistDir">папка, куда сохраняется трейс, образцово это DistDir/mini/dmp</param>
    /// <param name="versionContent">контент, который будет записан в файл</param>
    public async Task SaveVersionContentToFileAsync(string fullDistDir, string versionContent)
    {
        // An existing version file is overwritten.
        await File.WriteAllTextAsync(
            Path.Combine(fullDistDir, VERSION_FILE_NAME),
            versionContent);
    }

    private static string QuoteForShell(string value)
    {
        // Each value is wrapped in single quotes, with an embedded quote written as '\'' and
        // double quotes escaped, because the whole script sits inside the double-quoted -c
        // argument. For example, O'Neil becomes 'O'\''Neil'.
        return "'" + value.Replace("'", "'\\''").Replace("\"", "\\\"") + "'";
    }
}
