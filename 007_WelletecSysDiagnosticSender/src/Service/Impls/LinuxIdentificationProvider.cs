/*
 * Supplies a persistent agent GUID on Linux, resolved once per instance. The system-wide file is
 * tried first, then the per-user file, and the first file holding a valid non-empty GUID wins. If
 * neither does, a new GUID is written to the per-user file. Any failure during that process yields
 * a random GUID that is never saved.
 */
namespace Welletec.SysDiagnostic.Sender.Service.Impls;

/// <summary>
/// Linux implementation of <see cref="IIdentificationProvider"/>
/// </summary>
internal sealed class LinuxIdentificationProvider : IIdentificationProvider {
    private static readonly Serilog.ILogger Logger = Log.ForContext<LinuxIdentificationProvider>();

    private static readonly string HomeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static readonly string SystemGuidFile = Path.Combine(
        "/usr", "local", "share", "welletec", "coredump-watcher", "agentGUID.txt");

    private static readonly string UserGuidFile = Path.Combine(
        HomeDirectory, ".config", "welletec", "coredump-watcher", "agentGUID.txt");

    private readonly string[] _readPaths;
    private readonly string _writePath;
    private readonly Lazy<Guid> _agentId;

    public LinuxIdentificationProvider() : this([SystemGuidFile, UserGuidFile], UserGuidFile) { }

    /// <summary>
    /// Lets the read order and the write target be chosen, with earlier paths taking priority.
    /// </summary>
    internal LinuxIdentificationProvider(string[] readPaths, string writePath) {
        _readPaths = readPaths;
        _writePath = writePath;
        // ExecutionAndPublication runs LoadOrCreateAgentId once even with concurrent callers. Its
        // result, ephemeral or not, is cached for the instance's lifetime.
        _agentId = new Lazy<Guid>(LoadOrCreateAgentId, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <inheritdoc />
    public Guid GetAgentId() => _agentId.Value;

    private Guid LoadOrCreateAgentId() {
        try {
            foreach (var path in _readPaths) {
                var existing = TryReadGuidFromFile(path);
                if (existing.HasValue) {
                    Logger.Debug("Loaded agent id from {Path}: {AgentId}", path, existing.Value);
                    return existing.Value;
                }
            }

            var newId = Guid.NewGuid();
            WriteGuidToFile(_writePath, newId);
            Logger.Information("Created new agent id at {Path}: {AgentId}", _writePath, newId);
            return newId;
        } catch (Exception ex) {
            // This is reached when creating the directory or writing the file fails. Read errors
            // are absorbed in TryReadGuidFromFile and never get here.
            Logger.Warning(ex, "Cannot resolve agent id, using ephemeral");
            return Guid.NewGuid();
        }
    }

    private static Guid? TryReadGuidFromFile(string path) {
        try {
            if (!File.Exists(path)) return null;
            var content = File.ReadAllText(path).Trim();
            // Whitespace such as a trailing newline is trimmed first. Guid.Empty is rejected just
            // like unparsable content.
            if (Guid.TryParse(content, out var guid) && guid != Guid.Empty) {
                return guid;
            }

            Logger.Warning("Corrupt or empty agent id file {Path}, skipping", path);
            return null;
        } catch (Exception ex) {
            Logger.Warning(ex, "Cannot read agent id from {Path}, skipping", path);
            return null;
        }
    }

    private static void WriteGuidToFile(string path, Guid guid) {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) {
            Directory.CreateDirectory(directory);
        }

        // Writing to a side file and then moving it over the target keeps a reader from seeing a
        // half-written id at path.
        var tmpPath = path + ".tmp";
        File.WriteAllText(tmpPath, guid.ToString("D"));
        File.Move(tmpPath, path, overwrite: true);
    }

}
