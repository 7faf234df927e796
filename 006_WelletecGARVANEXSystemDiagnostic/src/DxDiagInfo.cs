using Welletec.GARVANEX.SystemDiagnostic.Properties;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Класс, описывающий информацию о Direct X
    /// </summary>
    public class DxDiagInfo : TimeCollector, IConvertXml, IValidate
    {
        /// <summary>
        /// Отчет о состоянии Direct X
        /// </summary>
        public string DxDiagReport { get; private set; }

        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public DxDiagInfo()
        {
        }

        /// <summary>
        /// Сбор данных по Direct X
        /// </summary>
        /// <returns>Информация по Direct X</returns>
        public DxDiagInfo GetDxDiagInfo()
        {
            StartTime = DateTime.Now;
            try
            {
                // GetTempFileName creates an empty file, which is why the loop below waits for a
                // non-zero length rather than for the file to exist.
                var filepath = Path.GetTempFileName();
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = @"dxdiag.exe",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = "/whql:off /dontskip /x \"" + filepath + "\""
                };
                try
                {
                    var process = Process.Start(startInfo);
                    process.WaitForExit();
                    // A non-zero exit skips reading entirely and leaves DxDiagReport null without
                    // logging an error.
                    if (process.ExitCode == 0)
                    {
                        FileInfo fileInfo = new FileInfo(filepath);
                        // The exit code can arrive before dxdiag has finished writing the file, so
                        // this polls every 700 ms until it is non-empty and parses as XML. After
                        // two minutes the last parse error, or a timeout for a file still empty,
                        // goes to the catch below and DxDiagReport stays null.
                        DateTime deadline = DateTime.Now.AddMinutes(2);
                        while (true)
                        {
                            if (fileInfo.Length > 0)
                            {
                                try
                                {
                                    var memoryStream = new MemoryStream();
                                    XmlTextWriter xmlWriter = new XmlTextWriter(memoryStream, System.Text.Encoding.Unicode);
                                    XmlDocument result = new XmlDocument();
                                    result.Load(filepath);
                                    xmlWriter.Formatting = Formatting.Indented;
                                    xmlWriter.Indentation = 2;
                                    result.WriteContentTo(xmlWriter);
                                    xmlWriter.Flush();
                                    memoryStream.Flush();
                                    memoryStream.Position = 0;
                                    using (StreamReader sr = new StreamReader(memoryStream)) { DxDiagReport = sr.ReadToEnd(); }
                                    xmlWriter.Close(); memoryStream.Close();
                                    break;
                                }
                                catch when (DateTime.Now < deadline) { }
                            }
                            else if (DateTime.Now >= deadline)
                                throw new TimeoutException("dxdiag не записал отчет в " + filepath);
                            Thread.Sleep(700);
                            fileInfo.Refresh();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
                    throw ex;
                }
                finally
                {
                    // Runs on success and on failure, so the temp file is always removed and
                    // EndTime is always set before the timing is logged.
                    File.Delete(filepath);
                    EndTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged here and not rethrown, so callers always get this object
                // back; DxDiagReport stays null when collection failed.
                EndTime = DateTime.Now;
                ReportLogger.SendLogMessage($"{GetType().Name}, время: {(EndTime - StartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            ReportLogger.SendLogMessage($"Собрано: DxDiag, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            return this;
        }

        /// <summary>
        /// Запись в XML
        /// </summary>
        /// <param name="Xml">XML-документ</param>
        /// <returns>Класс информации по Direct X в XML-формате</returns>           
        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlDocument document = new XmlDocument();
            string xml = ToString();
            if (Report.GetTime)
            {
                // The timing element is spliced in as text right after the root start tag, so this
                // only works while the root is written exactly as "<DxDiag>" with no attributes.
                xml = xml.Replace("<DxDiag>", $"<DxDiag>\r\n<DebugTime StartTime=\"{StartTime}\" EndTime=\"{EndTime}\" ElapsedTime=\"{(EndTime - StartTime).TotalSeconds}\" />");
            }
            document.LoadXml(xml);
            // ChildNodes[1] skips the XML declaration at index 0 and takes the root element; a
            // report without a declaration would shift the root to index 0.
            return Xml.ImportNode(document.ChildNodes[1], true);
        }

        /// <summary>
        /// Десериализация из XML
        /// </summary>
        /// <param name="Node">XML-код</param>
        /// <returns>Класс информации по Direct X из XML-формата</returns>
        public object FromXml(XmlNode Node)
        {
            DxDiagInfo dxDiagInfo = new DxDiagInfo();
            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter))
                {
                    xmlWriter.Formatting = Formatting.Indented;
                    xmlWriter.Indentation = 2;
                    var list = Node.ChildNodes.Cast<XmlNode>();
                    // DebugTime is removed so a report read back from a file equals a freshly
                    // collected one. This mutates the caller's node.
                    if (list.Count(c => c.Name == "DebugTime") > 0) Node.RemoveChild(list.First(c => c.Name == "DebugTime"));
                    Node.WriteTo(xmlWriter);
                }
                // The declaration is re-added so the string matches what ToXml expects at
                // ChildNodes[0] and [1] when it is loaded again.
                dxDiagInfo.DxDiagReport = "<?xml version=\"1.0\"?>\n" + stringWriter.ToString();
            }
            return dxDiagInfo;
        }

        /// <summary>
        /// Печать отчета об информации по Direct X
        /// </summary>
        /// <returns>Информация по Direct X</returns>
        public override string ToString()
        {
            return DxDiagReport;
        }

        /// <summary>
        /// Сравнение информации по Direct X
        /// </summary>
        /// <param name="d1">Информация о Direct X первого компьютера</param>
        /// <param name="d2">Информация о Direct X второго компьютера</param>
        /// <returns>Значение, равна ли информация по Direct X одного компьютера информации по Direct X другого компьютера</returns>
        public static bool operator ==(DxDiagInfo d1, DxDiagInfo d2)
        {
            // The casts to object avoid calling this operator recursively. Two instances are equal
            // only when their report strings match exactly, so any difference in formatting or
            // timing counts as a change.
            if ((object)d2 == null)
                return (object)d1 == null;
            if ((object)d1 == null)
                return (object)d2 == null;
            return d1.DxDiagReport == d2.DxDiagReport;
        }

        /// <summary>
        /// Сравнение информации по Direct X
        /// </summary>
        /// <param name="d1">Информация о Direct X первого компьютера</param>
        /// <param name="d2">Информация о Direct X второго компьютера</param>
        /// <returns>Значение, не равна ли информация по Direct X одного компьютера информации по Direct X другого компьютера</returns>
        public static bool operator !=(DxDiagInfo d1, DxDiagInfo d2)
        {
            if ((object)d2 == null)
                return (object)d1 != null;
            if ((object)d1 == null)
                return (object)d2 != null;
            return d1.DxDiagReport != d2.DxDiagReport;
        }

        /// <summary>
        /// Записать данные о DxDiag в файл
        /// </summary>
        /// <returns>XML-код</returns>
        public static string WriteDxDiagIntoFile()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "DiagnosticService", "SD_Info_dxdiag.xml");
            FileInfo file = new FileInfo(path);
            try
            {
                // Получение данных из dxdiag
                XmlDocument doc = new XmlDocument();
                var DxDiagNode = new DxDiagInfo().GetDxDiagInfo().ToXml(doc);
                doc.AppendChild(DxDiagNode);

                // Сохранение данных в файл
                // FileMode.Create truncates an existing report, so each call fully replaces the
                // previous one.
                using (FileStream fs = file.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    FileSecurity fSecurity = file.GetAccessControl();
                    // Grants read access to every authenticated user so other accounts can open
                    // the saved report.
                    fSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.Read, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                    file.SetAccessControl(fSecurity);
                    doc.Save(sw);
                }
            }
            catch (Exception ex)
            {
                // Collection and write errors are only logged; the path is still returned even
                // when the file was not written.
                ReportLogger.SendLogMessage(" " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Error);
            }

            return path;
        }

        /// <summary>
        /// Считать данные о DxDiag из файла 
        /// </summary>
        /// <returns>Данные в классе</returns>
        public static DxDiagInfo ReadDxDiagFromFile(string PathToFile)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(PathToFile);
                // Index 1 assumes the saved file starts with an XML declaration, which doc.Save
                // writes.
                return new DxDiagInfo().FromXml(doc.ChildNodes[1]) as DxDiagInfo;
            }
            catch (Exception ex)
            {
                // Rethrowing with "throw ex" resets the stack trace to this line.
                throw ex;
            }
        }

        /// <summary>
        /// Валидация класса
        /// </summary>
        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel
            {
                SectionName = "DxDiag",
                SectionParentName = "Оборудование",
                Errors = GetErrors(),
            };
        }
    }
}
