/*
 * Holds the state of the update plug-in page and carries out its commands. GetSettings loads the
 * settings from the user's registry key and the suite's proxy. CheckUpdates then fetches the
 * applicable patches on a background task, fills the list and state, shows a toast and, in
 * full-automatic mode, starts downloads. Download, cancel, install and open act on single patches
 * through the commands. Setters of persisted settings write through AURegistryKey, so values set
 * before GetSettings runs stay in memory only.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Welletec.AU.Models;
using Welletec.AU.Models.HTTP;
using Welletec.AU.Models.MSI;
using Welletec.AU.Models.PatchInformationCollection;
using Welletec.AU.PluginConnector;

namespace Welletec.AU.ViewModels
{
    /// <summary>
    /// View model of the plug-in page, one for the process. Setting changes are written to the
    /// user's registry at once.
    /// </summary>
    public class PluginUserControlViewModel : ObservableObject
    {
        /// <summary>
        /// Used both as the starting ServerAddress and as the value seeded into the registry when
        /// ServerAddress or ServerAddreses is missing.
        /// </summary>
        private const string defaultserveraddress = "https://updates.example";

        /// <summary>
        /// The shared instance for the page; the constructor is still public, so other instances
        /// can be made.
        /// </summary>
        public static PluginUserControlViewModel ViewModel { get; } = new PluginUserControlViewModel();

        private PluginUserControl Parent;
        /// <summary>
        /// Null until GetSettings opens it; the setters use ?. so writes made before then are
        /// skipped.
        /// </summary>
        private RegistryKey AURegistryKey;

        public PluginUserControlViewModel()
        {
            CheckUpdatesCommand = new AsyncRelayCommand(CheckUpdates);
            DownloadCommand = new RelayCommand<PatchTransformInformation>(p => p.DownloadPatch());
            // A patch with no token source is left alone instead of failing.
            CancelDownloadCommand = new RelayCommand<PatchTransformInformation>(p => p.DownloadCancellationTokenSource?.Cancel());
            InstallCommand = new RelayCommand<PatchTransformInformation>(Install);
            OpenCommand = new RelayCommand<string>(path => { if (!string.IsNullOrEmpty(path)) Process.Start(path); });
        }

        public IAsyncRelayCommand CheckUpdatesCommand { get; }
        public IRelayCommand<PatchTransformInformation> DownloadCommand { get; }
        public IRelayCommand<PatchTransformInformation> CancelDownloadCommand { get; }
        public IRelayCommand<PatchTransformInformation> InstallCommand { get; }
        /// <summary>
        /// Opens a readme link or an install log.
        /// </summary>
        public IRelayCommand<string> OpenCommand { get; }

        private ObservableCollection<PatchTransformInformation> _ApplicablePatches = new ObservableCollection<PatchTransformInformation>();
        public ObservableCollection<PatchTransformInformation> ApplicablePatches
        {
            get { return _ApplicablePatches; }
            set { SetProperty(ref _ApplicablePatches, value); }
        }

        private UpdateState _State = UpdateState.NoAvailableUpdates;
        public UpdateState State
        {
            get { return _State; }
            set { SetProperty(ref _State, value); }
        }

        private bool _UserIsAdmin;
        public bool UserIsAdmin
        {
            get { return _UserIsAdmin; }
            set { SetProperty(ref _UserIsAdmin, value); }
        }

        private bool _IsInstallProgress;
        public bool IsInstallProgress
        {
            get { return _IsInstallProgress; }
            set
            {
                SetProperty(ref _IsInstallProgress, value);
                // Leaving install progress re-derives the state from the list: with one patch
                // InstallComplete and another DownloadComplete, the second is not installed yet,
                // so State becomes AvailableUpdates.
                State = value ? UpdateState.UpdateInProgress
                    : ApplicablePatches.Any(p => p.OperationStatus != PatchOperationStatus.InstallComplete) ? UpdateState.AvailableUpdates : UpdateState.NoAvailableUpdates;
            }
        }

        private string _HTTPLastError;
        public string HTTPLastError
        {
            get { return _HTTPLastError; }
            set
            {
                SetProperty(ref _HTTPLastError, value);
                // IsHTTPError is derived from this value, so its change is raised by hand.
                OnPropertyChanged(nameof(IsHTTPError));
            }
        }
        public bool IsHTTPError => !string.IsNullOrEmpty(HTTPLastError);

        private DateTime _LastUpdateTime;
        public DateTime LastUpdateTime
        {
            get { return _LastUpdateTime; }
            set
            {
                SetProperty(ref _LastUpdateTime, value);
                // The text is derived, so bindings to it must be told of each change.
                OnPropertyChanged(nameof(LastUpdateTimeText));
            }
        }
        /// <summary>
        /// Before the first check the time is default, so the text stays empty instead of showing
        /// year 1; "G" formats with the current culture.
        /// </summary>
        public string LastUpdateTimeText => LastUpdateTime == default ? "" : LastUpdateTime.ToString("G");

        private bool _IsFullAutomatic;
        /// <summary>
        /// When set, a check starts the downloads of the patches it finds.
        /// </summary>
        public bool IsFullAutomatic
        {
            get { return _IsFullAutomatic; }
            set
            {
                SetProperty(ref _IsFullAutomatic, value);
                // A bool is stored as its text "True" or "False", which Convert.ToBoolean in
                // GetSettings reads back.
                AURegistryKey?.SetValue("IsFullAutomatic", value);
            }
        }

        public ObservableCollection<string> ServerAddreses { get; } = new ObservableCollection<string>();

        private string _ServerAddress = defaultserveraddress;
        public string ServerAddress
        {
            get { return _ServerAddress; }
            set
            {
                SetProperty(ref _ServerAddress, value);
                // A null value changes the property but leaves the stored address as it was.
                if (value != null) AURegistryKey?.SetValue("ServerAddress", value);
            }
        }

        /// <summary>
        /// Called by the host once the page is built: reads the settings and the user's rights.
        /// </summary>
        public void Initialize(PluginUserControl Parent)
        {
            this.Parent = Parent;
            try
            {
                GetSettings();
                // Only reached when GetSettings succeeds; after a registry failure UserIsAdmin
                // stays false.
                UserIsAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception exc) { LogManager.GetCurrentClassLogger().Error(exc.Message + exc.StackTrace); }
        }

        /// <summary>
        /// HKCU\SOFTWARE\WELLETEC\Welletec.Services\AU: IsFullAutomatic, ServerAddress and the
        /// MultiString ServerAddreses, seeded when missing; then the suite's proxy.
        /// </summary>
        public void GetSettings()
        {
            // Opens the key writable and creates it when missing, so the seeding below always has
            // a key to write to.
            AURegistryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).CreateSubKey("SOFTWARE\\WELLETEC\\Welletec.Services\\AU", true);
            if (AURegistryKey.GetValue("IsFullAutomatic") == null) AURegistryKey.SetValue("IsFullAutomatic", "False");
            if (AURegistryKey.GetValue("ServerAddress") == null) AURegistryKey.SetValue("ServerAddress", defaultserveraddress);
            if (AURegistryKey.GetValue("ServerAddreses") == null) AURegistryKey.SetValue("ServerAddreses", new string[] { defaultserveraddress }, RegistryValueKind.MultiString);
            // Assigning through the property also writes the value back to the key, which now
            // holds it for certain.
            IsFullAutomatic = Convert.ToBoolean(AURegistryKey.GetValue("IsFullAutomatic", false));
            // The address is read before the list is refilled and assigned only after it, so the
            // selection can match an entry of the new list.
            string address = AURegistryKey.GetValue("ServerAddress").ToString();
            ServerAddreses.Clear();
            // The cast relies on the value being MultiString, as seeded above.
            foreach (var a in (string[])AURegistryKey.GetValue("ServerAddreses")) ServerAddreses.Add(a);
            ServerAddress = address;
            bool UseProxy = Convert.ToBoolean(ProxySettings.DefaultProxyKey.GetValue("UseProxy"));
            // ProxySettings.GetSettings returns null when UseProxy is off, so requests then go
            // without a proxy.
            HTTPCommands.Proxy = ProxySettings.GetSettings(UseProxy, ProxySettings.DefaultProxyKey);
        }

        /// <summary>
        /// Asks the server for the patches of the installed products and lists them; new ones
        /// are announced by a toast.
        /// </summary>
        private async Task CheckUpdates()
        {
            try
            {
                // Read on the UI thread so the background task works on a snapshot of the address.
                string address = ServerAddress;
                var patches = await Task.Run(() => MSIFunctions.GetApplicable(address, Commons.AgentID));
                // HTTPCommands keeps its last error statically; copying it here shows the outcome
                // of this check.
                HTTPLastError = HTTPCommands.HTTPLastError;
                ApplicablePatches = patches;
                LastUpdateTime = DateTime.Now;
                State = patches.Count > 0 ? UpdateState.AvailableUpdates : UpdateState.NoAvailableUpdates;
                // Only patches whose notification is not marked sent are counted for the toast.
                int fresh = patches.Count(p => !p.IsNotificationSended);
                if (fresh > 0)
                    Parent?.ShowMessage(Parent.DisplayName, $"Доступно обновлений: {fresh}", TimeSpan.FromSeconds(10), ToastNotificationType.Information, true);
                // Both never-started and partial downloads are (re)started; completed ones are
                // left alone.
                if (IsFullAutomatic)
                    foreach (var p in patches.Where(p => p.OperationStatus == PatchOperationStatus.DownloadNone || p.OperationStatus == PatchOperationStatus.DownloadPartialComplete))
                        p.DownloadPatch();
            }
            catch (Exception exc)
            {
                LogManager.GetCurrentClassLogger().Error(exc.Message + exc.StackTrace);
                // A failed check keeps the previous list, state and time and shows only the error.
                HTTPLastError = exc.Message;
            }
        }

        /// <summary>
        /// Only a complete download signed by the maker is installed.
        /// </summary>
        private void Install(PatchTransformInformation p)
        {
            // Any other status or signature result leaves the patch untouched without a message.
            if (p.OperationStatus == PatchOperationStatus.DownloadComplete && p.SignatuireStatus == PatchSignCheckStatus.SignatureOK)
                p.InstallPatch(Parent);
        }
    }
}
