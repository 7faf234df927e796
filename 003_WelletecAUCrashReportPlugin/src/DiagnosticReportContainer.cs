/*
 * Carries one diagnostic report's data for the page: server type, sent state, information text,
 * process name and minidump path. Instances come from ReportFolder.Read when the list is reloaded,
 * or are built by CrashReportControl with only ProcessName and MinidumpPath when a new dump
 * appears.
 */
namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// Класс контейнер отчета диагностики.
    /// </summary>
    public class DiagnosticReportContainer : BaseViewModel
    {
        public DiagnosticReportContainer() { }

        /// <summary>
        /// Тип сервера
        /// </summary>
        public DiagnosticServerType ServerType
        {
            get { return servertype; }
            set
            {
                // Every setter in this class raises PropertyChanged on each assignment, even when
                // the value is unchanged.
                servertype = value;
                OnPropertyChanged("ServerType");
            }
        }
        private DiagnosticServerType servertype;


        /// <summary>
        /// Статус отчета - отправлен ли.
        /// </summary>
        public bool IsSent
        {
            get { return issent; }
            set
            {
                issent = value;
                OnPropertyChanged("IsSent");
            }
        }
        private bool issent;

        /// <summary>
        /// Информация об отчете
        /// </summary>
        public string ReportInformation
        {
            get { return reportinformation; }
            set
            {
                reportinformation = value;
                OnPropertyChanged("ReportInformation");
            }
        }
        private string reportinformation;
        

        /// <summary>
        /// Имя процесса к конкретному дампу
        /// </summary>
        public string ProcessName
        {
            get { return processname; }
            set { processname = value; OnPropertyChanged("ProcessName"); }
        }

        private string processname;

        /// <summary>
        /// Путь к конкретному дампу
        /// </summary>
        public string MinidumpPath
        {
            get { return minidumpPath; }
            // OpenReportFolder hands this path to explorer's /select switch.
            set { minidumpPath = value; OnPropertyChanged("MinidumpPath"); } 
        }

        private string minidumpPath;
    }
}
