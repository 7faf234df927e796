using Microsoft.Win32;

namespace Welletec.GARVANEX.DiagnosticService.Common
{
	/// <summary>
	/// Settings of the diagnostic service, kept under HKLM\SOFTWARE\WELLETEC\Welletec.Services\&lt;subkey&gt;.
	/// </summary>
	public static class RegistryData
	{
		public const string RootKey = @"SOFTWARE\WELLETEC\Welletec.Services";

		/// <summary>
		/// Reads a value without write access; null when the key or the value is missing.
		/// </summary>
		public static object GetLocalMachineReadOnly(string value, string subkey)
		{
			using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(RootKey + "\\" + subkey, false))
				return key?.GetValue(value);
		}
	}
}
