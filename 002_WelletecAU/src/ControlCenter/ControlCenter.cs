/*
 * Two view models back settings screens. Every property setter raises PropertyChanged, and most
 * setters also write the new value straight to a registry key, so editing a bound field saves it
 * at once. SettingsProxyModel opens or creates a per-user proxy key and, from its constructor,
 * reloads each stored value through the public setters, which writes the same values back while
 * raising change events. Its password is stored DPAPI-encrypted and copied into the parent's
 * PasswordBox. UserSettingsControlModel loads name, organisation, email and a proxy flag from
 * ProxySettings.DefaultProxyKey and reads AgentID from a LocalMachine key without writing it.
 */
using Welletec.AU.PluginConnector;
using System;
using System.ComponentModel;
using System.Runtime.Serialization.Formatters.Binary;
using System.Timers;
using System.Windows;
using System.Windows.Forms;

namespace Welletec.AU.ControlCenter
{
    /// <summary>
    /// Proxy settings model whose persisted properties mirror values under the per-user Proxy key.
    /// </summary>
    public class SettingsProxyModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsPluginMode
        {
            get => ispluginmode;
            set
            {
                ispluginmode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPluginMode)));
            }
        }


        /// <summary>
        /// Defaults to true and is never saved to or read from the registry.
        /// </summary>
        private bool ispluginmode { get; set; } = true;
        private bool isuseglobalsettings { get; set; }
        /// <summary>
        /// Включить использование настроек из реестра
        /// </summary>
        public bool IsUseGlobalSettings
        {
            get => isuseglobalsettings;
            set
            {
                isuseglobalsettings = value;
                // A bool is stored as its string form ("True" or "False"), which GetSettings turns
                // back into a bool with Convert.ToBoolean.
                auproxyregistrykey?.SetValue(nameof(IsUseGlobalSettings), value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUseGlobalSettings)));
            }
        }

        private string address { get; set; }
        public string Address
        {
            get => address;
            set
            {
                address = value;
                auproxyregistrykey?.SetValue(nameof(Address), value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Address)));
            }
        }

        private string port { get; set; }
        public string Port
        {
            get => port;
            set
            {
                port = value;
                auproxyregistrykey?.SetValue(nameof(Port), value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Port)));
            }
        }

        private bool isusecredentials { get; set; }
        public bool IsUseCredentials
        {
            get => isusecredentials;
            set
            {
                isusecredentials = value;
                auproxyregistrykey?.SetValue(nameof(IsUseCredentials), value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUseCredentials)));
            }
        }

        private string username { get; set; }
        public string UserName
        {
            get => username;
            set
            {
                username = value;
                auproxyregistrykey?.SetValue(nameof(UserName), value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName)));
            }
        }

        private string password { get; set; }
        public string Password
        {
            get => password;
            set
            {
                password = value;
                // Only the encrypted form reaches the registry; the field keeps the plain text for
                // the PasswordBox and bindings.
                auproxyregistrykey?.SetValue(nameof(Password), DPAPI.Encrypt(DPAPI.KeyType.LocalMachine, value));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Password)));
            }
        }

        /// <summary>
        /// View state only; it is not persisted.
        /// </summary>
        private bool passwordvisible { get; set; } = false;
        public bool PasswordVisible
        {
            get => passwordvisible;
            set
            {
                passwordvisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PasswordVisible)));
            }
        }

        /// <summary>
        /// Used by GetSettings to push the decrypted password into the parent's PasswordBox.
        /// </summary>
        private SettingsProxy Parent { get; set; }

        /// <summary>
        /// Property initializers run before the constructor body, so the key is open before
        /// GetSettings reads it. CreateSubKey opens the key if it exists and creates it otherwise.
        /// </summary>
        Microsoft.Win32.RegistryKey auproxyregistrykey { get; set; } = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default).CreateSubKey(@"SOFTWARE\WELLETEC\Welletec.Services\Proxy", true);

        /// <summary>
        /// Parent must be assigned before GetSettings, because GetSettings dereferences it on its
        /// last line.
        /// </summary>
        public SettingsProxyModel(SettingsProxy Parent)
        {
            this.Parent = Parent;
            GetSettings();
        }

        /// <summary>
        /// Each value goes through its public setter, so loading also writes it back and raises
        /// PropertyChanged. Missing values fall back to defaults: for example, an absent Port reads
        /// as "0" and an absent flag as "False", which gives false.
        /// </summary>
        public void GetSettings()
        {
            IsUseGlobalSettings = Convert.ToBoolean(auproxyregistrykey.GetValue(nameof(IsUseGlobalSettings), bool.FalseString));
            Address = auproxyregistrykey.GetValue(nameof(Address), "").ToString();
            Port = auproxyregistrykey.GetValue(nameof(Port), (0).ToString()).ToString();
            IsUseCredentials = Convert.ToBoolean(auproxyregistrykey.GetValue(nameof(IsUseCredentials), bool.FalseString));
            UserName = auproxyregistrykey.GetValue(nameof(UserName), "").ToString();
            // Any exception from decryption is swallowed, leaving Password at its previous value
            // (null on first load). A successful load re-encrypts the value and writes it back
            // through the setter.
            try
            {
                Password = DPAPI.Decrypt( auproxyregistrykey.GetValue(nameof(Password),"").ToString());
            }
            catch{}
            // WPF's PasswordBox.Password is not a dependency property and cannot be bound, so it
            // is set here by hand.
            Parent.PasswordBox.Password = Password;
        }


    }

    /// <summary>
    /// User details model; Name, Organisation, Email and UseProxy are saved to ServiceRegistryKey
    /// on every set.
    /// </summary>
    public class UserSettingsControlModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Filled once by the constructor from the LocalMachine key and never written back.
        /// </summary>
        private string agentid { get; set; }
        public string AgentID
        {
            get => agentid;
            set
            {
                agentid = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AgentID)));
            }
        }

        private string name { get; set; }
        public string Name
        {
            get => name;
            set
            {
                name = value;
                ServiceRegistryKey.SetValue(nameof(Name), value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            }
        }


        private string organisation { get; set; }
        public string Organisation
        {
            get => organisation;
            set
            {
                organisation = value;
                ServiceRegistryKey.SetValue(nameof(Organisation), value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Organisation)));
            }
        }

        /// <summary>
        /// Set only by the Email setter from the MailAddress check.
        /// </summary>
        private bool emailvalid { get; set; }
        public bool EmailValid
        {
            get => emailvalid;
            set
            {
                emailvalid = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EmailValid)));
            }
        }

        private string email { get; set; }
        public string Email
        {
            get => email;
            set
            {
                email = value;
                // MailAddress throws on null, empty or malformed input. Only the outcome is kept,
                // and EmailValid changes before Email is announced.
                try
                {
                    new System.Net.Mail.MailAddress(value);
                    EmailValid = true;
                }
                catch
                {
                    EmailValid = false;
                }
                // The address is saved whether or not it passed the check.
                ServiceRegistryKey.SetValue(nameof(Email), value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Email)));
            }
        }

        private bool useproxy { get; set; } = false;
        public bool UseProxy
        {
            get => useproxy;
            set
            {
                useproxy = value;
                ServiceRegistryKey.SetValue(nameof(UseProxy), value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseProxy)));
            }
        }

        /// <summary>
        /// CheckConnectionStatus and CheckConnectionText are in-memory view state and are never
        /// persisted.
        /// </summary>
        private bool checkconnectionstatus { get; set; }
        public bool CheckConnectionStatus
        {
            get => checkconnectionstatus;
            set
            {
                checkconnectionstatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckConnectionStatus)));
            }
        }

        private string checkconnectiontext { get; set; }
        public string CheckConnectionText
        {
            get => checkconnectiontext;
            set
            {
                checkconnectiontext = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckConnectionText)));
            }
        }

        /// <summary>
        /// This initializer runs before the constructor, which reads from this key straight away.
        /// </summary>
        public Microsoft.Win32.RegistryKey ServiceRegistryKey { get; set; } = ProxySettings.DefaultProxyKey;

        public UserSettingsControlModel() 
        {
            // A value not yet saved reads as an empty string.
            Name = ServiceRegistryKey.GetValue(nameof(Name), "").ToString();
            Organisation = ServiceRegistryKey.GetValue(nameof(Organisation), "").ToString();
            Email = ServiceRegistryKey.GetValue(nameof(Email), "").ToString();
            // GetValue with no default returns null for a missing value, and
            // Convert.ToBoolean(null) gives false; a stored "True" gives true.
            UseProxy = Convert.ToBoolean(ServiceRegistryKey.GetValue(nameof(UseProxy)));
            // The key is opened read-only. The null-conditional chain leaves AgentID null if the
            // subkey or the AgentSupervisor value is missing.
            AgentID = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default)?.OpenSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0", false)?.GetValue("AgentSupervisor")?.ToString();

        }
    }
}
