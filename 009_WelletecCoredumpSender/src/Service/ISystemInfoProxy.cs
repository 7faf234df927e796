/*
 * Supplies an agent GUID asynchronously and writes a system report to a path.
 */
namespace Welletec.Coredump.Sender.Service;

public interface ISystemInfoProxy
{
    Task<Guid> GetAgentId();
    Task WriteSystemReportToFile(string path);
}
