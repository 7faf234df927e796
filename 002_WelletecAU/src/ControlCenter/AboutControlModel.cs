/*
 * Supplies the About view's data: an identifier read once from a local machine registry value, a
 * user manual address built from a per-user server setting, and a fixed program version.
 * PropertyChanged is declared, but nothing here raises it.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Welletec.AU.ControlCenter
{
    public class AboutControlModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region программа
        /// <summary>
        /// The registry is read only once, when the class is first used. If the key or value is
        /// missing, the placeholder text is kept, and later registry changes are not seen unless
        /// the property is set.
        /// </summary>
        public static String UserGuid { get; set; } = GetUserGuid() ?? "(не задан)";

        private static string GetUserGuid()
        {
            return Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default)?.OpenSubKey("SOFTWARE\\WELLETEC\\GARVANEX3.0", false)?.GetValue("AgentSupervisor")?.ToString();
        }

        /// <summary>
        /// ServerAddress is read on every access, so a changed per-user setting shows up the next
        /// time the link is built.
        /// </summary>
        public String UserManualUrl { get { return this.ServerAddress + "/helpserv/index.html"; } }

        private string ServerAddress
        {
            get
            {
                using var currentUserKey = Microsoft.Win32.RegistryKey
                    .OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default)
                    .OpenSubKey(@"SOFTWARE\WELLETEC\Welletec.Services\AU");

                // The built-in default is used both when the per-user key is missing and when the
                // value is absent.
                return currentUserKey?.GetValue("ServerAddress", @"https://update.example")?.ToString() ?? @"https://update.example";
            }
        }
        public Version ProgramVersion { get; set; } = new Version(2, 0, 0, 1);
        #endregion

        #region модули
        public struct PluginsInfoFields
        {
            public String Name { get; set; }
            public String Version { get; set; }
        }
        #endregion
    }
}
