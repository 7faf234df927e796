/*
 * Four-member enum valued 0 to 3 in declaration order, each member labelled with Russian display
 * text through a Description attribute.
 */
using System.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public enum DepPolicy
    {
        [Description("Выключено")]
        o0 = 0,

        [Description("Включено для всех процессов")]
        o1 = 1,

        [Description("Включено для всех процессов, за исключением определенных Администратором")]
        o2 = 2,

        [Description("Только для системных процессов и служб Windows")]
        o3 = 3
    }
}
