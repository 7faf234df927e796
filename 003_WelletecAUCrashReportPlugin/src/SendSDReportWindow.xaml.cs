/*
 * Shows one crash report in a dialog, lets the user add a problem description, and hands the
 * report to SenderConsole for delivery. The constructor copies the report container, process name
 * and report text into a new SendInfoDlgViewModel and reads the destination type from the
 * registry. On Send, the window waits for the minidump file, writes the JSON, runs the sender and
 * closes. Closing marks the container as sent only after a successful send, and also updates
 * CrashReportControl's view model when the window was opened by a click. The template part
 * btn_Close takes focus when the window loads and whenever IsSuccess changes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using NLog;
using Welletec.GARVANEX.DiagnosticService.Common;
using System.Diagnostics;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using System.Threading;

namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// Interaction logic for SendSDReportWindow.xaml
    /// </summary>
    public partial class SendSDReportWindow : Window
    {
        /// <summary>
        /// Reads the view model the constructor assigns, so it depends on that assignment having
        /// run; every later access to the report container goes through it.
        /// </summary>
        public SendInfoDlgViewModel dlgModel => (SendInfoDlgViewModel)this.DataContext;
        public string DumpPath { get; set; }

        /// <summary>
        /// Set only by SendButton_Click from the sender's result, and read by CloseSendWindow to
        /// decide whether the container is flagged as sent.
        /// </summary>
        bool ReportSent = false;

        /// <summary>
        /// Comes from the registry value DestinationType; Convert.ToInt32 turns a missing (null)
        /// value into 0, which is DiagnosticServerType.Ftp.
        /// </summary>
        public int ServerType {get;set;}

        static SendSDReportWindow()
        {
            // Makes the window look up a style keyed on its own type, which is where the template
            // holding btn_Close must come from.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SendSDReportWindow), new FrameworkPropertyMetadata(typeof(SendSDReportWindow)));
        }

        #region Dependency Properties
        /// <summary>
        /// Set to false by the constructor when initialisation fails; any change moves focus to the
        /// close button in OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty IsSuccessProperty = DependencyProperty.Register("IsSuccess",
            typeof(bool?), typeof(SendSDReportWindow), new FrameworkPropertyMetadata());
        public bool IsSuccess
        {
            get { return (bool)GetValue(IsSuccessProperty); }
            set { SetValue(IsSuccessProperty, value); }
        }

        /// <summary>
        /// Toggled by the details and back link handlers to switch the visible panel; starts false.
        /// </summary>
        public static readonly DependencyProperty ShowDetailsProperty = DependencyProperty.Register("ShowDetails",
            typeof(bool), typeof(SendSDReportWindow), new FrameworkPropertyMetadata(false));
        public bool ShowDetails
        {
            get { return (bool)GetValue(ShowDetailsProperty); }
            set { SetValue(ShowDetailsProperty, value); }
        }

        public static readonly DependencyProperty IsAgreeProperty = DependencyProperty.Register("IsAgree",
            typeof(bool), typeof(SendSDReportWindow), new FrameworkPropertyMetadata(false));
        public bool IsAgree
        {
            get { return (bool)GetValue(IsAgreeProperty); }
            set { SetValue(IsAgreeProperty, value); }
        }

        public static readonly DependencyProperty EMailProperty;

        public static readonly DependencyProperty EMailValidProperty;


        // Using a DependencyProperty as the backing store for ProblemDetails.
        public static readonly DependencyProperty ProblemDetailsProperty =
            DependencyProperty.Register(nameof(SendSDReportWindow.ProblemDetails), typeof(string), typeof(SendSDReportWindow), new FrameworkPropertyMetadata(""));


        // Using a DependencyProperty as the backing store for ProcessName.
        public static readonly DependencyProperty ProcessNameProperty =
            DependencyProperty.Register(nameof(SendSDReportWindow.ProcessName), typeof(string), typeof(SendSDReportWindow), new FrameworkPropertyMetadata(""));


        /// <summary>
        /// The user's own description of the problem, passed to SenderConsole.WriteJson together
        /// with the report container.
        /// </summary>
        public string ProblemDetails
        {
            get { return (string)GetValue(ProblemDetailsProperty); }
            set { SetValue(ProblemDetailsProperty, value); }
        }

        /// <summary>
        /// Filled from the report with null mapped to "", and copied into the view model as well.
        /// </summary>
        public string ProcessName
        {
            get { return (string)GetValue(ProcessNameProperty); }
            set { SetValue(ProcessNameProperty, value); }
        }


        #endregion
        public string LocalPath = "";

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="Data">Данные созданного Отчета о проблеме.</param>
        public SendSDReportWindow(DiagnosticReportContainer Data, bool IsUponClick=false)
        {
            InitializeComponent();
            
            try
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger.Info("Инициализация окна оправки отчета...");

                this.DataContext = new SendInfoDlgViewModel();
                // A DestinationType value that cannot be converted throws here, which lands in the
                // catch below and skips the remaining assignments.
                ServerType = Convert.ToInt32(RegistryData.GetLocalMachineReadOnly("DestinationType", "DiagnosticSettings"));
                this.IsUponClick = IsUponClick;
                DumpPath = Data.MinidumpPath;
                ProcessName = Data.ProcessName ?? "";
                // The match is exact and case-sensitive; only that process name gets the shorter
                // 400-pixel window.
                if (ProcessName == "kStudy")
                {
                    this.MinHeight = 400;
                    this.Height = 400;
                }

                dlgModel.ReportInformation = Data.ReportInformation ?? "";
                dlgModel.ReportContainer = Data;

                dlgModel.ProcessName = ProcessName;
            }
            catch (Exception error)
            {
                // The window still opens after a failure; the error message is appended to
                // FailureText after a newline and the full trace is logged.
                this.IsSuccess = false;
                dlgModel.FailureText += "\n" + error.Message;

                NLog.LogManager.GetCurrentClassLogger().Error(error.Message + error.StackTrace);
            }
            finally
            {
                // Runs whether or not initialisation failed, so the completion entry is always
                // logged.
                var logger = LogManager.GetCurrentClassLogger();
                logger.Info("Инициализация окна завершена.");
            }
        }

        /// <summary>
        /// Вызывается после загрузки окна
        /// </summary>
        private void SendInfoDlg_Loaded(object sender, RoutedEventArgs e)
        {
            // Finds the index of the screen flagged as primary, leaving 0 when none is flagged.
            int i = 0;
            int primaryScreenIndex = 0;
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.Primary)
                {
                    primaryScreenIndex = i;
                    break;
                }
                i++;
            }
            var primaryScreen = Screen.AllScreens[primaryScreenIndex];

            // Gives the template's close button keyboard focus when the window appears.
            this._btnClose.Focus();
        }

        Button _btnClose;

        /// <summary>
        /// Инициализация окна
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The "as" cast leaves _btnClose null when the template has no Button named btn_Close;
            // the null-conditional call in OnPropertyChanged tolerates that.
            _btnClose = this.GetTemplateChild("btn_Close") as Button;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsSuccessProperty)
            {
                _btnClose?.Focus();
            }
        }

        private void CloseSendWindow()
        {
            NLog.LogManager.GetCurrentClassLogger().Info("Закрытие окна оправки отчета...");

            // Only a successful send sets IsSent. The shared report list is refreshed only when
            // the window was opened by a click; otherwise just the container is flagged.
            if (ReportSent)
            {
                dlgModel.ReportContainer.IsSent = true;
                if (IsUponClick)
                    CrashReportControl.ViewModel.UpdateReportSentFlag(dlgModel.ReportContainer);
            }

            NLog.LogManager.GetCurrentClassLogger().Info("Закрытие завершено.");
            this.Close();
        }

        /// <summary>
        /// Runs the sender console on the JSON file and tells the user when it fails: exit code 3
        /// means sending failed and the report was kept locally, any other non-zero code gets a
        /// generic message. A failure to start the helper is swallowed, so the user sees no
        /// message. Returns true when the console exits with 0.
        /// </summary>
        private static bool SendReport(string pathToJson)
        {
            try
            {
                var exitCode = SenderConsole.Run(pathToJson);
                var message = SenderConsole.ExitMessage(exitCode);
                if (message != null)
                    MessageBox.Show(message);
                return exitCode == 0;
            }
            catch (Exception)
            { }
            return false;
        }

        /// <summary>
        /// Taken from the constructor argument, which defaults to false.
        /// </summary>
        private bool IsUponClick { get; set; }

        /// <summary>
        /// Polls the condition every 100 ms on the calling thread and returns as soon as it holds
        /// or the time runs out, without telling the caller which happened. With the default 5000
        /// ms that is about 50 checks, and a UI-thread caller is blocked for the whole wait.
        /// </summary>
        public void Wait(Func<bool> condition, int timeoutMs = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (condition()) return;
                Thread.Sleep(100);
            }
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Gives the minidump up to five seconds to appear before the JSON is written; if it
            // never appears, sending goes ahead anyway.
            Wait(() => File.Exists(dlgModel.ReportContainer.MinidumpPath));
            var pathToJson = SenderConsole.WriteJson(dlgModel.ReportContainer, ProblemDetails);
            // The order matters: the JSON must exist before the sender runs, and ReportSent must
            // be set before CloseSendWindow reads it.
            ReportSent = SendReport(pathToJson);
            CloseSendWindow();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var logger = LogManager.GetCurrentClassLogger();
            logger.Info("Закрытие окна отправки отчета по кнопке...");

            this.CloseSendWindow();
        }

        private void DetailsLinkRun_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.ShowDetails = true;
        }

        private void BackLinkRun_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.ShowDetails = false;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }
    }
}
