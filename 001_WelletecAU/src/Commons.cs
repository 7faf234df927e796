/*
 * Holds one process-wide agent identifier, readable and writable anywhere.
 */
namespace Welletec.AU
{
    public static class Commons
    {
        public static string AgentID { get; set; }
    }
}
