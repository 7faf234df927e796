using System;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Время сбора раздела отчета; базовый класс разделов, дающий им и проверку свойств.
    /// </summary>
    public class TimeCollector : ObservableValidator
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public TimeCollector() { }

        public TimeCollector(DateTime StartTime, DateTime EndTime)
        {
            this.StartTime = StartTime;
            this.EndTime = EndTime;
        }

        /// <summary>
        /// Узел DebugTime с началом, концом и длительностью сбора в секундах.
        /// </summary>
        public XmlNode ToXml(XmlDocument Xml)
        {
            return OsXml.Element(Xml, "DebugTime", ("StartTime", StartTime.ToString()), ("EndTime", EndTime.ToString()), ("ElapsedTime", (EndTime - StartTime).TotalSeconds.ToString()));
        }
    }
}
