/*
 * Gathers identification data for a workstation: general information and the list of user sessions
 * parsed from the output of the quser command. GetIdentificationInfo runs both collectors at the
 * same time, and each collector fills its property only while that property is still null. ToXml
 * writes the common fields directly under an Identification element, followed by a QUsers element;
 * FromXml reads that same layout back. QUserStartTime and QUserEndTime are written by GetQUsers
 * and read by ToXml. ToXml reads IdentificationCommonInformation outside any try block, so that
 * property must be set first, either by the collectors or by FromXml.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Контейнер общей информации и текущих сессий пользователей рабочей станции.
    /// </summary>
    public class IdentificationInfo : TimeCollector, IConvertXml, IValidate
    {
        /// <summary>
        /// Общая информация
        /// </summary>
        public IdentificationCommonInformation IdentificationCommonInformation { get; set; }

        /// <summary>
        /// Список сессий пользователей
        /// </summary>
        public List<QUserInfo> QUsers { get; set; }

        /// <summary>
        /// Timing of the quser run only, kept apart from the inherited StartTime and EndTime; ToXml
        /// writes it inside the QUsers element when Report.GetTime is set.
        /// </summary>
        private DateTime QUserStartTime;

        private DateTime QUserEndTime;


        /// <summary>
        /// Конструктор
        /// </summary>
        public IdentificationInfo() { }

        /// <summary>
        /// Возвращает идентификационную информацию
        /// </summary>
        /// <returns>Возвращает объект с идентификационной информацией о данном экземпляре</returns>
        public IdentificationInfo GetIdentificationInfo()
        {
            // StartTime is set before the try block so the catch block can still compute a
            // duration.
            StartTime = DateTime.Now;
            try
            {
                // Parallel.Invoke returns only after both actions finish, and any exception
                // reaches the catch below wrapped in an AggregateException; the two actions write
                // different properties.
                Parallel.Invoke(
                    () => GetCommonInformation(),
                    () => GetQUsers()
                    );

                EndTime = DateTime.Now;
            }

            catch (Exception ex)
            {
                EndTime = DateTime.Now;
                ReportLogger.SendLogMessage(string.Format("{0}, время: {1} сек.: {2}\r\n{3}\r\n", this.GetType().Name, (EndTime - StartTime).TotalSeconds, ex.Message, ex.StackTrace), MessageTypes.Warning);
            }
            // Logged on both the success path and the failure path, so a duration is always
            // reported.
            ReportLogger.SendLogMessage(string.Format("Собрано: идентификационная информация, время: {0} сек.\r\n", (EndTime - StartTime).TotalSeconds), MessageTypes.Debug);
            return this;
        }

        /// <summary>
        /// Заполняет общую информацию
        /// </summary>
        public void GetCommonInformation()
        {
            // Because of this null check, a repeated call or an object filled by FromXml keeps its
            // existing data.
            if (IdentificationCommonInformation == null)
            {
                IdentificationCommonInformation = new IdentificationCommonInformation().GetCommonInformationInfo();
            }
        }

        /// <summary>
        /// Заполняет информацию о текущих сессиях пользователей
        /// </summary>
        public void GetQUsers()
        {
            // QUsers is set to an empty list before quser starts, so a failed run still leaves a
            // non-null list, and a second call does not retry.
            if (QUsers == null)
            {
                try
                {
                    QUserStartTime = DateTime.Now;
                    QUsers = new List<QUserInfo>();
                    // Output is redirected, which requires UseShellExecute to be false, and it is
                    // decoded with code page 866.
                    ProcessStartInfo processStart = new ProcessStartInfo
                    {
                        FileName = "quser",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        StandardOutputEncoding = System.Text.Encoding.GetEncoding(866)
                    };
                    Process process = new Process
                    {
                        StartInfo = processStart
                    };
                    using (Process pc = process)
                    {
                        if (pc.Start())
                        {
                            // The whole output is read only after the process exits.
                            pc.WaitForExit();
                            // Byte order mark detection is disabled, so the configured code page
                            // 866 is always used.
                            using (StreamReader reader = new StreamReader(pc.StandardOutput.BaseStream, pc.StandardOutput.CurrentEncoding, false))
                            {
                                int i = 0;
                                while (reader.Peek() >= 0)
                                {
                                    string line = reader.ReadLine();
                                    ReportLogger.SendLogMessage(line, MessageTypes.Debug);
                                    // The line with index 0 is the column header and is skipped.
                                    if (i > 0)
                                    {
                                        try
                                        {
                                            // The token count decides the layout. Seven or more
                                            // tokens means the session name column is present:
                                            // user, session, id, state, idle time, logon date,
                                            // logon time. With exactly six, for example a session
                                            // that has no session name, the session name is passed
                                            // as empty and the other fields shift left by one.
                                            // Trimming '>' removes the marker of the current
                                            // session. DateTime.Parse uses the current culture.
                                            string[] split = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                            ReportLogger.SendLogMessage(string.Join("\t", split) + "\r\n", MessageTypes.Debug);
                                            if (split.Length > 6)
                                                QUsers.Add(new QUserInfo().GetQUserInfo(
                                                    split[0].Trim(new char[] { '>' }),
                                                    split[1],
                                                    split[2],
                                                    split[3],
                                                    split[4],
                                                    DateTime.Parse(split[5] + " " + split[6])));
                                            else
                                                QUsers.Add(new QUserInfo().GetQUserInfo(
                                                    split[0].Trim(new char[] { '>' }),
                                                    "",
                                                    split[1],
                                                    split[2],
                                                    split[3],
                                                    DateTime.Parse(split[4] + " " + split[5])));
                                        }
                                        catch (Exception ex)
                                        {
                                            // A line that cannot be parsed, such as one with fewer
                                            // than six tokens, is logged and skipped, and the loop
                                            // continues with the next line.
                                            ReportLogger.SendLogMessage(this.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
                                        }
                                    }
                                    // Counts every line read, including the header.
                                    i++;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure to start the process or to read its output is logged as an error;
                    // any sessions already added stay in QUsers.
                    ReportLogger.SendLogMessage(this.GetType().Name + ".GetUpdates(wuau): " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Error);
                }
                finally
                {
                    // Runs in finally so the end time is recorded even when the run fails.
                    QUserEndTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Конвертирует объект в формат XML
        /// </summary>
        /// <param name="Xml">Экземпляр XML документа, для создания узлов</param>
        /// <returns>Возвращает узел</returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, "Identification", null);

            // The optional timing node comes first, before the common fields.
            if (Report.GetTime) node.AppendChild(base.ToXml(Xml));

            XmlNode itemNode;

            // Each common field becomes its own child element directly under Identification; a
            // null IdentificationCommonInformation throws here, to the caller.
            itemNode = Xml.CreateNode(XmlNodeType.Element, "Agent_ID", null);
            itemNode.InnerText = IdentificationCommonInformation.AgentId;
            node.AppendChild(itemNode);

            itemNode = Xml.CreateNode(XmlNodeType.Element, "Computer", null);
            itemNode.InnerText = IdentificationCommonInformation.MachineName;
            node.AppendChild(itemNode);

            itemNode = Xml.CreateNode(XmlNodeType.Element, "Domain", null);
            itemNode.InnerText = IdentificationCommonInformation.DomainName;
            node.AppendChild(itemNode);

            itemNode = Xml.CreateNode(XmlNodeType.Element, "LogonServer", null);
            itemNode.InnerText = IdentificationCommonInformation.LogonServer;
            node.AppendChild(itemNode);

            itemNode = Xml.CreateNode(XmlNodeType.Element, "UserName", null);
            itemNode.InnerText = IdentificationCommonInformation.UserName;
            node.AppendChild(itemNode);

            itemNode = Xml.CreateNode(XmlNodeType.Element, "UserIsAdmin", null);
            itemNode.InnerText = IdentificationCommonInformation.UserIsAdmin;
            node.AppendChild(itemNode);

            // If QUsers is null, reading Count throws, the warning is logged, and the node is
            // returned without a QUsers element.
            try
            {
                // Информация о текущих сессиях
                itemNode = Xml.CreateNode(XmlNodeType.Element, "QUsers", null);
                var att = Xml.CreateAttribute("Count");
                att.InnerText = QUsers.Count.ToString();
                itemNode.Attributes.Append(att);
                if (Report.GetTime)
                    itemNode.AppendChild(new TimeCollector(QUserStartTime, QUserEndTime).ToXml(Xml));
                foreach (var element in QUsers)
                    itemNode.AppendChild(element.ToXml(Xml));
                node.AppendChild(itemNode);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
            }

            return node;
        }

        /// <summary>
        /// Конвертирует xml в объект
        /// </summary>
        /// <param name="Node">Узел из Xml</param>
        /// <returns>Возвращает объект</returns>
        public object FromXml(XmlNode Node)
        {
            IdentificationInfo info = new IdentificationInfo();
            // A lazy view over the child nodes, used for the lookup by name below.
            var Nodes = Node.ChildNodes.Cast<XmlNode>();

            try
            {
                // Общая Информации
                info.IdentificationCommonInformation = new IdentificationCommonInformation().FromXml(Node) as IdentificationCommonInformation;
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
            }

            try
            {
                // Текущие сессии
                info.QUsers = new List<QUserInfo>();
                // First throws when there is no QUsers child; the catch then leaves info.QUsers as
                // the empty list assigned just above.
                XmlNode node = Nodes.First(c => c.Name == "QUsers");
                foreach (XmlNode _node in node.ChildNodes)
                {
                    // Children with other names, such as the timing node, are ignored.
                    if (_node.Name == "QUser") info.QUsers.Add(new QUserInfo().FromXml(_node) as QUserInfo);
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
            }

            return info;
        }

        /// <summary>
        /// Возвращает объект, предназначенный исключительно для отображения в таблице
        /// </summary>
        /// <returns>Возвращает объект</returns>
        public PropertyList ToList()
        {
            return new PropertyList(this, "Идентификационная информация");
        }

        /// <summary>
        /// Выполняет проверку соответствия свойств определению
        /// </summary>
        /// <returns>Возвращает объект с ошибками</returns>
        public WarningModel Validate()
        {
            // Only this object's own properties are validated; errors from
            // IdentificationCommonInformation and QUsers are not collected.
            ValidateAllProperties();

            var errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>(GetErrors());

            return new WarningModel()
            {
                SectionName = "Идентификационная информация",
                SectionParentName = null,
                Errors = errors
            };
        }

        /// <summary>
        /// Проверяет идентичность объекта.
        /// </summary>
        public static bool operator ==(IdentificationInfo i1, IdentificationInfo i2)
        {
            // Two null references are equal; a null and a non-null reference are not.
            if (i2 is null) return i1 is null;
            if (i1 is null) return i2 is null;

            // Equality depends only on IdentificationCommonInformation, through its own operator;
            // sessions and timings are ignored, so objects with different QUsers lists can still
            // compare equal.
            if (i1.IdentificationCommonInformation != i2.IdentificationCommonInformation) return false;

            return true;
        }
        /// <summary>
        /// Проверяет не идентичность объекта.
        /// </summary>
        public static bool operator !=(IdentificationInfo i1, IdentificationInfo i2)
        {
            if (i2 is null) return i1 is not null;
            if (i1 is null) return i2 is not null;

            // Mirrors operator ==, and returns true only when the common information differs.
            if (i1.IdentificationCommonInformation != i2.IdentificationCommonInformation) return true;
        
            return false;
        }
    }
}
