/*
 * Holds a user name and its domain as two independently settable strings.
 */
namespace Welletec.GARVANEX.DiagnosticService.Common
{
	public class UserData
	{
		public string UserName { get; set; }
		public string Domain { get; set; }
	}
}
