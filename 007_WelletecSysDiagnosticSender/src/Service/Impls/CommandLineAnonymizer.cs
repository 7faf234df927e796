/*
 * Masks every space-separated token after the first as *****. A file extension is kept, and a
 * dash-prefixed token without one is left as is. For example, "app /home/u/a.txt -v key" becomes
 * "app *****.txt -v *****".
 */
namespace Welletec.SysDiagnostic.Sender.Service.Impls;

internal class CommandLineAnonymizer : IAnonymizer {
    public string Sanitize(string value) {
        if (string.IsNullOrEmpty(value)) {
            return value;
        }
        // Runs of spaces collapse to a single space in the result.
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 1; i < parts.Length; i++) {
            var part = parts[i].Trim();
            string ext;
            try {
                ext = Path.GetExtension(part);
            } catch {
                ext = string.Empty;
            }
            if (!string.IsNullOrEmpty(ext)) {
                parts[i] = "*****" + ext;
            } else if (!part.StartsWith('-')) {
                parts[i] = "*****";
            }
        }
        return string.Join(' ', parts);
    }
}
