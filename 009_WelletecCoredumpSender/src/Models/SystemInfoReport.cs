/*
 * Builds the XML root named Report, stamped at construction with local time in day.month.year
 * form, the local time zone name, and an Identification holding a fresh GUID plus domain, machine
 * and user names.
 */
using System.Xml.Serialization;

namespace Welletec.Coredump.Sender.Models;

[XmlRoot("Report")]
internal class SystemInfoReport
{
    public OperatingSystemInfo OperatingSystem { get; set; }
    public string Time { get; set; } = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
    public string TimeZone { get; set; } = TimeZoneInfo.Local.DisplayName;
    public Identification Identification { get; set; } = new();
}

internal class Identification
{
    public string AgentId { get; set; } = Guid.NewGuid().ToString();
    public string Domain { get; set; } = Environment.UserDomainName;
    public string Hostname { get; set; } = Environment.MachineName;
    public string UID { get; set; } = Environment.UserName;
}
