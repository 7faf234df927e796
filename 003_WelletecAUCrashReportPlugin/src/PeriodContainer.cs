namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// Класс контейнера диагностического периода.
    /// </summary>
    public class PeriodContainer : BaseViewModel
    {
        /// <summary>
        /// Кол-во записей
        /// </summary>
        public int Period
        {
            // -1 has a special meaning in ToString: the count is omitted and only the text is
            // shown.
            get { return period; }
            set
            {
                period = value;
                OnPropertyChanged("Period");
            }
        }
        private int period;

        /// <summary>
        /// Текст периода
        /// </summary>
        public string PeriodText
        {
            get { return periodtext; }
            set
            {
                periodtext = value;
                OnPropertyChanged("PeriodText");
            }
        }
        private string periodtext;

        /// <summary>
        /// Конвертация экземпляра в строковый формат.
        /// </summary>
        /// <returns>Строковое представление</returns>
        public override string ToString()
        {
            // For example, Period 10 with text "записей" gives "10 записей", and Period -1 with
            // text "Все" gives just "Все".
            return Period == -1 ? PeriodText : string.Format("{0} {1}", Period, PeriodText);
        }
    }
}
