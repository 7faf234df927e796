namespace Welletec.AU.CrashReportPlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Welletec.AU.PluginConnector;
    using System.Windows;

    /// <summary>
    /// Interaction logic for CrashReportControl.xaml
    /// </summary>
    public partial class CrashReportControl : System.Windows.Controls.UserControl, IPlugin
    {
        #region IPlugin member

        /// <summary>
        /// Название плагина.
        /// </summary>
        public string DisplayName { get; set; } = "Диагностика";

        /// <summary>
        /// Описание плагина.
        /// </summary>
        public string Description { get; set; } = "Диагностика";

        /// <summary>
        /// ID плагина
        /// </summary>
        public string PluginID { get; set; } = "CrashReportPlugin";

        /// <summary>
        /// Код иконки плагина в шрифте Segoe Assets - W11
        /// </summary>
        public int DisplayIconCode { get; set; } = 57353;

        /// <summary>
        /// Ссылка на страницу справки плагина.
        /// </summary>
        public string HelpLink { get; set; } = "diag.html";

        /// <summary>
        /// Описание команды «Обновить»
        /// </summary>
        public string UpdateCommandDescription { get; set; } = Properties.Resources.UpdateCommandDescription;

        /// <summary>
        /// Описание команды «Показать контекстную панель»
        /// </summary>
        public string ExpressPanelCommandDescription { get; set; } = Properties.Resources.ExpressPanelDescription;

        /// <summary>
        /// Описание команды №1
        /// </summary>
        public string Command1Description { get; set; } = Properties.Resources.Command1Description;

        /// <summary>
        /// Описание команды №2
        /// </summary>
        public string Command2Description { get; set; } = Properties.Resources.Command2Description;

        /// <summary>
        /// Описание команды №3
        /// </summary>
        public string Command3Description { get; set; } = Properties.Resources.Command3Description;

        /// <summary>
        /// Описание команды №4
        /// </summary>
        public string Command4Description { get; set; } = Properties.Resources.Command4Description;

        /// <summary>
        /// Описание команды №5
        /// </summary>
        public string Command5Description { get; set; } = Properties.Resources.Command5Description;

        /// <summary>
        /// Инициализация
        /// </summary>
        public void Initialize()
        {
            ReadReports();
        }

        /// <summary>
        /// Обработать событие на обновление информации в плагине.
        /// </summary>
        public void UpdateCommand()
        {
            ReadReports();
        }

        /// <summary>
        /// Обработать событие на показ контекстной панели плагина.
        /// </summary>
        public void ExpressPanelCommand()
        {
            var settings = new SettingsControl();
            var window = new Window { Title = Properties.Resources.ExpressPanelDescription, Content = settings, SizeToContent = SizeToContent.WidthAndHeight };
            window.Closed += (s, e) => settings.ViewModel.Save();
            window.Show();
        }

        /// <summary>
        /// Обработать событие на использование команды 1
        /// </summary>
        public void Command1()
        {
        }

        /// <summary>
        /// Обработать событие на использование команды 2
        /// </summary>
        public void Command2()
        {
        }

        /// <summary>
        /// Обработать событие на использование команды 3
        /// </summary>
        public void Command3()
        {
        }

        /// <summary>
        /// Обработать событие на использование команды 4
        /// </summary>
        public void Command4()
        {
        }

        /// <summary>
        /// Обработать событие на использование команды 5
        /// </summary>
        public void Command5()
        {
        }

        /// <summary>
        /// Метод для вызова плагина контейнером
        /// </summary>
        /// <returns>Возвращает ссылку на объект плагина</returns>
        public System.Windows.Controls.UserControl GetPlugin()
        {
            return this;
        }

        /// <summary>
        /// Событие показа информационного окна.
        /// </summary>
        public event EventHandler<ToastNotificationEventArgs> OnShowToastNotification;

        /// <summary>
        /// Обработать завершение работы плагина контейнером.
        /// </summary>
        public void Terminate()
        {
            // Stops the folder-polling timers and the file watchers; without this, their callbacks
            // keep running after the plugin is unloaded.
            foreach (var watcher in _watchers)
            {
                watcher.StopMonitoring();
            }
        }

        #endregion IPlugin member
        /// <summary>
        /// Static, so it is created once per AppDomain, on the first use of this type, and is
        /// shared by every instance of the control.
        /// </summary>
        public static CrashReportViewModel ViewModel = new CrashReportViewModel();

        /// <summary>
        /// Executable names without ".exe". Each name is looked up under the Windows Error
        /// Reporting LocalDumps key, so only processes configured there are watched.
        /// </summary>
        private static string[] WelletecProcesses = new string[] {
            @"KOMPAS",
            @"ksinvisible",
            @"kHome",
            @"kSPDS",
            @"kStudy",
            @"kViewer",
            @"Loodsman",
            @"LoodsmanAgent",
            @"LWFDesign",
            @"WinImport",
            @"ImportDesigner",
            @"AppServerLoadBalancer",
            @"AppServerLoadTracker",
            @"Welletec.Plm.AppServer",
            @"Welletec.Plm.AppServerNativeHost",
            @"LoodsmanMailService",
            @"LWFAuditSvc",
            @"Polynom",
            @"ReferencesEditor",
            @"DataImport",
            @"Administrator",
            @"PartLib",
            @"PolynomApiService",
            @"Vertical",
            @"Configurator",
            @"MigrationAssistant",
            @"BuildReport",
            @"ReportManager",
            @"ProfilesEditor",
            @"ModNorm",
            @"CalcEditor",
            @"WorkNorm",
            @"NormConfig",
            @"CuttingRates",
            @"MEditor",
            @"RepairDatabase",
            @"EDA.Sync",
            @"CloneDatabase",
            @"CuttingModes",
            @"WeldingConfig",
            @"AecDbEditor"
        };
        private HashSet<DirectoryMonitor> _watchers = new HashSet<DirectoryMonitor>();

        public CrashReportControl()
        {
            // Several processes can share one dump folder; each folder gets a single watcher,
            // which is attributed to the first process name that maps to it.
            var processed = new HashSet<string>();
            foreach (var process in WelletecProcesses)
            {
                try
                {
                    var dumpsDir = DumpFolders.GetDumpsDir(process);
                    if (!string.IsNullOrEmpty(dumpsDir) && !processed.Contains(dumpsDir))
                    {
                        var watcher = new DirectoryMonitor(dumpsDir, process);
                        watcher.OnFileCreatedCallback = ProcessNewDump;
                        watcher.StartMonitoring();
                        _watchers.Add(watcher);
                        processed.Add(dumpsDir);
                    }
                }
                catch
                {}
            }

            // The watchers are started before the UI is built; their callbacks go through the
            // application dispatcher, not through this control.
            this.InitializeComponent();
            ViewModel.Owner = this;
            DataContext = ViewModel;
        }

        /// <summary>
        /// Reads the reports for the dates and the count chosen on the page.
        /// </summary>
        private void ReadReports()
        {
            ViewModel.StartReportDateTime = start_dtpckr.SelectedDate ?? ViewModel.StartReportDateTime;
            ViewModel.EndReportDateTime = end_dtpckr.SelectedDate ?? ViewModel.EndReportDateTime;
            ViewModel.ReadDatabaseReports((period_cmbbx.SelectedItem as PeriodContainer)?.Period ?? -1);
        }

        private static DiagnosticReportContainer ReportOf(object sender) => (sender as System.Windows.Controls.Button)?.CommandParameter as DiagnosticReportContainer;

        private static void ProcessNewDump(string path, string processName)
        {
            try
            {
                // The watcher callback runs on a timer or watcher thread, so the window has to be
                // created on the UI thread. BeginInvoke queues it without waiting.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    var report = new DiagnosticReportContainer
                    {
                        ProcessName = processName,
                        MinidumpPath = path
                    };
                    ViewModel.AddReport(report);
                    var window = new SendSDReportWindow(report,false);
                    window.Show();
                }));
            }
            catch {}
        }

        /// <summary>
        /// Обработчик события наведения курсора мыши внутри окна плагина.
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void UserControl_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Обработчик события нажатия кнопки Сбор информации
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void Collect_Diag_btn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel.CollectDiagnosticUponRequest();
        }

        /// <summary>
        /// Обработчик события выбора элемента в списке периодов диагностики.
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void period_cmbbx_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ReadReports();
        }

        /// <summary>
        /// Обработчик события выбора даты в календаре дат 
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void start_dtpckr_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ReadReports();
        }

        /// <summary>
        /// Обработчик события наведения курсора мыши над отчетом
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Обработчик события нажатия кнопки удаления отчета
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void deletereport_btn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var report = ReportOf(sender);
            try
            {
                ReportFolder.Delete(report);
                ViewModel.RemoveReport(report);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Обработчик события нажатия кнопки открытия папки в проводнике
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void openreportfolder_btn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel.OpenReportFolder(ReportOf(sender));
        }

        /// <summary>
        /// Обработчик события нажатия кнопки отправки отчета
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void sendreport_btn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SendReport(ReportOf(sender));
        }

        /// <summary>
        /// Обработчик события перехода по ссылке на описание решения ошибки
        /// </summary>
        /// <param name="sender">Объект, инициировавший событие.</param>
        /// <param name="e">Данные о событии.</param>
        private void sln_link_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var report = (sender as FrameworkContentElement)?.DataContext as DiagnosticReportContainer;
            new ExpressSolutionWindow(report?.ReportInformation, null, Properties.Resources.Dialog_UtilTitleExp).Show();
        }
        
        /// <summary>
        /// Polls a folder every 5 s and attaches a *.dmp watcher while it exists, so folders
        /// created later are picked up and deleted ones are released.
        /// </summary>
        private class DirectoryMonitor
        {
            public delegate void FileCreatedHandler(string filePath, string processName);

            private readonly string _targetPath;
            private FileSystemWatcher _watcher;
            private Timer _checkTimer;
            private bool _isMonitoring;
            private readonly string _processName;
            /// <summary>
            /// Only dumps created after the monitor was constructed are reported; dumps that
            /// already existed are ignored.
            /// </summary>
            private readonly DateTime _start = DateTime.Now;
            /// <summary>
            /// Dumps already reported, so a restarted watcher does not report them again.
            /// </summary>
            private readonly HashSet<string> _reported = new HashSet<string>();

            public DirectoryMonitor(string targetPath, string processName)
            {
                _targetPath = targetPath;
                _processName = processName;
            }

            public void StartMonitoring()
            {
                // The first check runs immediately (due time 0), then every 5000 ms on thread-pool
                // threads. Checks can overlap, and _isMonitoring is not synchronised.
                _checkTimer = new Timer(CheckDirectoryExists, null, 0, 5000);
            }

            private void CheckDirectoryExists(object state)
            {
                if (Directory.Exists(_targetPath) && !_isMonitoring)
                {
                    StartFileSystemWatcher();
                }
                else if (!Directory.Exists(_targetPath) && _isMonitoring)
                {
                    StopFileSystemWatcher();
                }
            }

            private void StartFileSystemWatcher()
            {
                _watcher = new FileSystemWatcher
                {
                    Path = _targetPath,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    Filter = "*.dmp",
                    IncludeSubdirectories = false
                };

                _watcher.Created += OnFileCreated;
                _watcher.Error += OnWatcherError;
                _watcher.EnableRaisingEvents = true;
                _isMonitoring = true;

                // Catches dumps that appeared before the watcher was attached, for example while
                // the folder was missing or after a buffer overflow. A file caught both here and
                // by Created is reported once.
                CheckExistingFiles();
            }

            private void CheckExistingFiles()
            {
                try
                {
                    var existingFiles = Directory.GetFiles(_targetPath, "*.dmp");
                    foreach (var file in existingFiles)
                    {
                        try
                        {
                            // Creation time is compared with the monitor's start in local time.
                            if (File.Exists(file) && File.GetCreationTime(file) > _start)
                            {
                                OnFileCreated(this,
                                    new FileSystemEventArgs(WatcherChangeTypes.Created,
                                        Path.GetDirectoryName(file),
                                        Path.GetFileName(file)));
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            private void StopFileSystemWatcher()
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                    _watcher = null;
                }

                _isMonitoring = false;
            }
            public FileCreatedHandler OnFileCreatedCallback { get; set; }

            private void OnFileCreated(object sender, FileSystemEventArgs e)
            {
                // A short pause gives the writer a moment before the creation time is read. The
                // dump may still be incomplete when the callback receives it.
                Thread.Sleep(100);
                try
                {
                    // Errors reading the file, such as the file having been deleted, are swallowed
                    // and the file is skipped.
                    if (File.GetCreationTime(e.FullPath) > _start)
                    {
                        lock (_reported)
                            if (!_reported.Add(e.FullPath)) return;
                        OnFileCreatedCallback?.Invoke(e.FullPath, _processName);
                    }
                }
                catch { }
            }


            private void OnWatcherError(object sender, ErrorEventArgs e)
            {
                // Recreates the watcher after a buffer overflow or a lost folder. If the folder is
                // gone, the watcher stays stopped and the folder check starts it when it is back.
                StopFileSystemWatcher();
                try { StartFileSystemWatcher(); }
                catch { }
            }

            public void StopMonitoring()
            {
                // The timer is disposed first so that a pending check cannot restart the watcher
                // after it has been stopped.
                _checkTimer?.Dispose();
                StopFileSystemWatcher();
            }
        }
    }
}
