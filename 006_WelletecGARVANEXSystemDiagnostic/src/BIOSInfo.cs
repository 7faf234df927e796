/*
 * Reads BIOS identification from the WMI class Win32_BIOS into five string properties, timing the
 * read with the inherited StartTime and EndTime and logging how long it took. GetBIOSInfo fills
 * the current instance and returns it, so the call can be chained onto a new instance. ToXml
 * writes the values as child elements of a BIOS element, putting the inherited timing node first
 * when Report.GetTime is set. FromXml reads those elements back into a new instance. Validate
 * wraps the inherited validation errors in a WarningModel for the BIOS section, and the == and !=
 * operators compare the five properties by value.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class BIOSInfo : TimeCollector, IConvertXml, IValidate
    {

        [PropertyHeader("Версия SMBIOS")]
        public string SMBIOSBIOSVersion { get; private set; }

        [PropertyHeader("Изготовитель")]
        public string Manufacturer { get; private set; }

        [PropertyHeader("Название")]
        public string Name { get; private set; }


        [PropertyHeader("Серийный номер")]
        public string SerialNumber { get; private set; }

        [PropertyHeader("Версия")]
        public string Version { get; private set; }

        public BIOSInfo()
        { }
        public BIOSInfo GetBIOSInfo()
        {
            // StartTime is set before the query, so the logged duration covers both the WMI call
            // and the property reads.
            StartTime = DateTime.Now;
            
            try
            {
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_BIOS");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (var objReturnCollection = searcher.Get())
                {
                    // Each returned object overwrites all five properties, so if there are several
                    // BIOS objects the last one's values remain; if there are none, every property
                    // stays null.
                    foreach (ManagementObject obj in objReturnCollection)
                    {

                        // A null WMI value is stored as an empty string. An exception here is
                        // swallowed, so properties set before the failure keep their new values
                        // and the rest keep their earlier ones.
                        try
                        {
                            Manufacturer = (obj["Manufacturer"] ?? "").ToString();
                            SMBIOSBIOSVersion = (obj["SMBIOSBIOSVersion"] ?? "").ToString();
                            Name = (obj["Name"] ?? "").ToString();
                            SerialNumber = (obj["SerialNumber"] ?? "").ToString();
                            Version = (obj["Version"] ?? "").ToString();
                        }
                        catch { }

                    }
                }
                // EndTime is set on both the success path and the catch path, so the debug message
                // after the try block always has a duration to report.
                EndTime = DateTime.Now;

            }
            catch (Exception ex)
            {
                EndTime = DateTime.Now;
                // After a failure this warning is logged and the debug message below is logged as
                // well, both with the same elapsed time.
                ReportLogger.SendLogMessage($"{GetType().Name}, время: {(EndTime - StartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);

            }
            ReportLogger.SendLogMessage($"Собрано: BIOS, время: {(EndTime-StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);

            return this;

        }
        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode To_xml = Xml.CreateNode(XmlNodeType.Element, "BIOS", null);
            // The base-class timing node is added only when the Report.GetTime flag is on, and it
            // comes before the data elements.
            if (Report.GetTime)
            {
                To_xml.AppendChild(base.ToXml(Xml));
            }
            XmlNode element = Xml.CreateNode(XmlNodeType.Element, "SMBIOSBIOSVersion", null);
            element.InnerText = SMBIOSBIOSVersion;
            To_xml.AppendChild(element);

            element = Xml.CreateNode(XmlNodeType.Element, "Manufacturer", null);
            element.InnerText = Manufacturer;
            To_xml.AppendChild(element);

            element = Xml.CreateNode(XmlNodeType.Element, "Name", null);
            element.InnerText = Name;
            To_xml.AppendChild(element);


            element = Xml.CreateNode(XmlNodeType.Element, "SerialNumber", null);
            element.InnerText = SerialNumber;
            To_xml.AppendChild(element);

            element = Xml.CreateNode(XmlNodeType.Element, "Version", null);
            element.InnerText = Version;
            To_xml.AppendChild(element);

            return To_xml;
        }
        public object FromXml(XmlNode Node)
        {
            // Builds a fresh instance rather than filling this one. Each value is found by element
            // name, so element order does not matter. A missing element makes First throw
            // InvalidOperationException, and children not named here, such as the timing node, are
            // ignored.
            var biosInfo = new BIOSInfo();
            var childNodes = Node.ChildNodes.Cast<XmlNode>();

            biosInfo.SMBIOSBIOSVersion = childNodes.First(c => c.Name == "SMBIOSBIOSVersion").InnerText;
            biosInfo.Manufacturer = childNodes.First(c => c.Name == "Manufacturer").InnerText;
            biosInfo.Name = childNodes.First(c => c.Name == "Name").InnerText;
            biosInfo.SerialNumber = childNodes.First(c => c.Name == "SerialNumber").InnerText;
            biosInfo.Version = childNodes.First(c => c.Name == "Version").InnerText;

            return biosInfo;
        }
        public override string ToString()
        {
            var str = new StringBuilder();
            str.Append("Версия SMBIOS = " + SMBIOSBIOSVersion + "\n");
            str.Append("Изготовитель = " + Manufacturer + "\n");
            str.Append("Название = " + Name + "\n");
            str.Append("Серийной номер = " + SerialNumber + "\n");
            str.Append("Версия = " + Version);
            return str.ToString();
        }
        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel() { SectionName = "BIOS", SectionParentName="Оборудование", Errors = GetErrors() };
        }

        public static bool operator ==(BIOSInfo b1, BIOSInfo b2)
        {
            // The casts to object make these reference comparisons, so the null checks do not call
            // this operator again. For example, two nulls return true at the first check, and a
            // null b1 with a non-null b2 returns false at the second.
            if ((object)b2 == null) return (object)b1 == null;
            if ((object)b1 == null) return (object)b2 == null;
            return b1.SMBIOSBIOSVersion == b2.SMBIOSBIOSVersion &&
               b1.Manufacturer == b2.Manufacturer &&
               b1.Name == b2.Name &&
               b1.SerialNumber == b2.SerialNumber &&
               b1.Version == b2.Version;
        }

        public static bool operator !=(BIOSInfo b1, BIOSInfo b2)
        {
            if ((object)b2 == null) return (object)b1 != null;
            if ((object)b1 == null) return (object)b2 != null;
            return b1.SMBIOSBIOSVersion != b2.SMBIOSBIOSVersion ||
               b1.Manufacturer != b2.Manufacturer ||
               b1.Name != b2.Name ||
               b1.SerialNumber != b2.SerialNumber ||
               b1.Version != b2.Version;
        }

    }
}
