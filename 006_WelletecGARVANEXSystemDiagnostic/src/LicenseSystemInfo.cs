/*
 * Finds a guardant_server.ini file, reads its host, port and enabled settings, probes the server
 * with a TCP connect and keeps the results as strings for a diagnostic report.
 * GetLicenseSystemInfo fills the instance and has to run before ToXml or Validate, because those
 * only read the stored values. ToXml writes the values under a LicenseSystem element, and FromXml
 * builds a fresh instance from such an element for later comparison. Validate wraps the errors
 * from GetErrors into a WarningModel for the Guardant section.
 */
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.ComponentModel.DataAnnotations;
using System;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Информация о параметрах и статусе соединения с сервером системы защиты
    /// </summary>
    public class LicenseSystemInfo: TimeCollector, IConvertXml, IValidate
    {
        #region Свойства

        /// <summary>
        /// IP-адрес или DNS имя сервера
        /// </summary>
        [PropertyHeader("Адрес сервера лицензий")]
        public string Host { get; set; }

        /// <summary>
        /// Порт на который необходимо подключаться
        /// </summary>
        private string Port = "3189";

        /// <summary>
        /// Тип системы защиты
        /// </summary>
        [PropertyHeader("Тип лицензии")]
        public string LicenseSystemType { get; set; }

        /// <summary>
        /// Проверка доступности
        /// </summary>
        [PropertyHeader("Сервер доступен")]
        public string IsAlive { get; set; }

        #endregion

        /// <summary>
        /// FromXml creates its instances through this constructor, so their Port keeps the default
        /// 3189, because FromXml does not read it back.
        /// </summary>
        public LicenseSystemInfo() { }
        /// <summary>
        /// Получение данных об указанном сервере системы защиты
        /// </summary>
        /// <returns>Экземпляр класса с заполненными данными</returns>
        public LicenseSystemInfo GetLicenseSystemInfo()
        {
            string iniFileName = "guardant_server.ini";
            // The common application data folder is tried first, and the fallbacks below are used
            // only when no file exists there.
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", iniFileName);
            if (!System.IO.File.Exists(path))
            {
                // The second choice is the folder named by WELLETEC_COD_PATH, with the file
                // directly inside it. If that variable is empty, the user profile's WELLETEC
                // folder is used, even if the file is also absent there.
                string codPath = GetCodPath();
                if (!string.IsNullOrEmpty(codPath))
                    path = System.IO.Path.Combine(codPath, iniFileName);
                else
                    path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "WELLETEC", iniFileName);
            }
            // When no file is found anywhere, no probe is made: Host is empty, the type is
            // reported as HASP and IsAlive holds the translation of "True".
            if (!System.IO.File.Exists(path))
            {
                Host = string.Empty;

                LicenseSystemType = LicenseType.HASP.ToString();
                IsAlive = Translation.Translations[true.ToString()];
                return this;
            }

            var ini = System.IO.File.ReadAllLines(path);
            // Takes the first line starting with "host" and the trimmed text after its last '='.
            // For example, "host = server1" yields "server1", and a missing line yields an empty
            // string.
            string host = ini.FirstOrDefault(item => item.StartsWith("host"))?.Split('=').LastOrDefault()?.Trim() ?? string.Empty;
            // The port from the file replaces the default one.
            string port = ini.FirstOrDefault(item => item.StartsWith("port"))?.Split('=').LastOrDefault()?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(port))
                Port = port;
            string enabled = ini.FirstOrDefault(item => item.StartsWith("enabled"))?.Split('=').LastOrDefault()?.Trim() ?? string.Empty;
            LicenseType type = LicenseType.Guardant;
            if (!string.IsNullOrEmpty(enabled))
            {
                // A non-numeric enabled value makes int.Parse throw out of this method. 0 maps to
                // the enum member with value 0 and any other number to value 1, while a missing
                // entry keeps Guardant.
                int i = int.Parse(enabled);
                type = (LicenseType)(i == 0 ? 0 : 1);
            }
            Host = host;
            LicenseSystemType = type.ToString();
            // The probe result is turned into "True" or "False" by bool.ToString, and that text is
            // the key into Translation.Translations.
            IsAlive = Translation.Translations[CheckServer(Host, Port).ToString()];
            return this;
        }
		/// <summary>
		/// Стандартизированный интерфейс для проверки значений пригодных к испольованию
		/// </summary>
		/// <returns></returns>
		public WarningModel Validate()
        {
            ValidateAllProperties();
            var warning = new WarningModel
            {
                SectionName = "Система защиты Guardant",
                SectionParentName = "Окружение",
                Errors = GetErrors()
            };
            return warning;
        }
        /// <summary>
        /// Конвертер в XML для формирования отчета
        /// </summary>
        /// <param name="Xml">Ссылка на целевой объект document</param>
        /// <returns></returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // When Report.GetTime is set, the base class's timing XML becomes the first child,
            // ahead of Host, Port, LicenseSystemType and IsAlive.
            XmlNode head = Xml.CreateNode(XmlNodeType.Element, "LicenseSystem", null);

            if (Report.GetTime) { head.AppendChild(base.ToXml(Xml)); }
            XmlNode child = Xml.CreateNode(XmlNodeType.Element, "Host", null);
            child.InnerText = Host;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "Port", null);
            child.InnerText = Port;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "LicenseSystemType", null);
            child.InnerText = LicenseSystemType;
            head.AppendChild(child);

            child = Xml.CreateNode(XmlNodeType.Element, "IsAlive", null);
            child.InnerText = IsAlive;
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
            // Only Host, LicenseSystemType and IsAlive are read. First throws
            // InvalidOperationException when one of those elements is missing, and nothing here
            // catches it.
            var licenseInfo = new LicenseSystemInfo();
            IEnumerable<XmlNode> collection = Node.ChildNodes.Cast<XmlNode>();

            licenseInfo.Host = collection.First(c => c.Name == "Host").InnerText;
            licenseInfo.LicenseSystemType = collection.First(c => c.Name == "LicenseSystemType").InnerText;
            licenseInfo.IsAlive = collection.First(c => c.Name == "IsAlive").InnerText;
            return licenseInfo;
        }
        

        /// <summary>
        /// Проверяет доступность сервера
        /// </summary>
        /// <param name="host">IP-адрес сервера</param>
        /// <param name="port">Порт</param>
        /// <returns>Доступен ли сервер системы защиты</returns>
        private bool CheckServer(string host, string port)
        {
            // Opens an IPv4 TCP socket. A port string that does not parse as an integer gives
            // false without any connection attempt.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                bool isAlive = false;
                int iport;
                if (int.TryParse(port, out iport))
                {
                    try
                    {
                        // Connect blocks until the connection is made or fails. Only a
                        // SocketException counts as unreachable; any other exception leaves the
                        // method.
                        socket.Connect(host, iport);
                        isAlive = true;
                    }
                    catch (SocketException){}
                    finally
                    {
                        if (socket.Connected)
                            socket.Close();
                    }
                }
                return isAlive;
            }
        }     

        private string GetCodPath()
        {
            // The machine-level variable wins, and the process environment is read only when the
            // machine value is null or empty.
            string codPath = Environment.GetEnvironmentVariable("WELLETEC_COD_PATH", EnvironmentVariableTarget.Machine);
            if (string.IsNullOrEmpty(codPath))
                codPath = Environment.GetEnvironmentVariable("WELLETEC_COD_PATH");
            return codPath;
        }
    }
}
