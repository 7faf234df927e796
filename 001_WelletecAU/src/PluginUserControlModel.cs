/*
 * View model for the plugin control, exposing page visibility, install progress, HTTP error state,
 * applicable patches and update settings to data binding. Settings live in a per-user registry
 * key: GetSettings seeds missing values with defaults and loads them, and the IsFullAutomatic and
 * ServerAddress setters write each change back. Construction also configures the HTTP proxy and
 * checks whether the current Windows user is an administrator.
 */
using Welletec.AU.PluginConnector;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
namespace Welletec.AU
{
	public class PluginUserControlModel : System.ComponentModel.INotifyPropertyChanged
	{
		private const string defaultserveraddress = "https://updates.example";
#pragma warning disable 67
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
#pragma warning restore 67
		public bool UserIsAdmin
		{
			get { return userisadmin; }
			set
			{
				userisadmin = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(UserIsAdmin)));
			}
		}
		private bool userisadmin { get; set; } = false;
		public bool IsInstallProgress
		{
			get { return isinstallprogress; }
			set
			{
				isinstallprogress = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsInstallProgress)));
			}
		}
		private bool isinstallprogress { get; set; } = false;
		public Visibility PageSettingsVisibility
		{
			get { return pagesettingsvisibility; }
			set
			{
				pagesettingsvisibility = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PageSettingsVisibility)));
			}
		}
		private Visibility pagesettingsvisibility { get; set; } = Visibility.Collapsed;
		public Visibility PageAUVisibility
		{
			get { return pageauvisibility; }
			set
			{
				pageauvisibility = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PageAUVisibility)));
			}
		}
		private Visibility pageauvisibility { get; set; } = Visibility.Visible;
		public string LastUpdateTimeText { get; set; }
		private DateTime lastupdatetime { get; set; }
		public DateTime LastUpdateTime
		{
			get { return lastupdatetime; }
			set
			{
				lastupdatetime = value;
				// "G" gives the current culture's short date plus long time. Only the text
				// property is announced, not LastUpdateTime itself.
				LastUpdateTimeText = value.ToString("G");
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(LastUpdateTimeText)));
			}
		}
		public bool ApplicablePatchsExists { get; set; } = false;
		private ObservableCollection<PatchTransformInformation> applicablepatchs = new ObservableCollection<PatchTransformInformation>();
		public ObservableCollection<PatchTransformInformation> ApplicablePatchs
		{
			get { return applicablepatchs; }
			set
			{
				applicablepatchs = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ApplicablePatchs)));
				// The flag is recomputed only when the whole collection is replaced, not when
				// items are added to or removed from it.
				this.ApplicablePatchsExists = (this.applicablepatchs.Count > 0);
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ApplicablePatchsExists)));
			}
		}
		private bool ishttperror { get; set; } = false;
		public bool IsHTTPError
		{
			get { return ishttperror; }
			set
			{
				ishttperror = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsHTTPError)));
			}
		}
		private string httplasterror { get; set; } = null;
		public string HTTPLastError
		{
			get { return httplasterror; }
			set
			{
				httplasterror = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HTTPLastError)));
				// A null or empty message clears the error flag, and any text sets it.
				this.IsHTTPError = !string.IsNullOrEmpty(value);
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsHTTPError)));
			}
		}
		/// <summary>
		/// Opened writable under HKEY_CURRENT_USER, and created if missing, by the field
		/// initializer. This runs before the constructor body, so GetSettings and the setters can
		/// use the key.
		/// </summary>
		public RegistryKey AURegistryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).CreateSubKey("SOFTWARE\\WELLETEC\\Welletec.Services\\AU", true);
		private bool isfullautomatic { get; set; }
		public bool IsFullAutomatic
		{
			get { return isfullautomatic; }
			set
			{
				isfullautomatic = value;
				// A bool passed to SetValue is stored as the string "True" or "False", the same
				// form GetSettings seeds and reads back with Convert.ToBoolean.
				AURegistryKey.SetValue("IsFullAutomatic", value);
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsFullAutomatic)));
			}
		}
		private ObservableCollection<string> serveraddreses { get; set; } = new ObservableCollection<string>();
		public ObservableCollection<string> ServerAddreses
		{
			get { return serveraddreses; }
			set
			{
				serveraddreses = value;
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ServerAddreses)));
			}
		}
		private string serveraddress { get; set; }
		public string ServerAddress
		{
			get { return serveraddress; }
			set
			{
				serveraddress = value;
				AURegistryKey.SetValue("ServerAddress", value);
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ServerAddress)));
			}
		}
		private bool UseProxy { get; set; } = false;
		private PluginUserControl Parent;
		/// <summary>
		/// Parent must be stored before GetSettings, which selects the saved server in
		/// Parent.cbServers. If the role check throws, the error is logged and UserIsAdmin stays
		/// false.
		/// </summary>
		public PluginUserControlModel(PluginUserControl Parent)
		{
			this.Parent = Parent;
			GetSettings();

			try {
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(identity);
				UserIsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (Exception exc) { LogManager.GetCurrentClassLogger().Error(exc.Message + exc.StackTrace); }
		}
		/// <summary>
		/// Missing values are created first, so each of the three reads below finds one. Assigning
		/// through the public setters also writes the loaded values back to the registry.
		/// </summary>
		public void GetSettings()
		{
			if (AURegistryKey.GetValue("IsFullAutomatic") == null) AURegistryKey.SetValue("IsFullAutomatic", "False");
			if (AURegistryKey.GetValue("ServerAddress") == null) AURegistryKey.SetValue("ServerAddress", defaultserveraddress);
			if (AURegistryKey.GetValue("ServerAddreses") == null) AURegistryKey.SetValue("ServerAddreses", new string[] { defaultserveraddress }, RegistryValueKind.MultiString);
			// The stored value is a string such as "False", which Convert.ToBoolean parses to
			// false.
			IsFullAutomatic = Convert.ToBoolean(AURegistryKey.GetValue("IsFullAutomatic", false));
			ServerAddress = AURegistryKey.GetValue("ServerAddress").ToString();
			// The cast expects a MultiString value, which the seeding above creates with the
			// default address when absent.
			string[] addresses = (string[])AURegistryKey.GetValue("ServerAddreses");
			ServerAddreses.Clear();
			foreach (var a in addresses)
			{
				ServerAddreses.Add(a);
				// Compares with the address just loaded so the combo box shows the stored choice.
				// With no match, nothing is selected here.
				if (a.Equals(serveraddress)) Parent.cbServers.SelectedItem = a;
			}
			// Reads UseProxy from the separate proxy key; Convert.ToBoolean yields false for a
			// missing value. The resulting proxy settings go into the static HTTPCommands.Proxy.
			UseProxy = Convert.ToBoolean(Welletec.AU.PluginConnector.ProxySettings.DefaultProxyKey.GetValue("UseProxy"));
			HTTPCommands.Proxy = Welletec.AU.PluginConnector.ProxySettings.GetSettings(UseProxy, Welletec.AU.PluginConnector.ProxySettings.DefaultProxyKey);
		}
	}
}
