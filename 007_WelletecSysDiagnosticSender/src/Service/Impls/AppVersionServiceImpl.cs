using Welletec.SysDiagnostic.Sender.Utils;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

public static class AppVersionServiceImpl {
    /// <summary>
    /// Create file with app version info
    /// </summary>
    /// <param name="executableForApp">Path to executable</param>
    /// <param name="distDirPath">Directory for file with app version info</param>
    public static async Task MakeVersionFile(string executableForApp, string distDirPath) {
        try {
            // Relative path, resolved against the current working directory and not the executable
            // location.
            var getter = "./Welletec.Coredump.VersionGetter.Console";
            // Each path is quoted, so a path containing spaces stays one argument.
            var arguments = $"\"{executableForApp}\" \"{distDirPath}\"";
            // Any failure or timeout is swallowed, so a missing version file never stops the
            // caller.
            _ = await FileUtils.RunProcessAndLogAsync(getter, arguments, TimeSpan.FromSeconds(3), true);
        }
        catch (Exception) { }
    }
}
