using Welletec.SysDiagnostic.Sender.Models;

namespace Welletec.SysDiagnostic.Sender.Service.Collectors;

/// <summary>
/// Facts every platform can give.
/// </summary>
internal interface ICommonSystemInfoCollector
{
    (DateTimeOffset Timestamp, string TimeZoneId) CollectTime();
    RuntimeInfo CollectRuntime();
    CommonSystemInfo CollectCommon();
}

internal interface IOsSpecificCollector
{
    OsFamily Family { get; }
    IOsSpecificInfo CollectSpecific();
}

/// <summary>
/// Fills the common facts the cross-platform collector left empty.
/// </summary>
internal interface IOsEnricher
{
    OsFamily Family { get; }
    CommonSystemInfo Enrich(CommonSystemInfo common);
}
