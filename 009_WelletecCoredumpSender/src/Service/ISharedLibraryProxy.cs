/*
 * Asynchronously returns a distinct set of strings from two paths and a directory.
 */
namespace Welletec.Coredump.Sender.Service;

public interface ISharedLibraryProxy
{
    Task<HashSet<string>> GetSharedLibraries(string executablePath, string coreZstPath,
        string tmpDir);
}
