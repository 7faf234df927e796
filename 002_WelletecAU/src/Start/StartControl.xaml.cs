/*
 * Implements the Start plugin page, a product launcher bound to the main window's shared product
 * model. Initialize must run before the buttons are used: it takes the model from the main window
 * and makes it the DataContext. The click handlers then read Model and the DataContext of the
 * clicked element. They launch a product, open its folder with the file selected through shell32,
 * toggle favourites, switch the product group and refresh the list. Their failures are logged and
 * raised as toast events for the host through ShowMessage.
 */
using Welletec.AU.ControlCenter;
using Welletec.AU.PluginConnector;
using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Welletec.AU.Start
{
    /// <summary>
    /// Interaction logic for StartControl.xaml
    /// </summary>
    public partial class StartControl : UserControl, IPlugin, INotifyPropertyChanged
    {
        /// <summary>
        /// This logger is shared by all instances and used by every handler's catch block before a
        /// toast is raised.
        /// </summary>
        public static NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// With no subscriber, ShowMessage does nothing, so errors then reach only the log.
        /// </summary>
        public event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;

        #region INPC
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region properties

        private Welletec.AU.ProductDiagnostic.WelletecProductsInfo model;
        /// <summary>
        /// The setter raises PropertyChanged for Model. Star_Click, CurrentApplication_Click and
        /// the refresh path all dereference Model, so they throw until Initialize has set it.
        /// </summary>
        public Welletec.AU.ProductDiagnostic.WelletecProductsInfo Model
        {
            get
            {
                return model;
            }
            set
            {
                model = value;
                NotifyPropertyChanged("Model");
            }
        }

        #endregion

        #region IPlugin
        /// <summary>
        /// Returns this instance itself, so the host displays the same control object it holds as
        /// the plugin.
        /// </summary>
        public System.Windows.Controls.UserControl GetPlugin()
        {
            return this;
        }

        public string DisplayName { get; set; } = "Старт";

        public string Description { get; set; } = "Старт";

        public string PluginID { get; set; } = "StartPlugin";
        #endregion

        public string HelpLink { get; set; } = "start.html";

        public int DisplayIconCode { get; set; } = 0xe019;

        /// <summary>
        /// These command descriptions come from the localized resources and are read when the
        /// control is constructed.
        /// </summary>
        public string UpdateCommandDescription { get; set; } = Welletec.AU.ControlCenter.Properties.Resources.Start_UpdateCommandDescription;
        public string ExpressPanelCommandDescription { get; set; } = Welletec.AU.ControlCenter.Properties.Resources.Start_ExpressPanelCommandDescription;
        public string Command1Description { get; set; } = Welletec.AU.ControlCenter.Properties.Resources.Start_Command1Description;
        public string Command2Description { get; set; } = Welletec.AU.ControlCenter.Properties.Resources.Start_Command2Description;
        public string Command3Description { get; set; } = Welletec.AU.ControlCenter.Properties.Resources.Start_Command3Description;
        public string Command4Description { get; set; } = Welletec.AU.ControlCenter.Properties.Resources.Start_Command4Description;
        public string Command5Description { get; set; } = Welletec.AU.ControlCenter.Properties.Resources.Start_Command5Description;

        public StartControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wraps the arguments with this plugin's ID so the host can tell which page raised the
        /// toast.
        /// </summary>
        public void ShowMessage(string Title, string Message, TimeSpan ExpirationTime, ToastNotificationType Type)
        {
            OnShowToastNotification?.Invoke(this, new ToastNotificationEventArgs(PluginID, Title, Message, ExpirationTime, Type));
        }

        #region start and folder

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sender is typed dynamic, so a sender without a DataContext fails at run
                // time. A DataContext that is not a product gives null, and ShellExecute then
                // throws. Both cases end in the catch.
                AU.ProductDiagnostic.WelletecProductInfo prod = (sender as dynamic).DataContext as AU.ProductDiagnostic.WelletecProductInfo;
                prod.ShellExecute();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
                ShowMessage(DisplayName, ex.Message, TimeSpan.FromSeconds(10), ToastNotificationType.Error);
            }
        }

        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ShowPath is bound dynamically on the clicked item's DataContext, and its result
                // goes to the shell helper below. A null result raises ArgumentNullException,
                // which lands in the catch.
                OpenFolderAndSelectFile((sender as dynamic).DataContext.ShowPath());
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
                ShowMessage("Старт", ex.Message, TimeSpan.FromSeconds(10), ToastNotificationType.Error);
            }
        }


        [DllImport("shell32.dll", EntryPoint = "ILCreateFromPathW", CharSet = CharSet.Unicode)]
        private static extern IntPtr ILCreateFromPathW(string pszPath);

        [DllImport("shell32.dll", EntryPoint = "SHOpenFolderAndSelectItems")]
        private static extern int SHOpenFolderAndSelectItems(
            IntPtr pidlFolder,
            int cild,
            IntPtr apidl,
            int dwFlags
        );

        [DllImport("shell32.dll", EntryPoint = "ILFree")]
        private static extern void ILFree(IntPtr pidl);

        /// <summary>
        /// Converts the path into a shell item ID list and asks the shell to open the folder
        /// containing it with that item selected. Passing no child items means the list itself is
        /// the selection. The list is freed after the call has used it.
        /// </summary>
        public static void OpenFolderAndSelectFile(string filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");

            IntPtr nativeFile = ILCreateFromPathW(filePath);

            SHOpenFolderAndSelectItems(nativeFile, 0, IntPtr.Zero, 0);
            ILFree(nativeFile);
        }


        #endregion

        #region star

        private void Star_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var prod = (sender as FrameworkElement).DataContext as AU.ProductDiagnostic.WelletecProductInfo;
                prod.IsFavorite = !prod.IsFavorite;

                // First throws InvalidOperationException when no product in Model.Products equals
                // the clicked one, and the catch reports that as a toast.
                Model.Products.First(c => c.Equals(prod)).IsFavorite = prod.IsFavorite;
                if (prod.IsFavorite)
                {
                    Model.FavoriteProducts.Add(prod);
                }
                else
                {
                    Model.FavoriteProducts.Remove(prod);
                }
                // The favourites are rebuilt sorted by Name and assigned as a new collection, so
                // bindings see them in name order. For example, adding B to [A, C] gives [A, C, B]
                // after Add and [A, B, C] after this reassignment.
                Model.FavoriteProducts = new System.Collections.ObjectModel.ObservableCollection<AU.ProductDiagnostic.WelletecProductInfo>(Model.FavoriteProducts.OrderBy(c => c.Name));
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
                ShowMessage("Старт", ex.Message, TimeSpan.FromSeconds(10), ToastNotificationType.Error);
            }
        }
        #endregion

        #region дизайн
        #region работа с хедером кнопок показать все, для кнопок показать для корпоративных групп
        /// <summary>
        /// Each header button's Tag holds a ProductTypes value from XAML (Application, Administration,
        /// Documentation); it becomes the model's current product group.
        /// </summary>
        private void CurrentApplication_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is assigned dynamically, so a Tag that cannot convert to the type of
            // CurrentType throws at run time and is shown as a toast.
            try
            {
                // думал два контрола разнести по типу продукции UserControl1 и WelletecProductsControl но 
                // потом подумал у одного протксита по идее одинаковые события должны быть
                Model.CurrentType = (sender as dynamic).Tag;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message + ex.StackTrace);
                ShowMessage("Старт", ex.Message, TimeSpan.FromSeconds(10), ToastNotificationType.Error);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// UpdateCommand also calls this with a null sender, which works because the handler never
        /// reads its arguments.
        /// </summary>
        private void Refresh_btn_Click(object sender, RoutedEventArgs e)
        {
            this.Cursor = Cursors.Wait;
            // Invoke returns once the async lambda reaches its first await, not when Refresh ends;
            // the arrow cursor comes back when Refresh ends, also when it throws (the application's
            // dispatcher handler logs that).
            this.Dispatcher.Invoke(new Action(async () =>
            {
                try
                {
                    await Model.Refresh();
                }
                finally
                {
                    this.Cursor = Cursors.Arrow;
                }
            }
            ));
        }

        /// <summary>
        /// Turns vertical wheel motion into horizontal scrolling of the list. A positive Delta
        /// scrolls left; zero or negative scrolls right. Setting Handled keeps the ListBox from
        /// also scrolling vertically.
        /// </summary>
        private void ListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scv = GetDescendantByType(sender as ListBox, typeof(ScrollViewer)) as ScrollViewer;
            if (e.Delta > 0)
                scv.LineLeft();
            else
                scv.LineRight();
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first search that returns the first visual whose exact runtime type equals type,
        /// so subclasses do not match. ApplyTemplate runs before the children are counted, so a
        /// templated control's parts exist as children. Earlier children win because the loop stops
        /// at the first subtree that yields a match.
        /// </summary>
        private static Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null) return null;

            if (element.GetType() == type) return element;
            Visual foundElement = null;

            if (element is FrameworkElement)
            {
                (element as FrameworkElement).ApplyTemplate();
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type);
                if (foundElement != null)
                {
                    break;
                }
            }

            return foundElement;
        }

        public void Initialize()
        {
            // The main window is cast with as before Model is read, so this throws if
            // Application.Current.MainWindow is not a MainWindow.
            Model = (Application.Current.MainWindow as MainWindow).Model.ProductModel;
            // The DataContext is assigned through the Dispatcher so it happens on the UI thread
            // even when the host calls Initialize from another thread. Invoke blocks until the
            // assignment is done.
            this.Dispatcher.Invoke(() => { this.DataContext = Model; });
        }

        public void UpdateCommand()
        {
            // Reuses the refresh button handler, so the host's update command also shows the wait
            // cursor and returns before the refresh completes.
            Refresh_btn_Click(null, new RoutedEventArgs());
        }

        /// <summary>
        /// This command, Command1 to Command5 and Terminate are empty here, although their
        /// descriptions are still set above.
        /// </summary>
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

        /// <summary>
        /// Mirrors each row's visibility onto its product while the Start page itself is visible, so
        /// hiding the page or the window keeps the type filter's flags; rows whose DataContext is
        /// not a product are ignored.
        /// </summary>
        private void grdItem_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            AU.ProductDiagnostic.WelletecProductInfo prod = (sender as FrameworkElement).DataContext as AU.ProductDiagnostic.WelletecProductInfo;
            if (prod != null && IsVisible)
            {
                if (!(Boolean)e.NewValue)
                {
                    prod.IsProductVisible = false;
                }
                else
                {
                    prod.IsProductVisible = true;
                }
            }
        }
    }
}
