namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// Класс с содержимым сообщения об ошибках QLTY
    /// для передачи отчета.
    /// </summary>
    public class ExpressViewModel : BaseViewModel
    {
        /// <summary>
        /// Текст сообщения об ошибке
        /// </summary>
        public string ErrorMessage
        {
            // Each setter raises PropertyChanged unconditionally, even when the value is
            // unchanged, so bindings refresh on every assignment.
            get { return errorMessage; }
            set
            {
                errorMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
        }
        private string errorMessage;

        /// <summary>
        /// Ссылка с решением ошибки
        /// </summary>
        public string ErrorUrl
        {
            get { return errorUrl; }
            set
            {
                errorUrl = value;
                OnPropertyChanged("ErrorUrl");
            }
        }
        private string errorUrl;

        /// <summary>
        /// Заголовок сообщения
        /// </summary>
        public string ErrorHeader
        {
            get { return errorHeader; }
            set
            {
                errorHeader = value;
                OnPropertyChanged("ErrorHeader");
            }
        }
        private string errorHeader;

        /// <summary>
        /// Конструктор класса ExpressViewModel
        /// </summary>
        /// <param name="Message">Сообщение об ошибке</param>
        /// <param name="Url">Ссылка с решением ошибки</param>
        /// <param name="Header">Заголовок сообщения</param>
        public ExpressViewModel(string Message, string Url, string Header)
        {
            // The values go through the setters, but no handler is attached yet during
            // construction, so these notifications reach no one.
            ErrorMessage = Message;
            ErrorUrl = Url;
            ErrorHeader = Header;
        }
    }
}
