/*
 * Holds a running percentage and a status message as observable properties. Callers add deltas to
 * the percentage and replace the message, and each change goes through SetProperty, so
 * PropertyChanged is raised on the calling thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Ход сбора и чтения отчета: накопленный процент и текущее сообщение. Разделы собираются
    /// параллельно, поэтому приращения принимаются из нескольких потоков.
    /// </summary>
    public class Informator : ObservableObject
    {
        private readonly object sync = new object();
        private int percent;
        private string message = "";

        public int Percent { get => percent; private set => SetProperty(ref percent, value); }
        public string Message { get => message; private set => SetProperty(ref message, value); }

        public void AddPercent(int Percent)
        {
            // The read of percent and the write share one lock, so two threads each adding 5 to 10
            // end at 20, not 15.
            lock (sync)
                this.Percent = percent + Percent;
        }

        public void AddPercent(int Percent, string Message)
        {
            lock (sync)
            {
                this.Percent = percent + Percent;
                this.Message = Message;
            }
        }

        public void CurrentInfo(string Message)
        {
            lock (sync)
                this.Message = Message;
        }
    }
}
