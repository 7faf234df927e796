/*
 * Reads memory and paging-file figures from the WMI class Win32_OperatingSystem, passes each
 * through Translation.KBToGB and stores the results as strings. The read is timed with the
 * inherited StartTime and EndTime. GetMemoryInfo fills and returns the current instance. ToXml
 * writes the five values under a Memory element, preceded by the inherited timing node when
 * Report.GetTime is set, and FromXml reads them back into a new instance without converting them
 * again. Validate reports errors under the memory section, and the operators compare the five
 * strings.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class MemoryInfo : TimeCollector, IConvertXml, IValidate
    {
        [PropertyHeader("Объём свободной физической памяти")]
        public string FreePhysicalMemory { get; private set; }


        [PropertyHeader("Свободно в файле подкачки")]
        public string FreeSpaceInPagingFiles { get; private set; }


        [PropertyHeader("Объём свободной виртуальной памяти")]
        public string FreeVirtualMemory { get; private set; }


        [PropertyHeader("Общий объем виртуальной памяти")]
        public string TotalVirtualMemorySize { get; private set; }


        [PropertyHeader("Объём видимой физической памяти")]
        public string TotalVisibleMemorySize { get; private set; }


        public MemoryInfo()
        { }
        public MemoryInfo GetMemoryInfo()
        {
            // StartTime is set before the query, so the measured time includes the WMI call and
            // the conversions.
            StartTime = DateTime.Now;
            try
            {
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                using (var objReturnCollection = searcher.Get())
                {
                    // Each returned object overwrites the five properties, so if more than one
                    // came back the last one's values would remain; if none came back, they stay
                    // null.
                    foreach (ManagementObject obj in objReturnCollection)
                    {

                        // Each raw value is turned into text and parsed as a double before KBToGB.
                        // A null value or text that double.Parse rejects throws, and the empty
                        // catch then leaves that property and every later one unchanged. For
                        // example, if FreeVirtualMemory fails, the first two properties are set
                        // but the last three keep their old values.
                        try
                        {
                            // A null result from KBToGB is stored as an empty string.
                            FreePhysicalMemory = Translation.KBToGB(double.Parse(obj["FreePhysicalMemory"].ToString())) ?? "";
                            FreeSpaceInPagingFiles = Translation.KBToGB(double.Parse(obj["FreeSpaceInPagingFiles"].ToString())) ?? "";
                            FreeVirtualMemory = Translation.KBToGB(double.Parse(obj["FreeVirtualMemory"].ToString())) ?? "";
                            TotalVirtualMemorySize = Translation.KBToGB(double.Parse(obj["TotalVirtualMemorySize"].ToString())) ?? "";
                            TotalVisibleMemorySize = Translation.KBToGB(double.Parse(obj["TotalVisibleMemorySize"].ToString())) ?? "";
                        }
                        catch { }

                    }
                }
                // EndTime is set on both paths, so the debug message below always has a duration.
                EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                EndTime = DateTime.Now;
                // After a failure, this warning is logged and is followed by the debug message,
                // both with the same elapsed time.
                ReportLogger.SendLogMessage($"{GetType().Name}, время: {(EndTime - StartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            ReportLogger.SendLogMessage($"Собрано: память, время: {(EndTime-StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);

            return this;
        }
        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, "Memory", null);
            // The timing node is included only when Report.GetTime is on, and it comes before the
            // memory elements.
            if (Report.GetTime)
            {
                node.AppendChild(base.ToXml(Xml));
            }
            XmlNode x_FreePhysicalMemory = Xml.CreateNode(XmlNodeType.Element, "FreePhysicalMemory", null);
            x_FreePhysicalMemory.InnerText = FreePhysicalMemory;
            node.AppendChild(x_FreePhysicalMemory);

            XmlNode x_FreeSpaceInPagingFiles = Xml.CreateNode(XmlNodeType.Element, "FreeSpaceInPagingFiles", null);
            x_FreeSpaceInPagingFiles.InnerText = FreeSpaceInPagingFiles;
            node.AppendChild(x_FreeSpaceInPagingFiles);

            XmlNode x_FreeVirtualMemory = Xml.CreateNode(XmlNodeType.Element, "FreeVirtualMemory", null);
            x_FreeVirtualMemory.InnerText = FreeVirtualMemory;
            node.AppendChild(x_FreeVirtualMemory);

            XmlNode x_TotalVirtualMemorySize = Xml.CreateNode(XmlNodeType.Element, "TotalVirtualMemorySize", null);
            x_TotalVirtualMemorySize.InnerText = TotalVirtualMemorySize;
            node.AppendChild(x_TotalVirtualMemorySize);

            XmlNode x_TotalVisibleMemorySize = Xml.CreateNode(XmlNodeType.Element, "TotalVisibleMemorySize", null);
            x_TotalVisibleMemorySize.InnerText = TotalVisibleMemorySize;
            node.AppendChild(x_TotalVisibleMemorySize);

            return node;
        }
        public object FromXml(XmlNode Node)
        {
            // The already-converted text is stored as it is. A missing element makes First throw,
            // and other children, such as the timing node, are ignored.
            var memory_Info = new MemoryInfo();
            var child_Nodes = Node.ChildNodes.Cast<XmlNode>();
            memory_Info.FreePhysicalMemory = child_Nodes.First(c => c.Name == "FreePhysicalMemory").InnerText;
            memory_Info.FreeSpaceInPagingFiles = child_Nodes.First(c => c.Name == "FreeSpaceInPagingFiles").InnerText;
            memory_Info.FreeVirtualMemory = child_Nodes.First(c => c.Name == "FreeVirtualMemory").InnerText;
            memory_Info.TotalVirtualMemorySize = child_Nodes.First(c => c.Name == "TotalVirtualMemorySize").InnerText;
            memory_Info.TotalVisibleMemorySize = child_Nodes.First(c => c.Name == "TotalVisibleMemorySize").InnerText;
            return memory_Info;
        }
        public override string ToString()
        {
            var text = new StringBuilder();
            text.Append("Объём свободной физической памяти = " + FreePhysicalMemory + "\n");
            text.Append("Свободно в файле подкачки = " + FreeSpaceInPagingFiles + "\n");
            text.Append("Объём свободной виртуальной памяти = " + FreeVirtualMemory + "\n");
            text.Append("Общий объем виртуальной памяти (объём видимой физической память + объём файла подкачки) = " + TotalVirtualMemorySize + "\n");
            text.Append("Объём видимой физической памяти (за вычетом неадресуемых участков) = " + TotalVisibleMemorySize);
            return text.ToString();
        }

        /// <summary>
        /// ValidateAllProperties fills the inherited error store that GetErrors reads for the
        /// memory section.
        /// </summary>
        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel() { SectionName = "Память", SectionParentName = "Оборудование", Errors = GetErrors() };
        }
        public static bool operator ==(MemoryInfo m1, MemoryInfo m2)
        {
            // Casting to object gives reference comparisons, so these checks do not call this
            // operator again. Two nulls are equal, and a null and an instance are not.
            if ((object)m2 == null) return (object)m1 == null;
            if ((object)m1 == null) return (object)m2 == null;
            return m1.FreePhysicalMemory == m2.FreePhysicalMemory &&
                m1.FreeSpaceInPagingFiles == m2.FreeSpaceInPagingFiles &&
                m1.FreeVirtualMemory == m2.FreeVirtualMemory &&
                m1.TotalVirtualMemorySize == m2.TotalVirtualMemorySize &&
                m1.TotalVisibleMemorySize == m2.TotalVisibleMemorySize;
        }
        public static bool operator !=(MemoryInfo m1, MemoryInfo m2)
        {
            if ((object)m2 == null) return (object)m1 != null;
            if ((object)m1 == null) return (object)m2 != null;
            return m1.FreePhysicalMemory != m2.FreePhysicalMemory ||
                m1.FreeSpaceInPagingFiles != m2.FreeSpaceInPagingFiles ||
                m1.FreeVirtualMemory != m2.FreeVirtualMemory ||
                m1.TotalVirtualMemorySize != m2.TotalVirtualMemorySize ||
                m1.TotalVisibleMemorySize != m2.TotalVisibleMemorySize;
        }
    }
}
