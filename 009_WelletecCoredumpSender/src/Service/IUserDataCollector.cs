/*
 * Contravariant contract reading a T directory and JSON path, returning a string.
 */
namespace Welletec.Coredump.Sender.Service;

public interface IUserDataCollector<in T>
{
    Task<string> CollectUserDataAsync(T dir, string coredumpJsonPath);
}
