/*
 * Replaces the current machine name with <HOST> and the current user name with <USER>, ignoring
 * case. Both names are read once in the constructor. A name that cannot be read, or is two
 * characters or shorter, is stored as null and never replaced.
 */
namespace Welletec.SysDiagnostic.Sender.Service.Impls;

internal sealed class SystemInfoAnonymizer : IAnonymizer
{
    private readonly string? _hostname;
    private readonly string? _username;

    private const string HostPlaceholder = "<HOST>";
    private const string UserPlaceholder = "<USER>";

    internal SystemInfoAnonymizer()
    {
        _hostname = TryGet(() => Environment.MachineName);
        _username = TryGet(() => Environment.UserName);
    }

    public string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // Case-insensitive replacement - covers MACHINE, machine, MaChInE etc.
        string result = value;
        // The host is replaced first, so text matching the host has already become a placeholder
        // before the user name is searched.
        if (!string.IsNullOrEmpty(_hostname))
        {
            result = result.Replace(_hostname, HostPlaceholder, StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrEmpty(_username))
        {
            result = result.Replace(_username, UserPlaceholder, StringComparison.OrdinalIgnoreCase);
        }

        return result;
    }

    private static string? TryGet(Func<string?> fn)
    {
        try
        {
            var value = fn();
            return value?.Length > 2 ? value : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
