/*
 * Runs a version-getter console program, found relative to the current working directory, on the
 * app executable and the destination directory with a three-second limit; any exception is
 * swallowed and does not reach the caller.
 */
using System;
using System.Threading.Tasks;
using Welletec.Coredump.Sender.Utils;
using Serilog;

namespace Welletec.Coredump.Sender.Service.Impls;
public static class AppVersionServiceImpl
{
    public static async Task MakeVersionFile(string executableForApp, string distDirPath)
    {
        try
        {

            string executable = "./Welletec.Coredump.VersionGetter.Console";
            string arguments = $"\"{executableForApp}\" \"{distDirPath}\"";

            await FileUtils.RunProcessAndLogAsync(executable, arguments, timeout: TimeSpan.FromSeconds(3), silentInfo: true);

        }
        catch (Exception)
        {
        }
    }
}
