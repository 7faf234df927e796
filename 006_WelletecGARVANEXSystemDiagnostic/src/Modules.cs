// The namespace that EventLogInfo and WelletecUpgradeProducts import; none of its types are
// used by the files of this version.
namespace Welletec.GARVANEX.SystemDiagnostic.Modules
{
}
