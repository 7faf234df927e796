using System;
using System.Windows.Controls;

namespace Welletec.AU.PluginConnector
{
    /// <summary>
    /// The contract between the ControlCenter and a plug-in: a UserControl that describes itself,
    /// answers the panel commands and raises toast notifications.
    /// </summary>
    public interface IPlugin
    {
        string DisplayName { get; set; }
        /// <summary>
        /// A character code of the symbol font shown as the plug-in's icon.
        /// </summary>
        int DisplayIconCode { get; set; }
        string Description { get; set; }
        string PluginID { get; set; }
        string HelpLink { get; set; }
        string UpdateCommandDescription { get; set; }
        string ExpressPanelCommandDescription { get; set; }
        string Command1Description { get; set; }
        string Command2Description { get; set; }
        string Command3Description { get; set; }
        string Command4Description { get; set; }
        string Command5Description { get; set; }

        event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;

        void Initialize();
        void UpdateCommand();
        void ExpressPanelCommand();
        void Command1();
        void Command2();
        void Command3();
        void Command4();
        void Command5();
        void Terminate();
        UserControl GetPlugin();
    }
}
