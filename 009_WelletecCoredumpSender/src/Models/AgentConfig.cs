/*
 * Defines the shapes for reading an agent JSON config: an AgentConfig that holds AgentSettings
 * with the agent's Guid.
 */
using System;

namespace Welletec.Coredump.Sender.Models
{
    internal class AgentSettings
    {
        public Guid AgentId { get; set; }
        
    }

    internal class AgentConfig
    {
        public AgentSettings AgentSettings { get; set; }
    }
}
