/*
 * Gives the UI the agent id by passing the call through to one shared system-info proxy.
 */
using System;
using System.Threading.Tasks;
using Welletec.SysDiagnostic.Sender;
using Welletec.SysDiagnostic.Sender.Service;
using Welletec.Coredump.Sender.Service;

namespace Welletec.Coredump.Watcher.UI.Models;

internal class SystemInfoModel
{
    private static readonly ISystemInfoProxy systemInfoProxy = DependencyFactory.CreateSystemInfoProxy();

    /// <summary>
    /// Returns the proxy's task without awaiting it, so callers await the result themselves.
    /// </summary>
    public static Task<Guid> GetAgentId() => systemInfoProxy.GetAgentId();
}
