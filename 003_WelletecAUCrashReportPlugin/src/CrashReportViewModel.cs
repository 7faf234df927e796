/*
 * Holds the state of the diagnostics page that CrashReportControl binds to: the report list, the
 * date range and limit used to read it, version and agent labels, and the flags that lock the page
 * during an on-demand collection. The control's ReadReports sets StartReportDateTime and
 * EndReportDateTime and then calls ReadDatabaseReports, which replaces Reports with what
 * ReportFolder.Read returns. AddReport and RemoveReport then edit that list in place.
 * CollectDiagnosticUponRequest sets InProgress, stores a work mutex in onwork and starts Timer.
 * Either the end of the collection or TimedEvent then clears InProgress and releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// Модель представления диагностики
    /// </summary>
    public class CrashReportViewModel : BaseViewModel
    {
        /// <summary>
        /// Expression-bodied, so GetCurrentClassLogger is called on every use rather than once per
        /// instance.
        /// </summary>
        private NLog.Logger Logger => NLog.LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Родитель
        /// </summary>
        public CrashReportControl Owner
        {
            get { return owner; }
            set
            {
                owner = value;
                OnPropertyChanged("Owner");
            }
        }

        /// <summary>
        /// Assigned in CrashReportControl's constructor. The control keeps a single static view
        /// model, so a later control instance overwrites this value.
        /// </summary>
        private CrashReportControl owner;


        /// <summary>
        /// Five-minute (300000 ms) guard on an on-demand collection, created in the constructor.
        /// AutoReset is false, so Elapsed fires at most once per Start. No SynchronizingObject is
        /// set, so Elapsed is raised on a thread-pool thread.
        /// </summary>
        public System.Timers.Timer Timer;

        /// <summary>
        /// Мьютекс для обработчика событий сбора сводного отчета
        /// </summary>
        public System.Threading.Mutex onwork;

        /// <summary>
        /// Id агента
        /// </summary>
        public string AgentId
        {
            get { return agentId; }
            set
            {
                agentId = value;
                OnPropertyChanged("AgentId");
            }
        }
        private string agentId;

        /// <summary>
        /// Версия службы
        /// </summary>
        public string AssemblyVersion
        {
            get { return assemblyversion; }
            set
            {
                assemblyversion = value;
                OnPropertyChanged("AssemblyVersion");
            }
        }
        private string assemblyversion;

        /// <summary>
        /// Версия плагина
        /// </summary>
        public string PluginVersion
        {
            get { return pluginversion; }
            set
            {
                pluginversion = value;
                OnPropertyChanged("PluginVersion");
            }
        }
        private string pluginversion;

        /// <summary>
        /// Процесс сбора сводки занят
        /// </summary>
        public bool InProgress
        {
            get { return inProgress; }
            set
            {
                inProgress = value;
                // Enabled is always set to the opposite of InProgress, so InProgress true locks
                // the page and false unlocks it. Enabled can still be set on its own afterwards.
                Enabled = !value;

                OnPropertyChanged("InProgress");
            }
        }
        private bool inProgress;

        /// <summary>
        /// Блокировать интерфейс во время
        /// экспорта данных.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                OnPropertyChanged("Enabled");
            }
        }
        private bool enabled = true;

        /// <summary>
        /// Заголовок сообщения
        /// </summary>
        public string MessageHeader
        {
            get { return messageheader; }
            set
            {
                messageheader = value;
                OnPropertyChanged("MessageHeader");
            }
        }
        private string messageheader;

        /// <summary>
        /// Текст сообщения о статусе сбора отчета
        /// </summary>
        public string MessageText
        {
            get { return messagetext; }
            set
            {
                messagetext = value;
                OnPropertyChanged("MessageText");
            }
        }
        private string messagetext;

        /// <summary>
        /// Инициализация плагина
        /// </summary>
        public bool IsInitialized
        {
            get { return isinitialized; }
            set
            {
                isinitialized = value;
                OnPropertyChanged("IsInitialized");
            }
        }
        private bool isinitialized;

        /// <summary>
        /// Перечень отчетов из БД.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<DiagnosticReportContainer> Reports
        {
            get { return reports; }
            set
            {
                reports = value;
                OnPropertyChanged("Reports");
            }
        }
        private System.Collections.ObjectModel.ObservableCollection<DiagnosticReportContainer> reports;

        /// <summary>
        /// Элементы выбора периода.
        /// </summary>
        public List<PeriodContainer> Periods
        {
            get
            {
                // Builds a new list on every read. The selected Period is passed by the control as
                // LimitSize, and -1 (labelled "Все") is also the value the control uses when
                // nothing is selected. PeriodContainer.ToString shows the -1 entry as its text
                // alone and the others as, for example, "10 записей".
                return
                    new List<PeriodContainer>()
                    {
                        new PeriodContainer(){Period = -1, PeriodText = "Все"},
                        new PeriodContainer(){Period = 10, PeriodText = "записей"},
                        new PeriodContainer(){Period = 50, PeriodText = "записей"},
                        new PeriodContainer(){Period = 100, PeriodText = "записей"}
                    };
            }
        }

        /// <summary>
        /// Дата начала отображения диагностики.
        /// </summary>
        public DateTime StartReportDateTime
        {
            get { return startreportdatetime; }
            set
            {
                startreportdatetime = value;
                OnPropertyChanged("StartReportDateTime");
            }
        }
        private DateTime startreportdatetime;

        /// <summary>
        /// Дата конца отображения диагностики.
        /// </summary>
        public DateTime EndReportDateTime
        {
            get { return endreportdatetime; }
            set
            {
                endreportdatetime = value;
                OnPropertyChanged("EndReportDateTime");
            }
        }
        private DateTime endreportdatetime;


        /// <summary>
        /// Конструктор
        /// </summary>
        public CrashReportViewModel()
        {
            Logger.Info("Инициализация класса " + this.GetType().Name + "...");

            // InProgress is set first because its setter sets Enabled to true. Enabled is then
            // forced to false, so the page stays locked until GetDxDiagAsync's task sets it back
            // to true.
            InProgress = false;
            // The default range runs from one month back to today, both at midnight because
            // DateTime.Today carries no time part.
            StartReportDateTime = DateTime.Today.AddMonths(-1);
            EndReportDateTime = DateTime.Today;
            Enabled = false;

            try
            {
                // An exception here is logged and rethrown, so the view model is not created.
                IsInitialized = CreateActorSystem();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message + exc.StackTrace);
                throw;
            }


            // If the AgentSupervisor value is absent, GetValue returns a freshly generated GUID in
            // braced "B" form, so AgentId differs on each start. If the key itself is missing, the
            // null-conditional chain also skips ToString and AgentId becomes null.
            AgentId = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default)?.OpenSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0", false)?.GetValue("AgentSupervisor", Guid.NewGuid().ToString("B")).ToString();

            try
            {
                // The path is relative to the entry executable's folder. If the file or the entry
                // assembly is unavailable, the label becomes an empty string and the error is
                // logged without stopping construction. The plugin version below follows the same
                // rule.
                string exePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), @"Plugins\DiagnosticServicePlugin\Welletec.GARVANEX.DiagnosticService.exe");
                System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                AssemblyVersion = "Версия службы: " + fvi.FileVersion;
            }
            catch (Exception exc)
            {
                AssemblyVersion = "";
                Logger.Error(exc.Message + exc.StackTrace);
            }

            try
            {
                string dllPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), @"Plugins\DiagnosticServicePlugin\Welletec.AU.DiagnosticNotificationPlugin.dll");
                System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath);
                PluginVersion = "Версия плагина: " + fvi.FileVersion;
            }
            catch (Exception exc)
            {
                PluginVersion = "";
                Logger.Error(exc.Message + exc.StackTrace);
            }

        
            try
            {
                // The call is not awaited; its task sets Enabled back to true from a thread-pool
                // thread.
                this.GetDxDiagAsync();
            }
            catch (Exception exc)
            {
                Enabled = true;
                Logger.Error(exc.Message + exc.StackTrace);
            }

            Timer = new System.Timers.Timer()
            {
                Interval = 300000,
                AutoReset = false
            };

            Timer.Elapsed += TimedEvent;

            Logger.Info("Инициализация класса " + this.GetType().Name + " завершена.");
        }


        /// <summary>
        /// Запуск задачи получения данных DxDiag
        /// </summary>
        private async void GetDxDiagAsync()
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                Enabled = true;
            });
        }


        /// <summary>
        /// Метод обработки события исчерпания тайм-аута
        /// ожидания сбора сводки.
        /// </summary>
        /// <param name="Source">Таймер.</param>
        /// <param name="e">Параметры события.</param>
        private void TimedEvent(Object Source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Ends the collection: the page is enabled again and the work mutex released.
                Logger.Error(string.Format("Истекло время ожидания сбора отчета ({0} мсек.)", Timer.Interval));              
                // Runs only when Collect has not returned before Timer.Interval, or when it threw
                // before Timer.Stop. Clearing InProgress unlocks the page, and the mutex stored in
                // onwork is handed back to PluginMutex.
                InProgress = false;
                Welletec.AU.PluginConnector.PluginMutex.RemoveWorkMutex(onwork);
            }
            catch (Exception exc)
            {               
                Logger.Error(exc.Message + exc.StackTrace);
            }
        }


        /// <summary>
        /// Создание системы для общения с сопределенным представлением.
        /// </summary>
        /// <returns>Успешна ли попытка.</returns>
        private bool CreateActorSystem()
        {
            try
            {
                // Always returns true here, which the constructor stores in IsInitialized.
                return true;
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message + exc.StackTrace);
                return false;
            }
        }


        /// <summary>
        /// Метод сбора диагностической информации по требованию.
        /// </summary>
        public async void CollectDiagnosticUponRequest()
        {
            try
            {
                Logger.Info("Запущен сбор отчета по требованию");
                // The mutex is taken from the connector and kept in onwork until the collection
                // ends or times out.
                this.onwork = Welletec.AU.PluginConnector.PluginMutex.AddWorkMutex();

                // InProgress true disables the page through Enabled, and the message fields are
                // cleared for the new run.
                InProgress = true;
                MessageHeader = "";
                MessageText = "";

                // Started before the collection, so TimedEvent can unlock the page if Collect runs
                // longer than five minutes.
                Timer.Start();

                // The report the diagnostic service collects at its start, collected now.
                await System.Threading.Tasks.Task.Run(() => Welletec.GARVANEX.DiagnosticService.Program.Collect());
                // Reached only when Collect returns. If it throws, the catch only logs, leaving
                // InProgress set and the timer running, so TimedEvent later clears the flag and
                // releases the mutex.
                Timer.Stop();
                InProgress = false;
                Welletec.AU.PluginConnector.PluginMutex.RemoveWorkMutex(onwork);
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message + exc.StackTrace);
            }
        }


        /// <summary>
        /// Добавить отчет в коллекцию.
        /// </summary>
        /// <param name="Report">Экземпляр отчета.</param>
        public void AddReport(DiagnosticReportContainer Report)
        {
            try
            {
                // Inserts at index 0, so newly detected dumps appear at the top. If Reports is
                // still null because no read has assigned it, the exception is logged and the
                // report is not listed.
                Reports.Insert(0, Report);
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message + exc.StackTrace);
            }
        }


        /// <summary>
        /// Удалить отчет из коллекции.
        /// </summary>
        /// <param name="Report">Экземпляр отчета.</param>
        public void RemoveReport(DiagnosticReportContainer Report)
        {
            try
            {
                // A report that is not in the list leaves it unchanged, because Collection.Remove
                // just returns false.
                Reports.Remove(Report);
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message + exc.StackTrace);
            }
        }


        /// <summary>
        /// Читать отчеты из базы данных
        /// (удовлетворяющие условиям StartReportDateTime и EndReportDateTime)
        /// </summary>
        /// <param name="LimitSize">Лимит непрочитанных записей в коллекции</param>
        public void ReadDatabaseReports(int LimitSize = -1)
        {
            Logger.Info(string.Format("Чтение отчетов из базы данных за интервал от {0} до {1}...", StartReportDateTime, EndReportDateTime));

            // Returns before touching Reports when the range is inverted, so the previous list
            // stays shown, or Reports stays null if nothing was read yet.
            if (EndReportDateTime < StartReportDateTime)
            {
                Logger.Info("Время начала интервала отображения отчетов больше времени его завершения. Выход из метода.");
                return;
            }

            // Replaces the whole collection rather than editing it, which raises PropertyChanged
            // for Reports so bindings pick up the new instance. LimitSize is passed through
            // unchanged.
            Reports = new System.Collections.ObjectModel.ObservableCollection<DiagnosticReportContainer>(ReportFolder.Read(ReportFolder.GetPath(), StartReportDateTime, EndReportDateTime, LimitSize));

            Logger.Info("Чтение отчетов завершено.");
        }


        /// <summary>
        /// Открыть папку отчета
        /// </summary>
        /// <param name="Report">Диагностический отчет</param>
        public void OpenReportFolder(DiagnosticReportContainer Report)
        {
            try
            {
                // explorer.exe with /select opens the folder with the dump file highlighted, and
                // the quotes keep paths with spaces intact. A null Report throws here and is only
                // logged; the finally block logs completion either way.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + Report.MinidumpPath + "\"");
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message + exc.StackTrace);
            }
            finally
            {
                Logger.Info("Открытие завершено.");
            }
        }


        /// <summary>
        /// Отправить отчет
        /// </summary>
        /// <param name="Report">Диагностический отчет</param>
        public void SendReport(DiagnosticReportContainer Report)
        {
            try
            {
                // Passes true as the second argument, while CrashReportControl.ProcessNewDump
                // passes false for a freshly detected dump.
                new SendSDReportWindow(Report,true).Show();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message + exc.StackTrace);
            }
            finally
            {
                Logger.Info("Открытие завершено.");
            }
        }


        /// <summary>
        /// Обновить состояние отправки отчета в БД
        /// </summary>
        /// <param name="Report">Диагностический отчет</param>
        public void UpdateReportSentFlag(DiagnosticReportContainer Report)
        {
            try
            {
                // Only ReportFolder.MarkSent is called; this method does not change the
                // container's IsSent itself, and failures are logged, not rethrown.
                ReportFolder.MarkSent(Report);
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message + exc.StackTrace);
            }
            finally
            {
                Logger.Info("Обновление завершено.");
            }
        }
    }
}
