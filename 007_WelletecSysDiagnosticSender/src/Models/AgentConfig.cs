/*
 * Configuration model in which AgentConfig must be given an AgentSettings object, which carries
 * the agent's Guid identifier.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Welletec.SysDiagnostic.Sender.Models;

internal class AgentSettings
{
    public Guid AgentId { get; set; }
}

internal class AgentConfig
{
     /// <summary>
     /// Настройки агента (идентификатор).
     /// </summary>
     public required AgentSettings AgentSettings { get; set; }
}
