/*
 * Two-member license kind enum; the first member, 0, is also the default value.
 */
namespace Welletec.GARVANEX.SystemDiagnostic
{
    public enum LicenseType
    {
        Guardant = 0,
        HASP = 1
    }
}
