/*
 * Holds the settings of one network connection as twelve strings that the caller supplies through
 * GetNetworkInfo; nothing here queries the system itself. ToXml writes them as child elements of a
 * Network element, and FromXml reads them back by element name into a new instance, so both must
 * use the same names. ToString renders a text block, translating DHCPEnabled and
 * TcpipNetbiosOptions where possible. The == and != operators compare all twelve values, so a
 * stored snapshot can be checked against a fresh one. Validate runs the ObservableValidator checks
 * and wraps the errors into a WarningModel.
 */
using System.Text;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Информация о сетевых подключениях
    /// </summary>
    public class NetworkInfo : ObservableValidator, IConvertXml, IValidate
    {
        #region Свойства

        /// <summary>
        /// Описание подключения
        /// </summary>
        [PropertyHeader("Описание подключения")]
        public string Caption { get; private set; }

        /// <summary>
        /// IP-адрес
        /// </summary>
        [PropertyHeader("IP-адрес")]
        public string IPAddress { get; private set; }

        /// <summary>
        /// Маска подсети
        /// </summary>
        [PropertyHeader("Маска подсети")]
        public string IPSubnet { get; private set; }

        /// <summary>
        /// Шлюз по умолчанию
        /// </summary>
        [PropertyHeader("Основной шлюз")]
        public string DefaultIPGateway { get; private set; }
     
        /// <summary>
        /// Использование DHCP
        /// </summary>
        [PropertyHeader("DHCP включен")]
        public string DHCPEnabled { get; private set; }

        /// <summary>
        /// Сервер DHCP
        /// </summary>
        [PropertyHeader("Сервер DHCP")]
        public string DHCPServer { get; private set; }

        /// <summary>
        /// Получение аренды IP клиентом
        /// </summary>
        [PropertyHeader("Аренда получена")]
        public string DHCPLeaseObtained { get; private set; }

        /// <summary>
        /// Срок окончания аренды IP
        /// </summary>
        [PropertyHeader("Аренда истекает")]
        public string DHCPLeaseExpires { get; private set; }

        /// <summary>
        /// IP-адрес предпочитаемого сервера DNS
        /// </summary>
        [PropertyHeader("Предпочитаемый сервер DNS")]
        public string PrefferedDNSServer { get; private set; }

        /// <summary>
        /// IP-адрес альтернативного DNS сервера
        /// </summary>
        [PropertyHeader("Альтернативный сервер DNS")]
        public string AlternateDNSServer { get; private set; }

        /// <summary>
        /// IP-адрес сервера WINS
        /// </summary>
        [PropertyHeader("Сервер WINS")]
        public string WINSPrimaryServer { get; private set; }        

        /// <summary>
        /// Holds the raw option value. ToString reads it as an integer index into
        /// Translation.TcpipNetbiosOptions, and the XML keeps it under an element named
        /// LogonServer.
        /// </summary>
        [PropertyHeader("Признак исп. потокола NetBIOS поверх TCP/IP")]
        public string TcpipNetbiosOptions { get; private set; }

        #endregion

        /// <summary>
        /// Получение данных о сетевом подключении
        /// </summary>
        /// <param name="Caption">Описание подключения</param>
        /// <param name="IPAddress">IP-адрес</param>
        /// <param name="IPSubnet">Маска подсети</param>
        /// <param name="DefaultIPGateway">Шлюз по умолчанию</param>
        /// <param name="DHCPEnabled">Использование DHCP</param>
        /// <param name="DHCPServer">Сервер DHCP</param>
        /// <param name="DHCPLeaseObtained">Получение аренды IP клиентом</param>
        /// <param name="DHCPLeaseExpires">Срок окончания аренды IP</param>
        /// <param name="PrefferedDNSServer">IP-адрес предпочитаемого сервера DNS</param>
        /// <param name="AlternateDNSServer">IP-адрес альтернативного DNS сервера</param>
        /// <param name="WINSPrimaryServer">IP-адрес сервера WINS</param>
        /// <param name="TcpipNetbiosOptions">Признак использования протокола NetBIOS поверх TCP/IP</param>
        /// <returns>Экземпляр класса с заполненными данными</returns>
        public NetworkInfo GetNetworkInfo(string Caption, string IPAddress, string IPSubnet, string DefaultIPGateway, string DHCPEnabled, string DHCPServer, string DHCPLeaseObtained, string DHCPLeaseExpires, 
            string PrefferedDNSServer, string AlternateDNSServer, string WINSPrimaryServer, string TcpipNetbiosOptions)
        {
            // Every property is overwritten and this is returned, so a caller can write new
            // NetworkInfo().GetNetworkInfo(...). The private setters leave this method and FromXml
            // as the only writers.
            this.Caption = Caption;
            this.IPAddress = IPAddress;
            this.IPSubnet = IPSubnet;
            this.DefaultIPGateway = DefaultIPGateway;
            this.DHCPEnabled = DHCPEnabled;
            this.DHCPServer = DHCPServer;
            this.DHCPLeaseObtained = DHCPLeaseObtained; 
            this.DHCPLeaseExpires = DHCPLeaseExpires;
            this.PrefferedDNSServer = PrefferedDNSServer;
            this.AlternateDNSServer = AlternateDNSServer;
            this.WINSPrimaryServer = WINSPrimaryServer;
            this.TcpipNetbiosOptions = TcpipNetbiosOptions;
            return this;
        }
        /// <summary>
        /// Конвертер в XML для операции формирования отчета
        /// </summary>
        /// <param name="Xml">Ссылка на целевой объект document</param>
        /// <returns></returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // There is one child element per property, each holding that property's text. FromXml
            // looks them up by name, so reordering them here does not break reading, but renaming
            // them does.
            XmlNode head = Xml.CreateNode(XmlNodeType.Element, "Network", null);

            XmlNode child = Xml.CreateNode(XmlNodeType.Element, "Caption", null);
            child.InnerText = Caption;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "IPAddress", null);
            child.InnerText = IPAddress;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "IPSubnet", null);
            child.InnerText = IPSubnet;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "DefaultIPGateway", null);
            child.InnerText = DefaultIPGateway;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "DHCPEnabled", null);
            child.InnerText = DHCPEnabled;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "DHCPServer", null);
            child.InnerText = DHCPServer;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "DHCPLeaseObtained", null);
            child.InnerText = DHCPLeaseObtained;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "DHCPLeaseExpires", null);
            child.InnerText = DHCPLeaseExpires;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "PrefferedDNSServer", null);
            child.InnerText = PrefferedDNSServer;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "AlternateDNSServer", null);
            child.InnerText = AlternateDNSServer;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "WINSPrimaryServer", null);
            child.InnerText = WINSPrimaryServer;
            head.AppendChild(child);

            // TcpipNetbiosOptions is written under the element name LogonServer, and FromXml reads
            // it from that same name, so both sides must change together.
            child = Xml.CreateNode(XmlNodeType.Element, "LogonServer", null);
            child.InnerText = TcpipNetbiosOptions;
            head.AppendChild(child);

            return head;
        }

        /// <summary>
        /// Конвертер из XML в объект для последующего сравнения
        /// </summary>
        /// <param name="Node">Ссылка на узел в дереве XML</param>
        /// <returns></returns>
        public object FromXml(XmlNode Node)
        {
            // Builds a separate instance rather than filling this one, so the result can be
            // compared with == against the live data.
            var networkInfo = new NetworkInfo();

            // Cast turns the XmlNodeList into an IEnumerable so LINQ can search it. Text and
            // comment nodes carry names such as #text or #comment, so they never match.
            IEnumerable<XmlNode> collection = Node.ChildNodes.Cast<XmlNode>();

            // First takes the first child with the given name, so a duplicate element is ignored.
            // A missing element throws InvalidOperationException, which this method does not
            // catch, unlike ProcessInfo.FromXml.
            networkInfo.Caption = collection.First(c => c.Name == "Caption").InnerText;
            networkInfo.IPAddress = collection.First(c => c.Name == "IPAddress").InnerText;
            networkInfo.IPSubnet = collection.First(c => c.Name == "IPSubnet").InnerText;
            networkInfo.DefaultIPGateway = collection.First(c => c.Name == "DefaultIPGateway").InnerText;
            networkInfo.DHCPEnabled = collection.First(c => c.Name == "DHCPEnabled").InnerText;
            networkInfo.DHCPServer = collection.First(c => c.Name == "DHCPServer").InnerText;
            networkInfo.DHCPLeaseObtained = collection.First(c => c.Name == "DHCPLeaseObtained").InnerText;
            networkInfo.DHCPLeaseExpires = collection.First(c => c.Name == "DHCPLeaseExpires").InnerText;
            networkInfo.PrefferedDNSServer = collection.First(c => c.Name == "PrefferedDNSServer").InnerText;
            networkInfo.AlternateDNSServer = collection.First(c => c.Name == "AlternateDNSServer").InnerText;
            networkInfo.WINSPrimaryServer = collection.First(c => c.Name == "WINSPrimaryServer").InnerText;
            networkInfo.TcpipNetbiosOptions = collection.First(c => c.Name == "LogonServer").InnerText;
            return networkInfo;
        }
        /// <summary>
        /// Формирует информацию о сетевом подключени в строковом представлении
        /// </summary>
        /// <returns>Строку с основными параметрами</returns>
        public override string ToString()
        {
            // Each line ends with a \n newline except the NetBIOS line, so the text has no
            // trailing newline.
            StringBuilder s = new StringBuilder();
            s.Append("Описание подключения = " + Caption + "\n");
            s.Append("Основной IP-адрес = " + IPAddress + "\n");
            s.Append("Маска подсети = " + IPSubnet + "\n");
            s.Append("Основной шлюз = " + DefaultIPGateway + "\n");
            try
            {
                // DHCPEnabled is used as a key into Translation.Translations. If the lookup
                // throws, for example for a value that has no entry, the catch writes the raw
                // value instead.
                s.Append("DHCP включен = " + Translation.Translations[DHCPEnabled] + "\n");
            }
            catch
            {
                // Showing the value untranslated means an unknown DHCP value does not make
                // ToString fail.
                s.Append("DHCP включен = " + DHCPEnabled + "\n");
            }
            s.Append("Сервер DHCP = " + DHCPServer + "\n");
            s.Append("Аренда получена = " + DHCPLeaseObtained + "\n");
            s.Append("Аренда истекает = " + DHCPLeaseExpires + "\n");
            s.Append("Предпочитаемый сервер DNS = " + PrefferedDNSServer + "\n");
            s.Append("Альтернативный сервер DNS = " + AlternateDNSServer + "\n");
            s.Append("Сервер WINS = " + WINSPrimaryServer + "\n");
            try
            {
                // The raw value is parsed as an integer and used as an index into
                // Translation.TcpipNetbiosOptions, so "1" prints the entry at index 1. A
                // non-numeric value or any failing lookup falls back to printing the raw text.
                s.Append("Признак использования протокола NetBIOS поверх TCP/IP = " + Translation.TcpipNetbiosOptions[int.Parse(TcpipNetbiosOptions)]);
            }
            catch
            {
                s.Append("Признак использования протокола NetBIOS поверх TCP/IP = " + TcpipNetbiosOptions);
            }
            return s.ToString();
        }
		/// <summary>
		/// Стандартизированный интерфейс для проверки значений пригодных к испольованию
		/// </summary>
		/// <returns></returns>
		public WarningModel Validate()
        {
            // ValidateAllProperties must run first, so that GetErrors returns the errors for the
            // current property values rather than an earlier state.
            ValidateAllProperties();
            return new WarningModel
            {
                SectionName = "Сеть",
                SectionParentName = "Окружение",
                Errors = GetErrors()
            };
        }

        /// <summary>
		/// Оператор сравнения двух экземпляров класса IP-адреса и Шлюза
		/// </summary>
		/// <param name="n1">Первое значение</param>
		/// <param name="n2">Второе значение</param>
		/// <returns>Результат сравнения</returns>
		public static bool operator == (NetworkInfo n1, NetworkInfo n2) 
        {
            // The casts to object make these plain reference checks and keep them from calling
            // this operator again. Two nulls are equal, and a null and a non-null are not.
            if ((object)n2 == null)
            {
                return (object)n1 == null;
            }
            else if ((object)n1 == null)
            {
                // n2 is non-null on this path, so a null n1 gives false here.
                return (object)n2 == null;
            }
            // With both instances present, all twelve strings must match by ordinal value. A null
            // field equals only another null, not an empty string.
            return ((n1.Caption == n2.Caption) &&
                (n1.IPAddress == n2.IPAddress) && 
                (n1.IPSubnet == n2.IPSubnet) && 
                (n1.DefaultIPGateway == n2.DefaultIPGateway) &&
                (n1.DHCPEnabled == n2.DHCPEnabled) && 
                (n1.DHCPServer == n2.DHCPServer) && 
                (n1.DHCPLeaseObtained == n2.DHCPLeaseObtained) &&
                (n1.DHCPLeaseExpires == n2.DHCPLeaseExpires) && 
                (n1.PrefferedDNSServer == n2.PrefferedDNSServer) && 
                (n1.AlternateDNSServer == n2.AlternateDNSServer) &&
                (n1.WINSPrimaryServer == n2.WINSPrimaryServer) &&
                (n1.TcpipNetbiosOptions == n2.TcpipNetbiosOptions));
		}

        /// <summary>
		/// Оператор неравенства двух экземпляров класса IP-адреса и Шлюза
		/// </summary>
		/// <param name="n1">Первое значение</param>
		/// <param name="n2">Второе значение</param>
		/// <returns>Результат сравнения</returns>
		public static bool operator != (NetworkInfo n1, NetworkInfo n2) 
        {
            // Mirrors ==: a null on one side only gives true, and two nulls give false.
            if ((object)n2 == null)
            {
                return (object)n1 != null;
            }
            else if ((object)n1 == null)
            {
                return (object)n2 != null;
            }
            // Any single differing field makes the result true. This is the negation of the
            // conjunction in ==, so a != b always equals !(a == b).
            return ((n1.Caption != n2.Caption) ||
                (n1.IPAddress != n2.IPAddress) ||
                (n1.IPSubnet != n2.IPSubnet) ||
                (n1.DefaultIPGateway != n2.DefaultIPGateway) ||
                (n1.DHCPEnabled != n2.DHCPEnabled) ||
                (n1.DHCPServer != n2.DHCPServer) ||
                (n1.DHCPLeaseObtained != n2.DHCPLeaseObtained) ||
                (n1.DHCPLeaseExpires != n2.DHCPLeaseExpires) ||
                (n1.PrefferedDNSServer != n2.PrefferedDNSServer) ||
                (n1.AlternateDNSServer != n2.AlternateDNSServer) ||
                (n1.WINSPrimaryServer != n2.WINSPrimaryServer) ||
                (n1.TcpipNetbiosOptions != n2.TcpipNetbiosOptions));
        }
    }
}
