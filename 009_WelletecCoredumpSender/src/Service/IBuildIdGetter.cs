using Welletec.Coredump.Sender.Models;
using Serilog;

namespace Welletec.Coredump.Sender.Service;

internal interface IBuildIdGetter
{
    /// <summary>
    /// Returns no value; callers can only await completion or failure.
    /// </summary>
    Task MakeBuildIds(CoredumpctlInfo coredumpctlInfo, TemporaryDirectory temporaryDirectory);
}
