/*
 * Collects motherboard identification through a WMI query of Win32_BaseBoard. It copies six string
 * properties into this instance and times the collection in the inherited StartTime and EndTime.
 * GetBaseBoardInfo fills and returns this same instance. ToXml writes the values as child elements
 * of a BaseBoard node, and FromXml reads them back into a new instance by element name. Validate
 * wraps the errors from ValidateAllProperties in a WarningModel, and the == and != operators
 * compare the six properties as plain strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class BaseBoardInfo : TimeCollector, IConvertXml, IValidate
    {
        [PropertyHeader("Изготовитель")]
        public string Manufacturer { get; private set; }
        [PropertyHeader("Модель")]
        public string Model { get; private set; }
        [PropertyHeader("Название")]
        public string Name { get; private set; }
        [PropertyHeader("Серийный номер")]
        public string SerialNumber { get; private set; }
        [PropertyHeader("Артикул")]
        public string SKU { get; private set; }
        [PropertyHeader("Изделие")]
        public string Product { get; private set; }

        public BaseBoardInfo() : base()
        {

        }

        /// <summary>
        /// Runs the query and returns this. When the query yields several boards, each one
        /// overwrites the previous, so the last one wins. When it yields none, the properties keep
        /// their earlier values, which are null on a fresh instance.
        /// </summary>
        public BaseBoardInfo GetBaseBoardInfo()
        {
            StartTime = DateTime.Now;
            try
            {
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_baseBoard");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                using (ManagementObjectCollection devices = searcher.Get())
                {
                    foreach (ManagementObject device in devices)
                    {

                        try
                        {
                            // A missing WMI value becomes an empty string rather than null, so
                            // ToXml and the operators see "" for absent fields. An exception on
                            // one property silently skips the remaining assignments for that
                            // device only.
                            Manufacturer = (device["Manufacturer"] ?? "").ToString();
                            Model = (device["Model"] ?? "").ToString();
                            Name = (device["Name"] ?? "").ToString();
                            SerialNumber = (device["SerialNumber"] ?? "").ToString();
                            SKU = (device["SKU"] ?? "").ToString();
                            Product = (device["Product"] ?? "").ToString();
                        }
                        catch
                        {

                        }

                    }
                }
                // EndTime is set on both the success path and the failure path before logging, so
                // either message reports the real duration.
                EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                EndTime = DateTime.Now;

                ReportLogger.SendLogMessage($"{this.GetType().Name}, время: {(EndTime - StartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            // Reached after success and after a logged failure alike, so this debug line is
            // written on every call.
            ReportLogger.SendLogMessage($"Собрано: материнская плата, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            return this;
        }

        /// <summary>
        /// The timing node comes first and only when Report.GetTime is set. The six elements follow
        /// in a fixed order, though FromXml does not depend on that order.
        /// </summary>
        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode BaseBoard = Xml.CreateNode(XmlNodeType.Element, "BaseBoard", null);
            if (Report.GetTime)
            {
                BaseBoard.AppendChild(base.ToXml(Xml));
            }
            XmlNode BaseBoardPart = Xml.CreateNode(XmlNodeType.Element, "Manufacturer", null);
            BaseBoardPart.InnerText = Manufacturer;
            BaseBoard.AppendChild(BaseBoardPart);
            BaseBoardPart = Xml.CreateNode(XmlNodeType.Element, "Model", null);
            BaseBoardPart.InnerText = Model;
            BaseBoard.AppendChild(BaseBoardPart);
            BaseBoardPart = Xml.CreateNode(XmlNodeType.Element, "Name", null);
            BaseBoardPart.InnerText = Name;
            BaseBoard.AppendChild(BaseBoardPart);
            BaseBoardPart = Xml.CreateNode(XmlNodeType.Element, "SerialNumber", null);
            BaseBoardPart.InnerText = SerialNumber;
            BaseBoard.AppendChild(BaseBoardPart);
            BaseBoardPart = Xml.CreateNode(XmlNodeType.Element, "SKU", null);
            BaseBoardPart.InnerText = SKU;
            BaseBoard.AppendChild(BaseBoardPart);
            BaseBoardPart = Xml.CreateNode(XmlNodeType.Element, "Product", null);
            BaseBoardPart.InnerText = Product;
            BaseBoard.AppendChild(BaseBoardPart);
            return BaseBoard;
        }

        /// <summary>
        /// Looks up each element by name among the direct children, so order does not matter, but a
        /// missing element makes First throw InvalidOperationException. Any timing element is
        /// ignored, and the result is a new instance, not this.
        /// </summary>
        public object FromXml(XmlNode Node)
        {
            var b = new BaseBoardInfo();
            var nodes = Node.ChildNodes.Cast<XmlNode>();
            b.Manufacturer = nodes.First(c => c.Name == "Manufacturer").InnerText;
            b.Model = nodes.First(c => c.Name == "Model").InnerText;
            b.Name = nodes.First(c => c.Name == "Name").InnerText;
            b.SerialNumber = nodes.First(c => c.Name == "SerialNumber").InnerText;
            b.SKU = nodes.First(c => c.Name == "SKU").InnerText;
            b.Product = nodes.First(c => c.Name == "Product").InnerText;
            return b;
        }

        public override string ToString()
        {
            StringBuilder Str = new StringBuilder();
            Str.Append("Изготовитель = " + Manufacturer + "\n");
            Str.Append("Модель = " + Model + "\n");
            Str.Append("Название = " + Name + "\n");
            Str.Append("Серийный номер = " + SerialNumber + "\n");
            Str.Append("Артикул = " + SKU + "\n");
            Str.Append("Изделие = " + Product);


            return Str.ToString();
        }

        /// <summary>
        /// Returns the errors from ValidateAllProperties under the motherboard section, whose
        /// parent section is hardware.
        /// </summary>
        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel
            {
                SectionName = "Материнская плата",
                SectionParentName = "Оборудование",
                Errors = GetErrors()
            };
        }

        /// <summary>
        /// Two null references are equal, and one null with one non-null are not. Otherwise all six
        /// strings must match exactly, ordinally and case-sensitively.
        /// </summary>
        public static bool operator ==(BaseBoardInfo b1, BaseBoardInfo b2)
        {
            if ((object)b2 == null)
                return (object)b1 == null;
            if ((object)b1 == null)
                return (object)b2 == null;
            return (b1.Manufacturer == b2.Manufacturer &&
                   b1.Model == b2.Model &&
                   b1.Name == b2.Name &&
                   b1.SerialNumber == b2.SerialNumber &&
                   b1.SKU == b2.SKU &&
                   b1.Product == b2.Product);
        }

        /// <summary>
        /// Mirror of ==, returning true as soon as any one of the six strings differs.
        /// </summary>
        public static bool operator !=(BaseBoardInfo b1, BaseBoardInfo b2)
        {
            if ((object)b2 == null)
                return (object)b1 != null;
            if ((object)b1 == null)
                return (object)b2 != null;
            return (b1.Manufacturer != b2.Manufacturer ||
                       b1.Model != b2.Model ||
                       b1.Name != b2.Name ||
                       b1.SerialNumber != b2.SerialNumber ||
                       b1.SKU != b2.SKU ||
                       b1.Product != b2.Product);
        }
    }
}
