using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition.Registration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Welletec.AU.ControlCenter.ViewModel;
using Welletec.AU.PluginConnector;

namespace Welletec.AU.ControlCenter
{
    /// <summary>
    /// The main window: the plug-in list and the selected plug-in's view. Closing only hides it;
    /// the program lives in the tray.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static NotifyIconManager NotifyIconManager { get; set; }
        public System.Windows.Forms.NotifyIcon notifyIcon;
        public MainWindowModel Model { get; } = new MainWindowModel();

        public MainWindow()
        {
            InitializeComponent();
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            NotifyIconManager = new NotifyIconManager(notifyIcon);
            UIPluginsList.ItemsSource = App.PluginManager.Plugins;
            // The Start plug-in reads Model.ProductModel from Application.Current.MainWindow in its
            // Initialize, so the plug-ins are registered once this window is the main window.
            Application.Current.MainWindow = this;
            foreach (var plugin in FindPlugins())
            {
                try
                {
                    // The built-in plug-ins of this assembly cannot be switched off.
                    App.PluginManager.Add(plugin, OnShowToastNotification, plugin.GetType().Assembly == typeof(MainWindow).Assembly);
                    // A switched-off plug-in is listed without its instance, which is stopped.
                    if (App.PluginManager.Exists(plugin))
                        plugin.Terminate();
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                }
            }
            UIPluginsList.SelectedIndex = 0;
            Loaded += async (s, e) =>
            {
                try
                {
                    await Task.Run(() => Model.ProductModel.Refresh());
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                }
            };
        }

        /// <summary>
        /// The plug-ins are found with MEF: this assembly's built-in ones and every *.dll directly
        /// in a Plugins\&lt;folder&gt;\ beside the program. A type implementing IPlugin is taken
        /// whether or not it carries [Export(typeof(IPlugin))]. A folder whose plug-ins fail to
        /// load is logged and left out.
        /// </summary>
        private static List<IPlugin> FindPlugins()
        {
            var conventions = new RegistrationBuilder();
            conventions.ForTypesDerivedFrom<IPlugin>().Export<IPlugin>();
            var folders = new List<string> { null };
            var plgdir = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Plugins"));
            if (plgdir.Exists)
            {
                folders.AddRange(plgdir.GetDirectories().Select(dir => dir.FullName));
            }
            var plugins = new List<IPlugin>();
            foreach (var folder in folders)
            {
                try
                {
                    ComposablePartCatalog catalog = folder == null
                        ? new AssemblyCatalog(typeof(MainWindow).Assembly, conventions)
                        : (ComposablePartCatalog)new DirectoryCatalog(folder, "*.dll", conventions);
                    plugins.AddRange(new CompositionContainer(catalog).GetExportedValues<IPlugin>());
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                }
            }
            return plugins;
        }

        /// <summary>
        /// A plug-in's toast goes to the notification queue, which shows it as a tray balloon.
        /// </summary>
        private void OnShowToastNotification(object sender, ToastNotificationEventArgs e)
        {
            App.NotificationQueue.Enqueue(new ToastNotificationObject { PluginObject = sender, Args = e });
        }

        /// <summary>
        /// Shows the window from the tray and opens the plug-in of the last toast, if there is one.
        /// </summary>
        public void OpenMainWindow(object sender, EventArgs e)
        {
            Visibility = Visibility.Visible;
            ShowInTaskbar = true;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            var container = App.PluginManager[App.CurrentPluginID];
            if (container != null)
            {
                UIPluginsList.SelectedItem = container;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Visibility = Visibility.Hidden;
            ShowInTaskbar = false;
        }

        private void UIPluginsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((UIPluginsList.SelectedItem as UIPluginContainer)?.Plugin is UIPlugin plugin)
            {
                plugin.NewNotification = false;
            }
        }

        /// <summary>
        /// The selected plug-in's update command; its control is the plug-in itself.
        /// </summary>
        private void UpdateCommand_Click(object sender, RoutedEventArgs e) =>
            ((UIPluginsList.SelectedItem as UIPluginContainer)?.Plugin?.UC as IPlugin)?.UpdateCommand();

        private void PluginSwitch_Click(object sender, RoutedEventArgs e)
        {
            var container = (UIPluginContainer)((FrameworkElement)sender).DataContext;
            if (container.On)
            {
                App.PluginManager.Off(container.PluginID);
            }
            else
            {
                App.PluginManager.On(container.PluginID, OnShowToastNotification);
            }
        }
    }
}
