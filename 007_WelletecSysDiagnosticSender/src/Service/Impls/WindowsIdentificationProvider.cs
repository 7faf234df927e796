/*
 * Supplies an agent id that is resolved at most once per instance. It reads the id from a crash
 * JSON file when one is given and holds a valid non-empty GUID; otherwise it uses a fresh random
 * GUID. The random GUID is cached only for the life of this instance.
 */
using Welletec.SysDiagnostic.Sender.Utils;
using Serilog;

namespace Welletec.SysDiagnostic.Sender.Service.Impls;

internal sealed class WindowsIdentificationProvider : IIdentificationProvider
{
    private static readonly ILogger Logger = Log.ForContext<WindowsIdentificationProvider>();
    private readonly Lazy<Guid> _agentId;

    public WindowsIdentificationProvider(string? crashJsonPath = null)
    {
        // ExecutionAndPublication makes concurrent first calls run ResolveAgentId once and share
        // its result.
        _agentId = new Lazy<Guid>(
            () => ResolveAgentId(crashJsonPath),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public Guid GetAgentId() => _agentId.Value;

    private static Guid ResolveAgentId(string? crashJsonPath)
    {
        if (string.IsNullOrEmpty(crashJsonPath))
        {
            var fallback = Guid.NewGuid();
            Logger.Debug("No crash JSON path, using ephemeral agent id: {AgentId}", fallback);
            return fallback;
        }

        try
        {
            var crashInfo = WindowsCrashInfoParser.ReadAndValidate(crashJsonPath);
            // An all-zero GUID is treated as invalid, in the same way as unparseable text.
            if (Guid.TryParse(crashInfo.AgentId, out var id) && id != Guid.Empty)
            {
                Logger.Debug("Loaded agent id from crash JSON: {AgentId}", id);
                return id;
            }
            
            Logger.Warning("Invalid agentId in crash JSON: {Raw}, using ephemeral", crashInfo.AgentId);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to read agent id from crash JSON, using ephemeral");
        }
        
        // Reached after an invalid id or any read failure. A new random GUID is returned each time
        // this runs, but Lazy caches it.
        return Guid.NewGuid();
    }
}
