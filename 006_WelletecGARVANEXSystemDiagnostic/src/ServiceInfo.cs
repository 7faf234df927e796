/*
 * Holds one service's properties as plain strings. They are filled positionally by GetServiceInfo
 * or from a Service XML element by FromXml, and ToXml writes them back as child elements named
 * after each property. ToString turns the record into Russian-labelled lines, passing the
 * enumerated fields through the Translation lookup and falling back to the raw text when that
 * lookup throws. Validate reports the record's own property errors under the services section, and
 * the equality operators compare the stored strings one by one.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class ServiceInfo : ObservableValidator, IConvertXml, IValidate
    {
        /// <summary>
        /// Every property starts as an empty string, so a record made by the bare constructor
        /// renders, serialises and compares with empty text instead of null. The setters are
        /// private, so only GetServiceInfo and FromXml change the values.
        /// </summary>
        [PropertyHeader("Имя службы")]
        public string Name { get; private set; } = "";

        /// <summary>
        /// Status, DesktopInteract, ErrorControl, ServiceType, StartMode, AcceptPause, AcceptStop,
        /// Started and State go through the Translation lookup in ToString; the other fields are
        /// printed exactly as stored.
        /// </summary>
        [PropertyHeader("Статус")]
        public string Status { get; private set; } = "";

        /// <summary>
        /// Kept as text even though it is numeric, so it is written to XML and compared exactly as
        /// received.
        /// </summary>
        [PropertyHeader("Код завершения")]
        public string ExitCode { get; private set; } = "";

        [PropertyHeader("Разрешение на взаимодействие с рабочим столом")]
        public string DesktopInteract { get; private set; } = "";

        [PropertyHeader("Способ реакции на ошибку при запуске службы")]
        public string ErrorControl { get; private set; } = "";

        /// <summary>
        /// Printed and serialised verbatim; as an ordinary string a path differing only in letter
        /// case still makes two records unequal.
        /// </summary>
        [PropertyHeader("Путь к исполняемому файлу")]
        public string PathName { get; private set; } = "";

        [PropertyHeader("Способ размещения службы в хост-процессе")]
        public string ServiceType { get; private set; } = "";

        [PropertyHeader("Режим запуска")]
        public string StartMode { get; private set; } = "";

        [PropertyHeader("Служба допускает установку на паузу")]
        public string AcceptPause { get; private set; } = "";

        [PropertyHeader("Служба допускает остановку")]
        public string AcceptStop { get; private set; } = "";

        [PropertyHeader("Описание")]
        public string Description { get; private set; } = "";

        [PropertyHeader("Отображаемое имя")]
        public string DisplayName { get; private set; } = "";

        /// <summary>
        /// Stored as text. Because == compares it, the same service observed under a different
        /// process identifier compares unequal.
        /// </summary>
        [PropertyHeader("Идентификатор хост-процесса")]
        public string ProcessId { get; private set; } = "";

        [PropertyHeader("Cлужба запущена")]
        public string Started { get; private set; } = "";

        [PropertyHeader("Учетная запись входа в систему")]
        public string StartName { get; private set; } = "";

        [PropertyHeader("Текущее состояние")]
        public string State { get; private set; } = "";

        /// <summary>
        /// Parameterless so that FromXml and callers can create an empty record and fill it
        /// afterwards.
        /// </summary>
        public ServiceInfo()
        {

        }
        /// <summary>
        /// Получить содержимое службы из входных параметров
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Status"></param>
        /// <param name="ExitCode"></param>
        /// <param name="DesktopInteract"></param>
        /// <param name="ErrorControl"></param>
        /// <param name="PathName"></param>
        /// <param name="ServiceType"></param>
        /// <param name="StartMode"></param>
        /// <param name="AcceptPause"></param>
        /// <param name="AcceptStop"></param>
        /// <param name="Description"></param>
        /// <param name="DisplayName"></param>
        /// <param name="ProcessId"></param>
        /// <param name="Started"></param>
        /// <param name="StartName"></param>
        /// <param name="State"></param>
        /// <returns></returns>
        public ServiceInfo GetServiceInfo(string Name, string Status, string ExitCode,
            string DesktopInteract, string ErrorControl, string PathName, string ServiceType,
            string StartMode, string AcceptPause, string AcceptStop, string Description,
            string DisplayName, string ProcessId, string Started, string StartName, string State)
        {
            // All sixteen parameters are strings, so swapped arguments compile without complaint
            // and the mapping is purely positional. The assignment order below differs from the
            // parameter order, which has no effect.
            this.Name = Name;
            this.Status = Status;
            this.ExitCode = ExitCode;
            this.DesktopInteract = DesktopInteract;
            this.ErrorControl = ErrorControl;
            this.PathName = PathName;
            this.ServiceType = ServiceType;
            this.AcceptPause = AcceptPause;
            this.AcceptStop = AcceptStop;
            this.Description = Description;
            this.DisplayName = DisplayName;
            this.ProcessId = ProcessId;
            this.Started = Started;
            this.StartMode = StartMode;
            this.StartName = StartName;
            this.State = State;

            // Returns this instance, so a caller can chain new ServiceInfo().GetServiceInfo(...).
            return this;
        }
        public XmlNode ToXml(XmlDocument Xml)
        {
            // Writes each property as a child element named after the property, in a fixed order.
            // FromXml finds the elements by those same names, so renaming one here without
            // changing FromXml breaks the round trip.
            XmlNode Service = Xml.CreateNode(XmlNodeType.Element, "Service", null);
            XmlNode nodeName;

            // One variable is reused for every element, and each element is appended before the
            // variable is reassigned, so every element is kept.
            nodeName = Xml.CreateNode(XmlNodeType.Element, "Name", null);
            nodeName.InnerText = Name;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "Status", null);
            nodeName.InnerText = Status;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "ExitCode", null);
            nodeName.InnerText = ExitCode;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "DesktopInteract", null);
            nodeName.InnerText = DesktopInteract;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "ErrorControl", null);
            nodeName.InnerText = ErrorControl;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "PathName", null);
            nodeName.InnerText = PathName;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "ServiceType", null);
            nodeName.InnerText = ServiceType;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "StartMode", null);
            nodeName.InnerText = StartMode;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "AcceptPause", null);
            nodeName.InnerText = AcceptPause;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "AcceptStop", null);
            nodeName.InnerText = AcceptStop;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "Description", null);
            nodeName.InnerText = Description;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "DisplayName", null);
            nodeName.InnerText = DisplayName;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "ProcessId", null);
            nodeName.InnerText = ProcessId;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "Started", null);
            nodeName.InnerText = Started;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "StartName", null);
            nodeName.InnerText = StartName;
            Service.AppendChild(nodeName);
            nodeName = Xml.CreateNode(XmlNodeType.Element, "State", null);
            nodeName.InnerText = State;
            Service.AppendChild(nodeName);

            return Service;
        }

        public object FromXml(XmlNode Node)
        {
            // Fields are looked up by element name, so the order of children does not matter and a
            // duplicated element yields its first occurrence. A missing element makes First throw
            // InvalidOperationException, which fails the whole record. An empty element reads back
            // as an empty string.
            ServiceInfo serviceInfo = new ServiceInfo();
            var childrenNodes = Node.ChildNodes.Cast<XmlNode>();

            serviceInfo.Name = childrenNodes.First(c => c.Name == "Name").InnerText;
            serviceInfo.Status = childrenNodes.First(c => c.Name == "Status").InnerText;
            serviceInfo.ExitCode = childrenNodes.First(c => c.Name == "ExitCode").InnerText;
            serviceInfo.DesktopInteract = childrenNodes.First(c => c.Name == "DesktopInteract").InnerText;
            serviceInfo.ErrorControl = childrenNodes.First(c => c.Name == "ErrorControl").InnerText;
            serviceInfo.PathName = childrenNodes.First(c => c.Name == "PathName").InnerText;
            serviceInfo.ServiceType = childrenNodes.First(c => c.Name == "ServiceType").InnerText;
            serviceInfo.StartMode = childrenNodes.First(c => c.Name == "StartMode").InnerText;
            serviceInfo.AcceptPause = childrenNodes.First(c => c.Name == "AcceptPause").InnerText;
            serviceInfo.AcceptStop = childrenNodes.First(c => c.Name == "AcceptStop").InnerText;
            serviceInfo.Description = childrenNodes.First(c => c.Name == "Description").InnerText;
            serviceInfo.DisplayName = childrenNodes.First(c => c.Name == "DisplayName").InnerText;
            serviceInfo.ProcessId = childrenNodes.First(c => c.Name == "ProcessId").InnerText;
            serviceInfo.Started = childrenNodes.First(c => c.Name == "Started").InnerText;
            serviceInfo.StartName = childrenNodes.First(c => c.Name == "StartName").InnerText;
            serviceInfo.State = childrenNodes.First(c => c.Name == "State").InnerText;

            return serviceInfo;
        }

        public override string ToString()
        {
            // Builds one Russian-labelled line per field; the label text here differs in places
            // from the PropertyHeader captions.
            StringBuilder text = new StringBuilder();

            text.Append($"Имя службы = {this.Name}\n");
            // Any exception from the lookup is swallowed and the raw value is printed instead, so
            // an untranslatable value never stops the report.
            try
            {
                text.Append($"Статус = {Translation.Translations[this.Status]}\n");
            }
            catch
            {
                text.Append($"Статус = {this.Status}\n");
            }
            text.Append($"Код завершения = {this.ExitCode}\n");
            try
            {
                text.Append($"Разрешение на взаимодействие с рабочим столом = {Translation.Translations[this.DesktopInteract]}\n");
            }
            catch
            {
                text.Append($"Разрешение на взаимодействие с рабочим столом = {this.DesktopInteract}\n");
            }
            try
            {
                text.Append($"Способ реакции на ошибку при запуске службы = {Translation.Translations[this.ErrorControl]}\n");
            }
            catch
            {
                text.Append($"Способ реакции на ошибку при запуске службы = {this.ErrorControl}\n");
            }
            text.Append($"Путь к исполняемому файлу = {this.PathName}\n");
            try
            {
                text.Append($"Способ размещения службы в хост-процессе = {Translation.Translations[this.ServiceType]}\n");
            }
            catch
            {
                text.Append($"Способ размещения службы в хост-процессе = {this.ServiceType}\n");
            }
            try
            {
                text.Append($"Режим запуска = {Translation.Translations[this.StartMode]}\n");
            }
            catch
            {
                text.Append($"Режим запуска = {this.StartMode}\n");
            }
            try
            {
                text.Append($"Служба допускает установку на паузу = {Translation.Translations[this.AcceptPause]}\n");
            }
            catch
            {
                text.Append($"Служба допускает установку на паузу = {this.AcceptPause}\n");
            }
            try
            {
                text.Append($"Служба допускает остановку = {Translation.Translations[this.AcceptStop]}\n");
            }
            catch
            {
                text.Append($"Служба допускает остановку = {this.AcceptStop}\n");
            }
            text.Append($"Описание = {this.Description}\n");
            text.Append($"Отображаемое имя = {this.DisplayName}\n");
            text.Append($"Идентификатор хост-процесса службы = {this.ProcessId}\n");
            try
            {
                text.Append($"Признак того, что служба была запущена = {Translation.Translations[this.Started]}\n");
            }
            catch
            {
                text.Append($"Признак того, что служба была запущена = {this.Started}\n");
            }
            text.Append($"Учетная запись, используемая для входа в систему = {this.StartName}\n");
            try
            {
                // Unlike every other line, the final line has no trailing newline.
                text.Append($"Текущее состояние = {Translation.Translations[this.State]}");
            }
            catch
            {
                text.Append($"Текущее состояние = {this.State}");
            }
            return text.ToString();
        }

        public WarningModel Validate()
        {
            // Reports only this record's own attribute-based property errors, under the services
            // section of the environment group.
            ValidateAllProperties();
            return new WarningModel { SectionName = "Службы", SectionParentName = "Окружение", Errors = GetErrors() };
        }

        public static bool operator ==(ServiceInfo s1, ServiceInfo s2)
        {
            // Null is tested with 'is null' because '== null' inside this operator would call it
            // again.
            if (s2 is null)
                return s1 is null;
            else if (s1 is null)
                return s2 is null;

            // Compares the listed fields with ordinal string equality. Null and empty text differ,
            // so a record read from XML, which holds empty strings, and one filled with null
            // arguments compare unequal.
            return s1.Name == s2.Name &&
                s1.Status == s2.Status &&
                s1.ExitCode == s2.ExitCode &&
                s1.DesktopInteract == s2.DesktopInteract &&
                s1.ErrorControl == s2.ErrorControl &&
                s1.PathName == s2.PathName &&
                s1.ServiceType == s2.ServiceType &&
                s1.StartMode == s2.StartMode &&
                s1.AcceptPause == s2.AcceptPause &&
                s1.AcceptStop == s2.AcceptStop &&
                s1.Description == s2.Description &&
                s1.DisplayName == s2.DisplayName &&
                s1.ProcessId == s2.ProcessId &&
                s1.StartName == s2.StartName &&
                s1.State == s2.State;
        }

        public static bool operator !=(ServiceInfo s1, ServiceInfo s2)
        {
            // Kept as the field-by-field negation of ==, so a field added to one operator must
            // also be added to the other.
            if (s2 is null)
                return !(s1 is null);
            else if (s1 is null)
                return !(s2 is null);

            return s1.Name != s2.Name ||
                s1.Status != s2.Status ||
                s1.ExitCode != s2.ExitCode ||
                s1.DesktopInteract != s2.DesktopInteract ||
                s1.ErrorControl != s2.ErrorControl ||
                s1.PathName != s2.PathName ||
                s1.ServiceType != s2.ServiceType ||
                s1.StartMode != s2.StartMode ||
                s1.AcceptPause != s2.AcceptPause ||
                s1.AcceptStop != s2.AcceptStop ||
                s1.Description != s2.Description ||
                s1.DisplayName != s2.DisplayName ||
                s1.ProcessId != s2.ProcessId ||
                s1.StartName != s2.StartName ||
                s1.State != s2.State;
        }
    }
}
