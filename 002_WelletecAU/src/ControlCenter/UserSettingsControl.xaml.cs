/*
 * A settings page that acts as a plugin: it exposes fixed metadata, returns itself as its UI,
 * copies the agent ID to the clipboard, and runs a connection test. Its model and data context are
 * created only in Initialize, so both button handlers rely on Initialize having run first. The
 * command methods and Terminate do nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Welletec.AU.PluginConnector;

namespace Welletec.AU.ControlCenter
{
    /// <summary>
    /// Логика взаимодействия для UserSettingsControl.xaml
    /// </summary>
    public partial class UserSettingsControl : UserControl, IPlugin
    {
        public string PluginID { get; set; } = "UserSettingsPlugin";
        public string DisplayName { get; set; } = "Мои настройки";
        public int DisplayIconCode { get; set; } = 0xe00c; //"\xe00c"
        public string Description { get; set; } = "Мои настройки";
        public string HelpLink { get; set; } = "settings.html";
        public string UpdateCommandDescription { get; set; } = Properties.Resources.Settings_UpdateCommandDescription;
        public string ExpressPanelCommandDescription { get; set; } = Properties.Resources.Settings_ExpressPanelCommandDescription;
        public string Command1Description { get; set; } = Properties.Resources.Settings_Command1Description;
        public string Command2Description { get; set; } = Properties.Resources.Settings_Command2Description;
        public string Command3Description { get; set; } = Properties.Resources.Settings_Command3Description;
        public string Command4Description { get; set; } = Properties.Resources.Settings_Command4Description;
        public string Command5Description { get; set; } = Properties.Resources.Settings_Command5Description;
        public UserSettingsControlModel Model = null;

        /// <summary>
        /// Builds only the visual tree; the data context is set later by Initialize.
        /// </summary>
        public UserSettingsControl()
        {
            InitializeComponent();
        }
        public event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;


        public UserControl GetPlugin()
        {
            return this;
        }

        private void btn_CopyAgentID_Click(object sender, RoutedEventArgs e)
        {
            // Throws if Initialize has not yet created Model.
            Clipboard.SetText(Model.AgentID);
        }
        private async void btn_CheckConnection_Click(object sender, RoutedEventArgs e)
        {
            bool status = false;
            string result = "";

            try
            {
                // The proxy is rebuilt from the current model settings before each test. A
                // FormatException raised while building it or connecting is reported with a fixed
                // message about invalid connection settings.
                HTTPCommands.Proxy = ProxySettings.GetSettings(Model.UseProxy, Model.ServiceRegistryKey);
                // Marks the status as connecting and shows a progress message before the slow part
                // starts.
                this.Dispatcher.Invoke(() => { Model.CheckConnectionStatus = true; });
                this.Dispatcher.Invoke(() => { Model.CheckConnectionText = "Подключаемся..."; });

                // The check runs on a pool thread after a one-second pause, so the UI stays
                // responsive. The status and result it sets are read after the await.
                await Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(1000);
                    // Success sets a fixed success message; failure takes the last error text
                    // recorded by HTTPCommands.
                    if (HTTPCommands.GetConnection("http://vendor.example", Model.AgentID))
                    {
                        status = true;
                        result = "Соединение установлено успешно.";
                    }
                    else
                    {
                        status = false;
                        result = HTTPCommands.HTTPLastError;
                    }
                });
            }
            catch (FormatException ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                status = false;
                result = "Неверные настройки подключения.";
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                status = false;
                result = ex.Message;
            }
            finally
            {
                // Always publishes the final status and message, whether the check succeeded,
                // failed or threw.
                this.Dispatcher.Invoke(() => { Model.CheckConnectionStatus = status; });
                this.Dispatcher.Invoke(() => { Model.CheckConnectionText = result; });
            }

        }
        public void Initialize()
        {
            // Must run before either button handler, since both read Model.
            Model = new UserSettingsControlModel();
            this.DataContext = Model;
        }
        public void UpdateCommand()
        {

        }

        public void ExpressPanelCommand()
        {

        }

        public void Command1()
        {

        }

        public void Command2()
        {

        }

        public void Command3()
        {

        }

        public void Command4()
        {

        }

        public void Command5()
        {

        }
        public void Terminate()
        {

        }
    }
}
