/*
 * Shows the program's about page as a WPF user control that is exported through MEF as an IPlugin,
 * with its host-facing values set as property initializers. Initialize creates an
 * AboutControlModel and makes it the DataContext, so the user-manual handler depends on Initialize
 * having run first. The update, express-panel, numbered command and Terminate methods have empty
 * bodies. The copy button puts the static UserGuid on the clipboard and shows a two-second
 * confirmation.
 */
using Welletec.AU.PluginConnector;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading.Tasks;

namespace Welletec.AU.ControlCenter
{
    /// <summary>
    /// Interaction logic for AboutControl.xaml
    /// </summary>
    [Export(typeof(IPlugin))]
    public partial class AboutControl : UserControl, IPlugin
    {
		#region IPlugin members

        public string PluginID { get; set; } = "AUAbout";

        public string DisplayName { get; set; } = "О программе";

        public int DisplayIconCode { get; set; } = 0xE006;

        public string Description { get; set; } = "О программе";

        public string HelpLink { get; set; } = "vvedenie.html";

        public event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;

        public string UpdateCommandDescription { get; set; } = Properties.Resources.About_UpdateCommandDescription;

        public string ExpressPanelCommandDescription { get; set; } = Properties.Resources.About_ExpressPanelCommandDescription;

        public string Command1Description { get; set; } = Properties.Resources.About_Command1Description;

        public string Command2Description { get; set; } = Properties.Resources.About_Command2Description;

        public string Command3Description { get; set; } = Properties.Resources.About_Command3Description;

        public string Command4Description { get; set; } = Properties.Resources.About_Command4Description;

        public string Command5Description { get; set; } = Properties.Resources.About_Command5Description;

        // A reference to the model which is the source of the view
        public AboutControlModel Model;

        public UserControl GetPlugin() => this;
        #endregion

        public AboutControl()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Starts a process with the model's UserManualUrl as FileName; Model is assigned only in
        /// Initialize.
        /// </summary>
        private void ReadUserManual_Click(object sender, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo { FileName = Model.UserManualUrl });

        /// <summary>
        /// Takes the address from the clicked Hyperlink's NavigateUri, so this handler only suits a
        /// Hyperlink sender that has a NavigateUri set.
        /// </summary>
        private void GARVANEXSite_Click(object sender, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo { FileName = ((Hyperlink)sender).NavigateUri.AbsoluteUri }); 

        public void Initialize()
        {
            // Each call replaces the model with a new instance and rebinds the view to it.
            Model = new AboutControlModel();
            DataContext = Model;
        }

        public void UpdateCommand()
		{ }

        public void ExpressPanelCommand()
		{ }

        public void Command1()
		{ }

        public void Command2()
		{ }

        public void Command3()
		{ }

        public void Command4()
		{ }

        public void Command5()
		{ }

        public void Terminate()
		{ }
        public async void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // A null UserGuid is copied as an empty string.
            Clipboard.SetText(AboutControlModel.UserGuid == null ? "" : AboutControlModel.UserGuid);
            // The current look is saved first so it can be put back after the delay.
            Brush originalBackground = CopyButton.Background;
            string originalText = ((TextBlock)CopyButton.Content).Text;

            CopyButton.Background = Brushes.LightGray;
            ((TextBlock)CopyButton.Content).Text = "Скопировано";
            // Disabling the button stops a second click during the delay from saving the temporary
            // text and gray background as the originals.
            CopyButton.IsEnabled = false;

            // The await resumes on the UI thread, so the restore lines below can still touch the
            // button.
            await Task.Delay(2000);

            CopyButton.Background = originalBackground;
            ((TextBlock)CopyButton.Content).Text = originalText;
            CopyButton.IsEnabled = true;
        }
    }
}
