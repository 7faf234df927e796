using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Forms;

namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// Interaction logic for ExpressSolutionWindow.xaml
    /// </summary>
    public partial class ExpressSolutionWindow : Window
    {
        /// <summary>
        /// Модель представления окна.
        /// </summary>
        public ExpressViewModel ViewModel
        {
            // Throws InvalidCastException if DataContext is replaced by anything other than an
            // ExpressViewModel; returns null if it is cleared.
            get { return (ExpressViewModel)this.DataContext; }
        }

        /// <summary>
        /// Добавление информации об ошибке при отправке отчета в qlty
        /// </summary>
        /// <param name="Message">Сообщение с описанием ошибки отправки</param>
        /// <param name="Url">Прямая ссылка на страницу ошибки</param>
        /// <param name="Header">Заголовок сообщения</param>
        public ExpressSolutionWindow(string Message, string Url, string Header)
        {
            this.InitializeComponent();
            // DataContext must be set after InitializeComponent, so that the ContentControl bound
            // to it picks up the model and the template is built from it.
            this.DataContext = new ExpressViewModel(Message, Url, Header);
        }

        /// <summary>
        /// Обработчик события нажатия кнопки закрытия окна
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Обработчик события нажатия кнопки решения ошибки
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void sln_txtblck_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Walks up a fixed chain: TextBlock, InlineUIContainer, Hyperlink, outer TextBlock,
            // panel. Any change to that nesting in the template makes one of these casts yield
            // null and throws here.
            var sln_txtblck = (System.Windows.Controls.TextBlock)sender;
            var inlineContainer = sln_txtblck.Parent as System.Windows.Documents.InlineUIContainer;
            var hyper = inlineContainer.Parent as System.Windows.Documents.Hyperlink;
            var txt_blck = hyper.Parent as System.Windows.Controls.TextBlock;
            var element = txt_blck.Parent as System.Windows.FrameworkElement;

            // FindName is called on the panel inside the DataTemplate, so it finds the name in the
            // template's namescope; the window itself cannot find msg_txtblck by name.
            var msg_txtblck = element.FindName("msg_txtblck") as System.Windows.Controls.TextBlock;

            // Toggles the message: a collapsed message becomes visible, and any other state
            // becomes collapsed.
            msg_txtblck.Visibility = msg_txtblck.Visibility == System.Windows.Visibility.Collapsed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Обработчик события перехода по ссылке на описание решения ошибки
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void sln_link_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process hyperlinkProcess = new System.Diagnostics.Process();

            // NavigateUri is null when ErrorUrl is empty, and AbsoluteUri throws for a relative
            // address. The URL is handed to the shell, which opens it with the default handler.
            hyperlinkProcess.StartInfo = new System.Diagnostics.ProcessStartInfo(((System.Windows.Documents.Hyperlink)sender).NavigateUri.AbsoluteUri);
            hyperlinkProcess.Start();
            hyperlinkProcess.Dispose();
            // The window closes only after the process has started; if Start throws, the window
            // stays open.
            this.Close();
        }
    }
}
