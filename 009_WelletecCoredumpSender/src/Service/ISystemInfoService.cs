/*
 * Synchronous contract that builds a SystemInfoReport in memory for its callers.
 */
using Welletec.Coredump.Sender.Models;
using Microsoft.Win32;

namespace Welletec.Coredump.Sender.Service;

internal interface ISystemInfoService
{
    SystemInfoReport MakeSystemInfoReport();
}
