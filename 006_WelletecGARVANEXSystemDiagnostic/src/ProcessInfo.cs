/*
 * Holds details of one running process as eight strings for a diagnostic report. The caller
 * supplies every value to GetProcessInfo except Version, which is read from the live process's
 * main module, so the process must still exist when the method is called. ToXml and FromXml
 * round-trip the values through a Process element; FromXml tolerates a missing WorkingSetSize and
 * logs other read errors instead of throwing. ToString renders a text block with the working set
 * passed through Translation.ByteToKB, and the == and != operators compare all eight fields.
 */
using System.Text;
using System.Xml;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{   
    /// <summary>
    /// Информация о запущенном процессе
    /// </summary>
    public class ProcessInfo : ObservableValidator, IConvertXml, IValidate
    {
        #region Свойства

        /// <summary>
        /// Имя процесса
        /// </summary>
        [PropertyHeader("Название процесса")]
        public string Name { get; private set; }

        /// <summary>
        /// Идентификатор процесса
        /// </summary>
        [PropertyHeader("Идентификатор процесса")]
        public string ProcessId { get; private set; }

        /// <summary>
        /// Идентификатор родительского процесса
        /// </summary>
        [PropertyHeader("Идентификатор родительского процесса")]
        public string ParentProcessId { get; private set; }

        /// <summary>
        /// Идентификатор сессии
        /// </summary>
        [PropertyHeader("Идентификатор сессии")]
        public string SessionId { get; private set; }

        /// <summary>
        /// Количество потоков
        /// </summary>
        public string ThreadCount { get; private set; }

        /// <summary>
        /// Версия исполняемого файла
        /// </summary>
        [PropertyHeader("Версия исполняемого файла")]
        public string Version { get; private set; }

        /// <summary>
        /// Командная строка
        /// </summary>
        [PropertyHeader("Командная строка")]
        public string CommandLine { get; private set; }

        /// <summary>
        /// Размер рабочей области
        /// </summary>
        [PropertyHeader("Размер рабочей области")]
        public string WorkingSetSize { get; private set; }

        #endregion

        /// <summary>
        /// Получение информации о запущенном процессе
        /// </summary>
        /// <param name="Name">Имя процесса</param>
        /// <param name="ProcessId">Идентификатор процесса</param>
        /// <param name="ParentProcessId">Идентификатор родительского процесса</param>
        /// <param name="SessionId">Идентификатор сессии</param>
        /// <param name="ThreadCount">Кол-во потоков</param>
        /// <param name="CommandLine">Командная строка</param>   
        /// <param name="WorkingSetSize">Размер рабочей области</param>       
        /// <returns>Экземпляр класса с заполненными данными о процессе</returns>
        public ProcessInfo GetProcessInfo(string Name, string ProcessId, string ParentProcessId, string SessionId, string ThreadCount, string CommandLine, string WorkingSetSize)
        {
            using Process process = Process.GetProcessById(int.Parse(ProcessId)); 
            // The Process obtained just above comes from int.Parse(ProcessId). A non-numeric id
            // throws before any property is set, as does an id with no running process, and the
            // using declaration disposes the Process when the method returns.
            this.Name = Name;
            this.ProcessId = ProcessId;
            this.ParentProcessId = ParentProcessId;
            this.SessionId = SessionId;
            this.ThreadCount = ThreadCount;
            // FileVersion may be null and is passed through StringExtension.NotNull. Reading
            // MainModule throws when the current account cannot inspect the process, which leaves
            // Name through ThreadCount already set.
            Version = StringExtension.NotNull(process.MainModule.FileVersionInfo.FileVersion);
            this.CommandLine = CommandLine;
            this.WorkingSetSize = WorkingSetSize;
            return this;
        }

        /// <summary>
        /// Writes the eight properties as child elements of a Process element, in the order FromXml
        /// reads them. FromXml finds them by name, so this order is not required.
        /// </summary>
        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode head = Xml.CreateNode(XmlNodeType.Element, "Process", null);

            XmlNode child = Xml.CreateNode(XmlNodeType.Element, "Name", null);
            child.InnerText = Name;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "ProcessId", null);
            child.InnerText = ProcessId;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "ParentProcessId", null);
            child.InnerText = ParentProcessId;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "SessionId", null);
            child.InnerText = SessionId;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "ThreadCount", null);
            child.InnerText = ThreadCount;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "Version", null);
            child.InnerText = Version;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "CommandLine", null);
            child.InnerText = CommandLine;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "WorkingSetSize", null);
            child.InnerText = WorkingSetSize;
            head.AppendChild(child);

            return head;
        }
        /// <summary>
        /// Builds a new instance for comparison. Any exception while reading is logged as a
        /// warning, and the partly filled instance is still returned.
        /// </summary>
        public object FromXml(XmlNode Node)
        {
            ProcessInfo process = new ProcessInfo();
            IEnumerable<XmlNode> collection;
            try
            {
                // First throws when an element is missing, which ends the reads at that point. For
                // example, without a Version element, Name through ThreadCount are set while
                // Version, CommandLine and WorkingSetSize stay null.
                collection = Node.ChildNodes.Cast<XmlNode>();
                process.Name = collection.First(c => c.Name == "Name").InnerText;
                process.ProcessId = collection.First(c => c.Name == "ProcessId").InnerText;
                process.ParentProcessId = collection.First(c => c.Name == "ParentProcessId").InnerText;
                process.SessionId = collection.First(c => c.Name == "SessionId").InnerText;
                process.ThreadCount = collection.First(c => c.Name == "ThreadCount").InnerText;
                process.Version = collection.First(c => c.Name == "Version").InnerText;
                process.CommandLine = collection.First(c => c.Name == "CommandLine").InnerText;
                // WorkingSetSize is optional: when no such element exists it becomes an empty
                // string rather than an error, so XML written without that element still loads
                // fully.
                if (collection.Count(c => c.Name == "WorkingSetSize") > 0)
                {
                    process.WorkingSetSize = collection.First(c => c.Name == "WorkingSetSize").InnerText;
                }
                else
                {
                    process.WorkingSetSize = "";
                }
            }
            catch (Exception ex)
            {
                // The log text includes the type name, the exception message and its stack trace,
                // each followed by a line break.
                ReportLogger.SendLogMessage(GetType().Name + ": FromXml.Process error: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
            }
            return (process);
        }
        /// <summary>
		/// Формирует информацию о процессе в строковом представлении
		/// </summary>
		/// <returns>Строку с параметрами процесса</returns>
		public override string ToString()
        {
            // Lines are separated by \n, and the working set line comes last with no trailing
            // newline.
            StringBuilder s = new StringBuilder();
            s.Append("Имя процесса = " + Name + "\n");
            s.Append("Идентификатор процесса = " + ProcessId + "\n");
            s.Append("Идентификатор родительского процесса = " + ParentProcessId + "\n");
            s.Append("Идентификатор сессии = " + SessionId + "\n");
            s.Append("Число потоков = " + ThreadCount + "\n");
            s.Append("Версия исполняемого файла = " + Version + "\n");
            s.Append("Командная строка = " + CommandLine + "\n");
            s.Append("Размер рабочей области = ");
            try
            {
                // The byte count is parsed with double.Parse under the current culture and
                // formatted by Translation.ByteToKB. An empty value, such as FromXml sets for a
                // missing element, throws FormatException, and the catch writes it as it is.
                s.Append(Translation.ByteToKB(double.Parse(WorkingSetSize)));
            }
            catch
            {
                s.Append(WorkingSetSize);
            }
            return s.ToString();
        }
		/// <summary>
		/// Стандартизированный интерфейс для проверки значений пригодных к испольованию
		/// </summary>
		/// <returns></returns>
		public WarningModel Validate()
        {
            // Validation runs before GetErrors so that the returned errors reflect the current
            // property values.
            ValidateAllProperties();
            return new WarningModel
            {
                SectionName = "Процессы",
                SectionParentName = "Окружение",
                Errors = GetErrors()
            };
        }
        /// <summary>
        /// Перегрузка оператора равенства экземпляров класса
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public static bool operator == (ProcessInfo p1, ProcessInfo p2) 
        {           
            // Casting to object gives reference null checks that do not recurse into this
            // operator. Two nulls are equal, and a single null is not.
            if ((object)p2 == null)
            {
                return (object)p1 == null;
            }
            else if ((object)p1 == null)
            {
                return (object)p2 == null;
            }
            else
            {
                // All eight fields must match by ordinal string comparison. A null field matches
                // only a null, so an empty WorkingSetSize from FromXml differs from a null one.
                return ((p1.Name == p2.Name) &&
                (p1.ProcessId == p2.ProcessId) &&
                (p1.ParentProcessId == p2.ParentProcessId) &&
                (p1.SessionId == p2.SessionId) &&
                (p1.ThreadCount == p2.ThreadCount) &&
                (p1.Version == p2.Version) &&
                (p1.CommandLine == p2.CommandLine) &&
                p1.WorkingSetSize == p2.WorkingSetSize);
            }
        }
        /// <summary>
        /// Перегрузка оператора неравенства экземпляров класса
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public static bool operator != (ProcessInfo p1, ProcessInfo p2) 
        {
            // Null handling is the exact opposite of ==: exactly one null gives true, and two
            // nulls give false.
            if ((object)p2 == null)
            {
                return (object)p1 != null;
            }
            else if ((object)p1 == null)
            {
                return (object)p2 != null;
            }
            else
            {
                // Recomputes the same eight-field conjunction as == and negates it, so a != b
                // always equals !(a == b).
                bool equal = ((p1.Name == p2.Name) &&
                (p1.ProcessId == p2.ProcessId) &&
                (p1.ParentProcessId == p2.ParentProcessId) &&
                (p1.SessionId == p2.SessionId) &&
                (p1.ThreadCount == p2.ThreadCount) &&
                (p1.Version == p2.Version) &&
                (p1.CommandLine == p2.CommandLine) &&
                p1.WorkingSetSize == p2.WorkingSetSize);
                return equal == false;
            }
        }
    }
}
