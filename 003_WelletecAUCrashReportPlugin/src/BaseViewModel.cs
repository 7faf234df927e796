using System;
using System.ComponentModel;

namespace Welletec.AU.CrashReportPlugin
{
    /// <summary>
    /// Базовый элемент модели представления для MVVM паттерна.
    /// </summary>
    [Serializable]
    public partial class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Событие, оповещающее об изменении поля.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Делегат события, оповещающего об изменении поля.
        /// </summary>
        /// <param name="propertyName">Имя поля.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the check and the call cannot leave a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
