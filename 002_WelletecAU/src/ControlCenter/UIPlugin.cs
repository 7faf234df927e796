using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace Welletec.AU.ControlCenter
{
    /// <summary>
    /// A switched-on plug-in as the main window and the launcher show it; UC is the control that
    /// IPlugin.GetPlugin() returned.
    /// </summary>
    public class UIPlugin : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string PluginID { get; set; }
        public string DisplayName { get; set; }
        public string DisplayIconSymbol { get; set; }
        public string Description { get; set; }
        public UserControl UC { get; set; }
        public string UpdateCommandDescription { get; set; }
        public string ExpressPanelCommandDescription { get; set; }
        public string Command3Description { get; set; }
        public string Command4Description { get; set; }
        public string Command5Description { get; set; }

        private bool newnotification;
        /// <summary>
        /// Set when a toast of this plug-in is shown, cleared when the plug-in is opened.
        /// </summary>
        public bool NewNotification
        {
            get => newnotification;
            set
            {
                newnotification = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewNotification)));
            }
        }
    }

    /// <summary>
    /// An entry of the plug-in list: Plugin is null while the plug-in is switched off.
    /// </summary>
    public class UIPluginContainer : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string PluginID { get; set; }
        public string DisplayName { get; set; }
        public string DisplayIconSymbol { get; set; }
        /// <summary>
        /// The type of the plug-in's control, written to its .off marker so it can be built again.
        /// </summary>
        public Type PluginType { get; set; }
        public bool IsUnswitchable { get; set; }
        public bool Enabled { get; set; } = true;

        private UIPlugin plugin;
        public UIPlugin Plugin
        {
            get => plugin;
            set
            {
                plugin = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Plugin)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(On)));
            }
        }

        public bool On => Plugin != null;
    }
}
