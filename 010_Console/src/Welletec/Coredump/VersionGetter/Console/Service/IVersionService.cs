/*
 * Contract Program uses to fetch an app's version text, then save it to a directory.
 */
using System.Threading.Tasks;

namespace Welletec.Coredump.VersionGetter.Console.Service;

public interface IVersionService
{
    public Task SaveVersionContentToFileAsync(string fullDistDir, string versionContent);
    
    public Task<string> GetAppVersionAsync(string executablePathForApp);
}
