/*
 * Lists the three application kinds that process names map onto.
 */
namespace Welletec.Coredump.Sender.Utils
{
    public enum AppKindEnum
    {
        kompas,
        viewer,
        ksinvisible
    }
}
