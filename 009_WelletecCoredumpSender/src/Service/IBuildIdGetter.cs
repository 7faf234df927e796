/*
 * Asynchronous contract working from a crash record into a temporary directory.
 */
using Welletec.Coredump.Sender.Models;
using Serilog;

namespace Welletec.Coredump.Sender.Service;

public interface IBuildIdGetter
{
    Task MakeBuildIds(CoredumpctlInfo coredumpctlInfo, TemporaryDirectory temporaryDirectory);
}
