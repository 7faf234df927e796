/*
 * Contract for objects that return their check result as a WarningModel.
 */
using System.ComponentModel.DataAnnotations;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public interface IValidate
    {
        WarningModel Validate();
    }
}
