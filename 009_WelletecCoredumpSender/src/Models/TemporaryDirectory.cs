namespace Welletec.Coredump.Sender.Models;

/// <summary>
/// Creates a root temporary directory named Agent ID like /tmp/5DC5A946-DDB8-BE61-E4FA-06E9DCAC5AB5.<br/>
/// Inside a root temp directory creates a subdir named by current date and time like /tmp/5DC5A946-DDB8-BE61-E4FA-06E9DCAC5AB5/2024-10-08_01-42-12.<br/>
/// The instance method <see cref="Dispose"/> deletes the root dir with agent id together with everything inside it
/// </summary>
public sealed class TemporaryDirectory : IDisposable
{
    private readonly string _myRootToDispose;
    public Guid AgentId { get; private set; }
    public string TmpDirPath { get; }
    public DirectoryInfo DirInfo { get; }

    /// <summary>
    /// <inheritdoc cref="TemporaryDirectory"/>
    /// </summary>
    public TemporaryDirectory(Guid agentId, DateTime dateTime)
    {
        AgentId = agentId;
        var systemTempDir = Path.GetTempPath();
        // The "D" format upper-cased gives 36 characters with hyphens, as in the summary example.
        var uidStr = AgentId.ToString("D").ToUpper();
        _myRootToDispose = Path.Combine(systemTempDir, uidStr);
        // The stamp has one-second resolution, so two instances with the same agent id within one
        // second share one folder.
        TmpDirPath = Path.Combine(_myRootToDispose, dateTime.ToString("yyyy-MM-dd_HH-mm-ss"));
        Directory.CreateDirectory(TmpDirPath);
        DirInfo = new DirectoryInfo(TmpDirPath);
    }

    public void Dispose()
    {
        // The whole agent-id root, including other dated subfolders, is removed, but only while
        // this instance's dated folder still exists.
        if (Directory.Exists(TmpDirPath))
            Directory.Delete(_myRootToDispose, true);
    }

    public override string ToString() => TmpDirPath;
}
