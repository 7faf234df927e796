/*
 * Six-member enum valued 0 to 5 in declaration order; Common holds a separate enum of the same
 * name with identical values and texts.
 */
using System.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public enum SystemConfiguration
    {
        [Description("Рабочая станция")]
        o0 = 0,

        [Description("Рабочая станция в составе домена")]
        o1 = 1,

        [Description("Сервер")]
        o2 = 2,

        [Description("Сервер в составе домена")]
        o3 = 3,

        [Description("Резервный контроллер домена")]
        o4 = 4,

        [Description("Основной контроллер домена")]
        o5 = 5
    }
}
