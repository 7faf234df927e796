namespace Welletec.SysDiagnostic.Sender.Service;

/// <summary>
/// Sends a source to a target; true when it arrived.
/// </summary>
public interface IBaseSender<in T>
{
    bool Send(T source, string target);
}

/// <summary>
/// Tells this agent (computer) apart from others.
/// </summary>
public interface IIdentificationProvider
{
    Guid GetAgentId();
}

internal interface IAnonymizer
{
    string Sanitize(string value);
}

internal interface IAppLogService
{
    /// <summary>
    /// Copies the logs of <paramref name="app"/> naming the pid, written since fromTime - delta, into distDir.
    /// </summary>
    void FindAndCopyLogs(AppKind app, string pid, string distDir, DateTime fromTime, TimeSpan delta = default);
}

internal interface ISystemInfoService
{
    Task WriteSystemReportToFile(string path);
}
