/*
 * Edits where crash reports go: to an FTP server or to a local folder, with the folder chosen
 * through a browse dialog. SettingsViewModel loads the destination type and the folder path from
 * the HKLM DiagnosticSettings key, validates the folder, and writes both back through Save.
 * Assigning ServerType saves at once, and choosing a folder saves after updating the path.
 * AutoStart reflects whether the notification entry exists under the machine Run key.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using System.ComponentModel;
using Microsoft.Win32;
using Welletec.GARVANEX.DiagnosticService.Common;
using System.IO;

namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// The numeric values are what Save stores as the DWord DestinationType, and 0 (Ftp) is also
    /// the default when that value is absent.
    /// </summary>
    public enum DiagnosticServerType
    {
        [Description("Ftp-сервер")]
        Ftp = 0,
        [Description("Локальное хранилище")]
        Local = 1
    }

    public enum DiagnosticCollectionType
    {
        [Description("Автоматически")]
        Automatic = 0,
        [Description("Вручную")]
        Manual = 1
    }

    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        public SettingsViewModel ViewModel => (SettingsViewModel)DataContext;

        public SettingsControl()
        {
            InitializeComponent();
            
            // The view model's constructor reads the registry and saves immediately, so just
            // creating the control writes settings.
            DataContext = new SettingsViewModel(this);
        }

        private void btn_OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the current path; cancelling leaves both the path and the
            // registry unchanged.
            using (var dialog = new Forms.FolderBrowserDialog { SelectedPath = ViewModel.LocalPath })
            {
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    ViewModel.LocalPath = dialog.SelectedPath;
                    // The LocalPath setter has already recomputed IsValid, so Save writes the
                    // folder only if it passed validation.
                    ViewModel.Save();
                }
            }
        }

        private void send_chk_Click(object sender, RoutedEventArgs e)
        {
            // Saves immediately through the ServerType setter; IsFtp and IsDisk are assigned only
            // in the constructor, so these clicks do not change them.
            ViewModel.ServerType = (int)DiagnosticServerType.Ftp;
        }

        private void local_chk_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ServerType = (int)DiagnosticServerType.Local;
        }
    }
    public class SettingsViewModel : BaseViewModel
    {
        bool isvalid { get; set; } = false;
        public bool IsValid
        {
            get => isvalid;
            set
            {
                isvalid = value;
                OnPropertyChanged(nameof(IsValid));
            }
        }

        int servertype = 0;
        /// <summary>
        /// Every assignment calls Save, including the first one in the constructor, where LocalPath
        /// is not yet set and IsValid is still false, so only DestinationType is written then.
        /// </summary>
        public int ServerType { get => servertype; set { servertype = value; Save(); OnPropertyChanged(nameof(ServerType)); } }

        bool isftp = false;
        public bool IsFtp { get => isftp; set { isftp = value; OnPropertyChanged(nameof(IsFtp)); } }
        bool isdisk = false;
        public bool IsDisk { get => isdisk; set { isdisk = value; OnPropertyChanged(nameof(IsDisk)); } }
        public bool AutoStart { get; set; }

        string localPath { get; set; }
        public string LocalPath
        {
            get => localPath;
            set
            {
                localPath = value;
                // All four checks must pass, and they short-circuit in order. Example: C:\Reports
                // is rooted, under 150 characters and, if it exists, valid; a relative "Reports"
                // fails at IsPathRooted, and Directory.Exists is never reached.
                IsValid =
                        CheckInvalidPathChars(value)
                        && Path.IsPathRooted(value) && value.Length < 150 && Directory.Exists(value);
                OnPropertyChanged(nameof(LocalPath));
            }
        }

        /// <summary>
        /// Returns false at the first character from Path.GetInvalidPathChars found in the path.
        /// </summary>
        private bool CheckInvalidPathChars(string path)
        {
            foreach (var item in Path.GetInvalidPathChars())
            {
                if (path.Contains(item))
                    return false;
            }
            return true;
        }

        public SettingsControl Parent { get; set; }
        
        public SettingsViewModel(SettingsControl Parent)
        {
            this.Parent = Parent;
            var DestinationTypeRegister = RegistryData.GetLocalMachineReadOnly("DestinationType", "DiagnosticSettings");
            // A missing value falls back to Ftp.
            ServerType = DestinationTypeRegister != null ? Convert.ToInt32(DestinationTypeRegister) : (int)DiagnosticServerType.Ftp;

            var readPath = RegistryData.GetLocalMachineReadOnly("ReportsPath", "DiagnosticSettings");
            // A missing or empty ReportsPath falls back to
            // CommonApplicationData\WELLETEC\ApplicationCrashReports, which counts as valid only
            // once that folder exists.
            LocalPath = readPath != null && readPath.ToString() != "" ? readPath.ToString() : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "ApplicationCrashReports");

            // Persists the values just loaded, so the default folder is written only when it
            // exists and is therefore valid.
            Save();

            var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            var subkey = reg.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
            // Opens the Run key read-only; the setter only holds the flag and writes nothing to
            // the registry.
            AutoStart = subkey.GetValue("Welletec.GARVANEX.DiagnosticNotification") != null;

            // Any ServerType other than Ftp, including unknown values, selects the disk option.
            if (ServerType == (int)DiagnosticServerType.Ftp)
            {
                IsFtp = true;
                IsDisk = false;
                return;

            }

            IsFtp = false;
            IsDisk = true;
        }

        /// <summary>
        /// Writes the destination, and the report folder while it is valid, where the constructor
        /// reads them. Writing under HKLM needs administrator rights; without them nothing changes.
        /// </summary>
        public void Save()
        {
            try
            {
                // CreateSubKey opens the key or creates it; any exception, such as denied access,
                // is swallowed by the empty catch.
                using (var key = Registry.LocalMachine.CreateSubKey(RegistryData.RootKey + @"\DiagnosticSettings"))
                {
                    key.SetValue("DestinationType", ServerType, RegistryValueKind.DWord);
                    if (IsValid)
                        key.SetValue("ReportsPath", LocalPath);
                }
            }
            catch (Exception)
            { }
        }
    }
}
