/*
 * Code-behind for a proxy settings control: it creates a SettingsProxyModel bound to itself and
 * makes it the data context, copies the typed password into the model, and shows the password only
 * while the left button is held on the show control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace Welletec.AU.ControlCenter
{  
    /// <summary>
    /// Логика взаимодействия для SettingsProxy.xaml
    /// </summary>
    public partial class SettingsProxy : UserControl
    {
        public SettingsProxyModel Model = null;
        public SettingsProxy()
        {
            InitializeComponent();
            Model = new SettingsProxyModel(this);
            this.DataContext = Model;
        }


        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Guards against PasswordChanged firing during InitializeComponent, before Model is
            // assigned.
            if (Model != null)
                Model.Password = PasswordBox.Password;
        }

        private void ShowPassword_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Model.PasswordVisible = true;
        }

        private void ShowPassword_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Model.PasswordVisible = false;
        }
    }
}
