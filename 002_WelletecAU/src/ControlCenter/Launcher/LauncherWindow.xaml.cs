/*
 * Code-behind for a launcher panel placed against the right edge of the work area, which slides
 * and fades in when loaded and closes as soon as it loses activation. Its buttons start a product,
 * open a product's folder in Explorer with the file selected, toggle favorites, bring the main
 * application window forward or run a plugin's express-panel command. The isClosing flag is shared
 * state: the Closing handler sets it, and OnDeactivated and the fade-out completion read it so a
 * window already closing is neither closed again nor hidden. The show and hide animations each
 * build a fresh TranslateTransform on DisplayContainer.
 */
using Welletec.AU.ControlCenter.Properties;
using Welletec.AU.PluginConnector;
using Welletec.AU.ProductDiagnostic;
using NLog;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

namespace Welletec.AU.ControlCenter.Launcher
{
    /// <summary>
    /// Interaction logic for LauncherWindow.xaml
    /// </summary>
    public partial class LauncherWindow : Window
    {
        /// <summary>
        /// Remains null when the parameterless constructor is used, so DataContext is null in that
        /// case.
        /// </summary>
        public LauncherModel Model;
        public bool IsDeactivated = false;
        public int LastDeactivationTick;
        private bool isClosing = false;
        private TimeSpan animationTime = TimeSpan.FromSeconds(0.1);
        private int fps = 120;
        public LauncherWindow()
        {
            InitializeComponent();
            // Places the window 10 units in from the right edge of the work area, e.g. a 1920-wide
            // work area and a 400-wide window give Left = 1510; only Left and Height are set, Top
            // comes from the XAML.
            this.Left = SystemParameters.WorkArea.Width - this.Width - 10;
            this.Height = SystemParameters.WorkArea.Height - 10;
            DataContext = Model;
        }
        public LauncherWindow(WelletecProductsInfo ProductModel, IEnumerable<UIPlugin> Plugins)
        {
            InitializeComponent();
            this.Left = SystemParameters.WorkArea.Width - this.Width - 10;
            this.Height = SystemParameters.WorkArea.Height - 10;
            // Model is created before DataContext is assigned, so bindings see the product and
            // plugin data from the start.
            this.Model = new LauncherModel(ProductModel, Plugins);
            DataContext = Model;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The HwndSource exists only once the native window has been created, so switching
            // this window to software rendering is done here, before the base call.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
                source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            base.OnSourceInitialized(e);
        }
        public void ShowWindow()
        {
            try
            {
                try
                {
                    this.Visibility = Visibility.Visible;
                }
                catch(Exception e){
                    LogManager.GetCurrentClassLogger().Error(e.Message + e.StackTrace);
                }
                Topmost = true;
                // Both animations last animationTime (0.1 s): opacity goes from 0 to 1 while the
                // content's X offset runs from the full rendered width down to 0, so it slides in
                // from the right.
                var opacityanimation = new System.Windows.Media.Animation.DoubleAnimation(0, 1, new Duration(animationTime));
                var leftanimation = new System.Windows.Media.Animation.DoubleAnimation { From = RenderSize.Width, To = 0, Duration = new Duration(animationTime) };
                // A new transform is assigned so that any earlier slide animation on the old
                // transform does not carry over.
                DisplayContainer.RenderTransform = new System.Windows.Media.TranslateTransform();
                ((System.Windows.Media.TranslateTransform)DisplayContainer.RenderTransform).BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, leftanimation);
                DisplayContainer.BeginAnimation(OpacityProperty, opacityanimation);
                this.Activate();
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error(e.Message + e.StackTrace);
            }
        }

        public void HideWindow()
        {
            try
            {
                // Mirror of ShowWindow: X goes from 0 to the rendered width and opacity from 1 to
                // 0.
                DisplayContainer.RenderTransform = new System.Windows.Media.TranslateTransform();
                var opacityanimation = new System.Windows.Media.Animation.DoubleAnimation(1, 0, new Duration(animationTime));
                // Once faded out, the window is hidden so it no longer takes the mouse.
                opacityanimation.Completed += Opacityanimation_Completed;
                var leftanimation = new System.Windows.Media.Animation.DoubleAnimation { From = 0, To = RenderSize.Width, Duration = new Duration(animationTime)};
                ((System.Windows.Media.TranslateTransform)DisplayContainer.RenderTransform).BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, leftanimation);
                DisplayContainer.BeginAnimation(OpacityProperty, opacityanimation);
                // Topmost is cleared through the dispatcher so it is reset after the current work
                // has been processed rather than in the middle of starting the animations.
                Dispatcher.BeginInvoke(new Action(() => { Topmost = false; }));
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error(e.Message + e.StackTrace);
            }
        }
        private void Opacityanimation_Completed(object sender, EventArgs e)
        {
            try
            {
                // A window that lost activation meanwhile has closed and is left as it is.
                if (!isClosing)
                    this.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
            }
        }
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the button's DataContext is not a WelletecProductInfo, prod is null and the
                // call throws; the catch below logs it.
                var prod = ((dynamic)sender).DataContext as WelletecProductInfo;
                prod.ShellExecute();
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
            }

        }

        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // dynamic is used so that any DataContext with a ShowPath method works; a missing
                // method or null path ends up in the log.
                var prod = ((dynamic)sender).DataContext;
                OpenFolderAndSelectFile(prod.ShowPath());
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
            }
        }
        
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr ILCreateFromPathW(string pszPath);

        [DllImport("shell32.dll")]
        static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, int cild, IntPtr apidl, int dwFlags);

        [DllImport("shell32.dll")]
        static extern void ILFree(IntPtr pidl);
        /// <summary>
        /// Turns the path into a shell item ID list, asks the shell to open its containing folder
        /// with that item selected (no child array, so the list itself is the target), then frees
        /// the list.
        /// </summary>
        public static void OpenFolderAndSelectFile(string filePath)
        {
            if (filePath == null) throw new ArgumentNullException("filePath");
            IntPtr pidl = ILCreateFromPathW(filePath);
            SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0);
            ILFree(pidl);
        }
        private void Star_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var prod = (sender as FrameworkElement).DataContext as WelletecProductInfo;
                prod.IsFavorite = !prod.IsFavorite;

                // First throws when no product in the full list equals the clicked one; that
                // exception is caught and logged.
                var listed = Model.ProductModel.Products.First(c => c.Equals(prod));

                listed.IsFavorite = prod.IsFavorite;

                if (prod.IsFavorite)
                {
                    Model.ProductModel.FavoriteProducts.Add(prod);
                }
                else
                {
                    Model.ProductModel.FavoriteProducts.Remove(prod);
                }
                // Replaces the favorites collection with a new one sorted by Name instead of
                // reordering the existing one in place.
                Model.ProductModel.FavoriteProducts = new System.Collections.ObjectModel.ObservableCollection<WelletecProductInfo>(Model.ProductModel.FavoriteProducts.OrderBy(c => c.Name));
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
            }

        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OpenApp_btn_Click(object sender, RoutedEventArgs e)
        {
            // A hidden or minimized main window is made visible, shown in the taskbar and
            // restored; a window that is already visible only gets the brief Topmost toggle below,
            // which raises it in front of other windows without leaving it on top.
            if (Application.Current.MainWindow.WindowState == WindowState.Minimized || Application.Current.MainWindow.Visibility != Visibility.Visible)
            {
                Application.Current.MainWindow.Topmost = true;
                try
                {
                    Application.Current.MainWindow.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                }
                Application.Current.MainWindow.ShowInTaskbar = true;
                if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                {
                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                }
                Dispatcher.BeginInvoke(new Action(() => { Application.Current.MainWindow.Topmost = false; }));
            }
            else
            {
                Application.Current.MainWindow.Topmost = true;
                Dispatcher.BeginInvoke(new Action(() => { Application.Current.MainWindow.Topmost = false; }));
            }
            // The launcher slides away once the main window has been brought forward.
            HideWindow();
        }

        private void lwnd_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ShowWindow();
        }

        /// <summary>
        /// Handles Closing: a window that is already closing is not closed again when it loses
        /// activation.
        /// </summary>
        private void lwnd_Closing(object sender, EventArgs e)
        {
            isClosing = true;
        }
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // Records when deactivation happened in Environment.TickCount milliseconds, a value
            // that wraps around after roughly 24.9 days.
            LastDeactivationTick = Environment.TickCount;
            IsDeactivated = true;
            // Losing focus closes the launcher unless the Closing handler has already run.
            if (!isClosing)
                Close();
        }

        private void Plugin_Click(object sender, RoutedEventArgs e)
        {
            // Both casts throw if the DataContext is not a UIPlugin or its UC is not an IPlugin,
            // and unlike the other handlers this one has no catch.
            UIPlugin plugin = (UIPlugin)((FrameworkElement)sender).DataContext;
            ((IPlugin)plugin.UC).ExpressPanelCommand();
            HideWindow();
        }
    }
}
