/*
 * Holds the process name, information text, failure text and report container for a report-sending
 * dialog, raising PropertyChanged so bound controls update.
 */
namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// View model SendInfoDlg.
    /// </summary>
    public class SendInfoDlgViewModel : BaseViewModel
    {
        /// <summary>
        /// Имя процесса.
        /// </summary>
        public string ProcessName
        {
            get { return _processName; }
            set
            {
                // Notifies only when the new string differs in content, because string != compares
                // values. Assigning the same text twice therefore notifies once, and
                // ReportInformation and FailureText follow the same rule.
                if (_processName != value)
                {
                    _processName = value;
                    OnPropertyChanged("ProcessName");
                }
            }
        }

        /// <summary>
        /// Информационное сообщение.
        /// </summary>
        public string ReportInformation
        {
            get { return _reportInformation; }
            set
            {
                if (_reportInformation != value)
                {
                    _reportInformation = value;
                    OnPropertyChanged("ReportInformation");
                }
            }
        }

        public DiagnosticReportContainer ReportContainer
        {
            get { return _reportContainer; }
            set
            {
                // Unlike the string properties, this setter notifies on every assignment,
                // including when the same instance is set again.
                _reportContainer = value;
                OnPropertyChanged("ReportContainer");
            }
        }

        /// <summary>
        /// Информационное сообщение.
        /// </summary>
        public string FailureText
        {
            get { return _failureText; }
            set
            {
                if (_failureText != value)
                {
                    _failureText = value;
                    OnPropertyChanged("FailureText");
                }
            }
        }
        private string _failureText;
        private string _processName;
        private string _reportInformation;
        private DiagnosticReportContainer _reportContainer;
    }
}
