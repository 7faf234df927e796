/*
 * Gathers a diagnostic snapshot of the machine into seven sections (identification, operating
 * system, environment, hardware, user, files and event-log files), converts it to and from XML,
 * validates it and renders it as text. GetReport runs the section collectors concurrently with
 * Parallel.Invoke, stamps the inherited StartTime and EndTime, reports progress through a lazily
 * created Informator and sets Ready. ToXml writes a "Report" element whose children FromXml reads
 * back into a new Report, leaving a section null when its element is missing or unreadable. The
 * section properties are shared state: the user, file and event-log collectors run only while
 * their section is still null, and Clear sets them back to null so they can be gathered again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Отчет о собранной информации
    /// </summary>
    public class Report: TimeCollector, IConvertXml, IValidate
    {
        /// <summary>
        /// Информатор
        /// </summary>
        private Informator informator;
        /// <summary>
        /// Информатор
        /// </summary>
        public Informator Informator
        {
            // Creates the Informator on first read, so callers never get null from this property.
            // An instance passed to SetInformator is returned as is, and once one exists every
            // AddPercent call from this report goes to that same object.
            get
            {
                if (informator == null)
                    informator = new Informator();
                return informator;
            }
        }
        /// <summary>
        /// Версия
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Идентификационная информация
        /// </summary>
        public IdentificationInfo Identification { get; set; }
        /// <summary>
        /// Операционная система
        /// </summary>
        public OperatingSystemInfo OperatingSystem { get; set; }
        /// <summary>
        /// Окружение
        /// </summary>
        public EnvironmentInfo Environment { get; set; }
        /// <summary>
        /// Оборудование
        /// </summary>
        public HardwareInfo Hardware { get; set; }
        /// <summary>
        /// Пользователь
        /// </summary>
        public UserInfo User { get; set; }
        /// <summary>
        /// О файловой системы
        /// </summary>
        public FileSystemInfo FileSystem { get; set; }
        /// <summary>
        /// О системных логах в файловой
        /// </summary>
        public EventLogSystemInfo FileSystemSystemLogs { get; set; }
        /// <summary>
        /// Признак готовности
        /// </summary>
        public bool Ready { get; set; } = false;
        /// <summary>
        /// Путь к файлу
        /// </summary>
        public string FilePath { get; set; } = "";
        /// <summary>
        /// Конструктор
        /// </summary>
        public Report()
        {
            // Only four sections are created up front. User, FileSystem and FileSystemSystemLogs
            // stay null, which lets their null-guarded collectors run the first time and lets
            // ToString print its fallback text for a missing user.
            Identification = new IdentificationInfo();
            OperatingSystem = new OperatingSystemInfo();
            Environment = new EnvironmentInfo();
            Hardware = new HardwareInfo();
            
            // Version is read from the assembly that contains this class. FromXml first sets its
            // own "??" placeholder and then overwrites it from the SD_Info element, so a report
            // read back can carry a different value than one built locally.
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Получить отчет
        /// </summary>
        /// <returns>Отчет</returns>
        public Report GetReport()
        {
            // StartTime and EndTime are inherited TimeCollector values. The debug line below uses
            // them for the elapsed seconds, and ToXml writes them out.
            StartTime = DateTime.Now;
            // The local files folder is deleted recursively and recreated before any collector
            // starts, so the file-system pass begins with an empty folder. This happens on the
            // calling thread, whereas the selective overload does it inside the parallel file
            // lambda.
            if (Directory.Exists(FileSystemInfo.LocalFilesFolderPath))
                Directory.Delete(FileSystemInfo.LocalFilesFolderPath, true);
            Directory.CreateDirectory(FileSystemInfo.LocalFilesFolderPath);
            try
            {
                // All seven collectors run concurrently, and Parallel.Invoke returns only after
                // every one has finished. If any of them throws, the others still complete and
                // keep their sections, and the failures arrive together as one AggregateException
                // that is caught below. The shares the collectors pass to AddPercent add up to 71
                // (5+5+15+15+1+15+15).
                Parallel.Invoke(
                    () => GetIdentificationInfo(),
                    () => GetOSInfo(),
                    () => GetEnvironmentInfo(),
                    () => GetHardware(),
                    () => GetUser(),
                    () => GetFileSystem(),
                    () => GetFileSystemLogs()
                    );
            }
            catch (Exception ex)
            {
                // Only the aggregate's message and stack trace are logged. Execution still falls
                // through to Ready = true, with whichever sections were filled in.
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Error);
                EndTime = DateTime.Now;
            }
            finally
            {
                // EndTime is stamped in finally, so the duration logged below covers both a
                // successful run and a failed one.
                EndTime = DateTime.Now;
            }
            // The elapsed time is logged as fractional seconds. For example, an EndTime 12.5
            // seconds after StartTime logs 12.5.
            ReportLogger.SendLogMessage(string.Format("Сбор отчета завершен, время: {0} сек.\r\n", (EndTime - StartTime).TotalSeconds), MessageTypes.Debug);
            // FilePath is cleared only in this overload; the selective GetReport leaves it
            // untouched.
            FilePath = "";
            // Ready is set even when a collector failed, so it marks that collection finished, not
            // that every section is present.
            Ready = true;
            return this;
        }

        /// <summary>
        /// Получить отчет
        /// </summary>
        /// <param name="CollectId">Собирать идентификационную информацию</param>
        /// <param name="CollectOS">Собирать информацию об операционной системе</param>
        /// <param name="CollectEnv">Собирать информацию об окружении</param>
        /// <param name="CollectHard">Собирать информацию об оборудовании</param>
        /// <param name="CollectUser">Собирать информацию о пользователе</param>
        /// <param name="CollectFile">Собирать информацию о файлах</param>
        /// <param name="CollectSystemLogs">Собирать журналы</param>
        /// <param name="UserName">Пользователь для проверки реестра. При null под проверяется под текущей сеансом</param>
        /// <param name="PathToDxDiag">Путь к файлу DxDiag от другого компьютера</param>
        /// <returns>Отчет</returns>
        public Report GetReport(
            bool CollectId,
            bool CollectOS,
            bool CollectEnv,
            bool CollectHard,
            bool CollectUser,
            bool CollectFile,
            bool CollectSystemLogs,
            string UserName = null,
            string PathToDxDiag = null
            )
        {
            // Unlike the parameterless overload, this one does not wipe the local files folder up
            // front. That happens only inside the file lambda, and only when CollectFile is true.
            // Disabled sections keep whatever value they already had, including the constructor
            // defaults.
            StartTime = DateTime.Now;
            try
            {
                // Each flag is tested inside its own lambda, so all seven actions are always
                // scheduled and the disabled ones return at once. Hardware uses the DxDiag-file
                // overload only when PathToDxDiag is non-empty; a null or empty path collects from
                // the local machine. UserName is passed through even when null, which asks for the
                // current session.
                Parallel.Invoke(
                    () => { if (CollectId) GetIdentificationInfo(); },
                    () => { if (CollectOS) GetOSInfo(); },
                    () => { if (CollectEnv) GetEnvironmentInfo(); },
                    () => { if (CollectHard) { if (String.IsNullOrEmpty(PathToDxDiag)) GetHardware(); else GetHardware(PathToDxDiag); } },
                    () => { if (CollectUser) GetUser(UserName); },
                    () =>
                    {
                        // Delete, recreate and GetFileSystem run in sequence within this one
                        // lambda. The file collector therefore always starts on a freshly created
                        // folder, even though the other sections are being gathered at the same
                        // time.
                        if (CollectFile)
                        {
                            if (Directory.Exists(FileSystemInfo.LocalFilesFolderPath))
                                Directory.Delete(FileSystemInfo.LocalFilesFolderPath, true);
                            Directory.CreateDirectory(FileSystemInfo.LocalFilesFolderPath);
                            GetFileSystem();
                        }
                    },
                    () => { if (CollectSystemLogs) GetFileSystemLogs(); }
                    );
                // EndTime is set on the success path here and again in the catch, so the debug
                // line below always has this run's end time.
                EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                EndTime = DateTime.Now;
                // The error line already includes the elapsed seconds, because EndTime was set
                // just before it.
                ReportLogger.SendLogMessage($"{GetType().Name}, время: {(EndTime - StartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Error);
            }
            // The debug line is written and Ready is set even after a failure; FilePath keeps its
            // previous value here.
            ReportLogger.SendLogMessage(string.Format("Собран отчет, время: {0} сек.\r\n", (EndTime - StartTime).TotalSeconds), MessageTypes.Debug);
            Ready = true;
            return this;
        }

        /// <summary>
        /// Получить идентификационную информацию
        /// </summary>
        public void GetIdentificationInfo()
        {
            // The whole section is replaced on every call. The user, file and log collectors
            // differ: they are skipped once their section exists.
            Identification = new IdentificationInfo().GetIdentificationInfo();
            // Each collector passes its fixed share to AddPercent after storing its section. The
            // shares are 5 here and for the OS, 15 for environment, hardware, files and logs, and
            // 1 for the user.
            Informator.AddPercent(5);
        }
        /// <summary>
        /// Получить информацию о операционной системе
        /// </summary>
        public void GetOSInfo()
        {
            OperatingSystem = new OperatingSystemInfo().GetOperatingSystemInfo();
            Informator.AddPercent(5);
        }
        /// <summary>
        /// Получить информацию о окружении
        /// </summary>
        public void GetEnvironmentInfo()
        {
            Environment = new EnvironmentInfo().GetEnvironmentInfo();
            Informator.AddPercent(15);
        }
        /// <summary>
        /// Получить информацию об оборудовании
        /// </summary>
        public void GetHardware()
        {
            Hardware = new HardwareInfo().GetHardwareInfo();
            Informator.AddPercent(15);
        }
        /// <summary>
        /// Получить информацию об оборудовании
        /// </summary>
        /// <param name="PathToDxDiagFile">Путь к файлу DxDiag от другого компьютера</param>
        public void GetHardware(string PathToDxDiagFile)
        {
            // Collects hardware from the given DxDiag file and, unlike the parameterless overload,
            // does not call AddPercent. A full run that uses a file path therefore passes 56 in
            // total instead of 71.
            Hardware = new HardwareInfo().GetHardwareInfo(PathToDxDiagFile);
        }
        /// <summary>
        /// Получить информацию о пользователе
        /// </summary>
        public void GetUser()
        {
            // Because of the null guard, a second GetReport on the same object keeps the first
            // user data. Clear sets User back to null so it can be gathered again.
            if (User == null)
            {
                // Passing null asks for the current session's user, the same as calling
                // GetUser(string) with a null name.
                User = new UserInfo().GetUserInfo(null);
                Informator.AddPercent(1);
            }
        }
        /// <summary>
        /// Получить информацию о пользователе
        /// </summary>
        /// <param name="UserName">Имя пользователя, для которого получать информацию - если null, то для текущей сессии</param>
        public void GetUser(string UserName)
        {
            // The name is honoured only the first time. Once User is set, a later call with
            // another UserName keeps the earlier data and does not call AddPercent.
            if (User == null)
            {
                User = new UserInfo().GetUserInfo(UserName);
                Informator.AddPercent(1);
            }
        }
        /// <summary>
        /// Получить информацию о файловой системе
        /// </summary>
        public void GetFileSystem()
        {
            // Guarded the same way as GetUser: repeated collection reuses the first file-system
            // data until Clear sets it to null. AddPercent is called only when the section is
            // actually built.
            if (FileSystem == null)
            {
                FileSystem = new FileSystemInfo().GetFileSystemInfo();
                Informator.AddPercent(15);
            }
        }
        /// <summary>
        /// Получить информацию о журналах Windows в файловой системе
        /// </summary>
        public void GetFileSystemLogs()
        {
            if (FileSystemSystemLogs == null)
            {
                // The same null guard as GetFileSystem applies, so the log section is built once
                // per report and reset only by Clear.
                FileSystemSystemLogs = new EventLogSystemInfo().GetEventLogSystemInfo();
                Informator.AddPercent(15);
            }
        }

        /// <summary>
        /// Получить идентификационную информацию
        /// </summary>
        /// <param name="Progress">Доля работы по сбору</param>
        /// <param name="StatusMessage">Текст сообщения</param>
        public void GetIdentificationInfo(out int Progress, out string StatusMessage)
        {
            // These out-parameter variants hand progress back to the caller instead of using
            // Informator. Across the seven, the shares add up to 85 (10+10+20+20+10+10+5).
            Progress = 10;
            StatusMessage = "Собрана идентификационная информация...";
            Identification = new IdentificationInfo().GetIdentificationInfo();
        }
        /// <summary>
        /// Получить информацию о операционной системе
        /// </summary>
        /// <param name="Progress">Доля работы по сбору</param>
        /// <param name="StatusMessage">Текст сообщения</param>
        public void GetOSInfo(out int Progress, out string StatusMessage)
        {
            Progress = 10;
            StatusMessage = "Собрана информация об операционной системе...";
            OperatingSystem = new OperatingSystemInfo().GetOperatingSystemInfo();
        }
        /// <summary>
        /// Получить информацию о окружении
        /// </summary>
        /// <param name="Progress">Доля работы по сбору</param>
        /// <param name="StatusMessage">Текст сообщения</param>
        public void GetEnvironmentInfo(out int Progress, out string StatusMessage)
        {
            Progress = 20;
            StatusMessage = "Собрана информация об окружении...";
            Environment = new EnvironmentInfo().GetEnvironmentInfo();
        }
        /// <summary>
        /// Получить информацию об оборудовании
        /// </summary>
        /// <param name="Progress">Доля работы по сбору</param>
        /// <param name="StatusMessage">Текст сообщения</param>
        public void GetHardware(out int Progress, out string StatusMessage)
        {
            Progress = 20;
            StatusMessage = "Собрана информация об оборудовании...";
            Hardware = new HardwareInfo().GetHardwareInfo();
        }
        /// <summary>
        /// Получить информацию о пользователе
        /// </summary>
        /// <param name="Progress">Доля работы по сбору</param>
        /// <param name="StatusMessage">Текст сообщения</param>
        public void GetUser(out int Progress, out string StatusMessage)
        {
            Progress = 10;
            StatusMessage = "Собрана информация о пользователе...";
            // As in the Informator-based overload, the user is gathered only while User is null.
            // The warning line below is still written on every call, whether or not collection
            // happened.
            if (User == null)
                User = new UserInfo().GetUserInfo(null);
            ReportLogger.SendLogMessage(GetType().Name + ": СОБРАНА UserInfo\r\n", MessageTypes.Warning);
        }
        /// <summary>
        /// Получить информацию о файловой системе
        /// </summary>
        /// <param name="Progress">Доля работы по сбору</param>
        /// <param name="StatusMessage">Текст сообщения</param>
        public void GetFileSystem(out int Progress, out string StatusMessage)
        {
            Progress = 10;
            StatusMessage = "Собрана информация о файлах...";
            // Progress and the message are assigned on every call, whether or not the null guard
            // lets collection run.
            if (this.FileSystem == null)
                this.FileSystem = new FileSystemInfo().GetFileSystemInfo();
        }
        /// <summary>
        /// Получить информацию о журналах Windows в файловой системе
        /// </summary>
        /// <param name="Progress">Доля работы по сбору</param>
        /// <param name="StatusMessage">Текст сообщения</param>
        public void GetFileSystemSystemLogs(out int Progress, out string StatusMessage)
        {
            Progress = 5;
            StatusMessage = "Собрана информация о журналах Windows...";
            // The same guard applies as in GetFileSystem(out, out). The share of 5 reported here
            // is the smallest of the seven.
            if (this.FileSystemSystemLogs == null)
                this.FileSystemSystemLogs = new EventLogSystemInfo().GetEventLogSystemInfo();
        }

        /// <summary>
        /// Получить XML-узел
        /// </summary>
        /// <param name="Xml">Документ</param>
        /// <returns>XML-узел</returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // Builds one "Report" element and appends its parts in a fixed order: header,
            // identification, OS, environment, hardware, user, files, logs. Each part has its own
            // try block, so a null or failing section is logged as a warning and left out while
            // the rest are still written. The element is created through Xml but not attached to
            // it, so the caller must append the returned node.
            XmlNode node = Xml.CreateElement("Report");
            /* Время сбора данных и часовой пояс */
            
            try
            {
                // The "SD_Info3" element carries only the assembly version, as an attribute.
                // FromXml finds it as any child whose name contains "SD_Info".
                XmlNode _xml = Xml.CreateNode(XmlNodeType.Element, "SD_Info3", null);
                XmlAttribute _xmlAtt = Xml.CreateAttribute("Version");
                _xmlAtt.InnerText = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                _xml.Attributes.Append(_xmlAtt);
                node.AppendChild(_xml);
                // GetTime is a static readonly field initialised to true, so the inherited
                // TimeCollector element holding StartTime and EndTime is written here.
                if (GetTime)
                {
                    node.AppendChild(base.ToXml(Xml));
                }
                _xml = Xml.CreateNode(XmlNodeType.Element, "Time", null);
                // The identification section's values are used only when Identification, its
                // common information and its QUsers list are all non-null. Otherwise the current
                // local time is written with the invariant pattern dd.MM.yyyy HH:mm:ss: day first,
                // 24-hour clock.
                if (this.Identification != null && this.Identification.IdentificationCommonInformation != null && this.Identification.QUsers != null)
                    _xml.InnerText = this.Identification.IdentificationCommonInformation.DateTime;
                else
                    _xml.InnerText = DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                node.AppendChild(_xml);
                _xml = Xml.CreateNode(XmlNodeType.Element, "TimeZone", null);
                // TimeZone uses the same three-part null test as Time and falls back to the local
                // zone's display name, so both elements always come from the same source.
                if (this.Identification != null && this.Identification.IdentificationCommonInformation != null && this.Identification.QUsers != null)
                    _xml.InnerText = this.Identification.IdentificationCommonInformation.TimeZone;
                else
                    _xml.InnerText = TimeZoneInfo.Local.DisplayName;
                node.AppendChild(_xml);

            }
            catch (Exception ex)
            {
                // A failure in the header stops the remaining header elements, but the section
                // elements that follow are still attempted.
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // Идентификационная информация
            try
            {
                // Identification is publicly settable and may be null, for example after FromXml
                // failed to read it. The resulting exception is caught and only this element is
                // omitted.
                XmlNode _identification = Identification.ToXml(Xml);
                node.AppendChild(_identification);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // Операционная система
            try
            {
                XmlNode _operatingSystem = OperatingSystem.ToXml(Xml);
                node.AppendChild(_operatingSystem);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // Окружение
            try
            {
                XmlNode _environment = Environment.ToXml(Xml);
                node.AppendChild(_environment);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // Оборудование
            try
            {
                XmlNode _hardware = Hardware.ToXml(Xml);
                node.AppendChild(_hardware);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // Пользователь
            try
            {
                // User stays null until a user collector runs, for example after a selective
                // GetReport with CollectUser false. This call then throws, the error is logged as
                // a warning, and no user element is written.
                XmlNode _user = User.ToXml(Xml);
                node.AppendChild(_user);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // Файловая система
            try
            {
                // FileSystem and FileSystemSystemLogs also start out null, so they are written
                // only after their collectors or FromXml have filled them.
                XmlNode _fileSystem = FileSystem.ToXml(Xml);
                node.AppendChild(_fileSystem);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // Журналы Windows
            try
            {
                XmlNode _eventsLogs = FileSystemSystemLogs.ToXml(Xml);
                node.AppendChild(_eventsLogs);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // The returned node may hold only the header when every section failed; section errors
            // never reach the caller as exceptions.
            return node;
            
        }
        /// <summary>
        /// Получить XML-узел
        /// </summary>
        /// <param name="Xml">Документ</param>
        /// <param name="GetId">Добавлять идентификационную информацию</param>
        /// <param name="GetOS">Добавлять информацию об операционной системе</param>
        /// <param name="GetEnv">Добавлять информацию об окружении</param>
        /// <param name="GetHard">Добавлять информацию об оборудовании</param>
        /// <param name="GetUser">Добавлять информацию о пользователе</param>
        /// <param name="GetFile">Добавлять информацию о файлах</param>
        /// <param name="GetSystem">Добавлять информацию о журналах</param>
        /// <returns>XML-узел</returns>
        public XmlNode ToXml(XmlDocument Xml, bool GetId, bool GetOS, bool GetEnv, bool GetHard, bool GetUser, bool GetFile, bool GetSystem)
        {
            // Same layout as ToXml(XmlDocument), but each section is appended only when its flag
            // is true. A false flag omits the element without touching the property, so a
            // populated section can be left out.
            XmlNode node = Xml.CreateElement("Report");
            /* Время сбора данных и часовой пояс */
            
            try
            {
                XmlNode _xml = Xml.CreateNode(XmlNodeType.Element, "SD_Info3", null);
                XmlAttribute _xmlAtt = Xml.CreateAttribute("Version");
                _xmlAtt.InnerText = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                _xml.Attributes.Append(_xmlAtt);
                node.AppendChild(_xml);
                if (GetTime)
                {
                    // Timing is written through a new TimeCollector built from StartTime and
                    // EndTime, rather than through the base-class serializer the other overload
                    // calls.
                    TimeCollector times = new TimeCollector(StartTime, EndTime);
                    node.AppendChild(times.ToXml(Xml));
                }
                _xml = Xml.CreateNode(XmlNodeType.Element, "Time", null);
                // When the fallback applies, this overload writes DateTime.Now in the current
                // culture's default format. The Time text can therefore differ in shape from the
                // invariant dd.MM.yyyy HH:mm:ss the other overload writes.
                if (this.Identification != null && this.Identification.IdentificationCommonInformation != null && this.Identification.QUsers != null)
                    _xml.InnerText = this.Identification.IdentificationCommonInformation.DateTime;
                else
                    _xml.InnerText = System.DateTime.Now.ToString();
                node.AppendChild(_xml);
                _xml = Xml.CreateNode(XmlNodeType.Element, "TimeZone", null);
                if (this.Identification != null && this.Identification.IdentificationCommonInformation != null && this.Identification.QUsers != null)
                    _xml.InnerText = this.Identification.IdentificationCommonInformation.TimeZone;
                else
                    _xml.InnerText = TimeZoneInfo.Local.DisplayName;
                node.AppendChild(_xml);

            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // Идентификационная информация
            if (GetId)
            {
                try
                {
                    XmlNode _identification = Identification.ToXml(Xml);
                    node.AppendChild(_identification);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                }
            }

            // Операционная система
            if (GetOS)
            {
                try
                {
                    XmlNode _operatingSystem = OperatingSystem.ToXml(Xml);
                    node.AppendChild(_operatingSystem);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                }
            }

            // Окружение
            if (GetEnv)
            {
                try
                {
                    XmlNode _environment = Environment.ToXml(Xml);
                    node.AppendChild(_environment);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                }
            }

            // Оборудование
            if (GetHard)
            {
                try
                {
                    XmlNode _hardware = Hardware.ToXml(Xml);
                    node.AppendChild(_hardware);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                }
            }

            // Пользователь
            if (GetUser)
            {
                try
                {
                    XmlNode _user = User.ToXml(Xml);
                    node.AppendChild(_user);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                }
            }

            // Файловая система
            if (GetFile)
            {
                try
                {
                    XmlNode _fileSystem = FileSystem.ToXml(Xml);
                    node.AppendChild(_fileSystem);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                }
            }

            // Журналы
            if (GetSystem)
            {
                try
                {
                    XmlNode _eventsLogs = FileSystemSystemLogs.ToXml(Xml);
                    node.AppendChild(_eventsLogs);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                }
            }

            return node;
        }
        /// <summary>
        /// Получить объект из XML-узла
        /// </summary>
        /// <param name="Node">XML-узел</param>
        /// <returns>Объект</returns>
        public object FromXml(XmlNode Node)
        {
            // Reads into a brand-new Report and returns it; the instance this is called on is not
            // changed. The new object's constructor already created four sections, but each one is
            // replaced below, with null when its element is missing or unreadable.
            Report report = new Report();
            // NodeList is a lazy sequence over the direct children only. Each First and Count
            // below rescans it, and sections are matched by element name, not by position.
            var NodeList = Node.ChildNodes.Cast<XmlNode>();
            // "??" remains the version when no child name contains "SD_Info" or when that element
            // has no Version attribute.
            report.Version = "??";
            // DefaultIfEmpty(null).First() yields null instead of throwing when nothing matches;
            // when several children match, the first in document order wins.
            XmlNode versionNode = NodeList.Where(c => c.Name.Contains("SD_Info")).DefaultIfEmpty(null).First();
            if (versionNode != null)
            {
                // The loop stops at the first attribute named Version; any other attributes are
                // only written to the debug output.
                foreach (XmlAttribute attr in versionNode.Attributes)
                {
                    if (attr.Name == "Version")
                    {
                        report.Version = attr.InnerText;
                        break;
                    }
                    else
                        Debug.WriteLine("Прочитан атрибут " + attr.Name);
                }
            }

            // Messages and AddPercent calls go to the new report's own Informator, which is
            // created on first access, not to this instance's one. The shares passed here add up
            // to 56 (5+10+15+15+1+5+5).
            report.Informator.CurrentInfo("Чтение идентификации");
            // Идентификационная информация
            try
            {
                // First throws InvalidOperationException when there is no "Identification" child.
                // That exception and any parse error are swallowed and the section becomes null.
                // The as cast also gives null if FromXml returns some other type.
                report.Identification = new IdentificationInfo().FromXml(NodeList.First(c => c.Name == "Identification")) as IdentificationInfo;
            }
            catch
            {
                report.Identification = null;
            }
            report.Informator.AddPercent(5, "Идентификация - информация прочитана");

            report.Informator.CurrentInfo("Чтение информации об ОС");
            // Операционная система
            try
            {
                // The operating-system section is read from the element named "System".
                report.OperatingSystem = new OperatingSystemInfo().FromXml(NodeList.First(c => c.Name == "System")) as OperatingSystemInfo;
            }
            catch
            {
                report.OperatingSystem = null;
            }
            report.Informator.AddPercent(10, "ОС - информация прочитана");

            report.Informator.CurrentInfo("Чтение информации об окружении");
            // Окружение
            try
            {
                // The environment section is read from the element named "Software".
                report.Environment = new EnvironmentInfo().FromXml(NodeList.First(c => c.Name == "Software")) as EnvironmentInfo;
            }
            catch
            {
                report.Environment = null;
            }
            report.Informator.AddPercent(15, "Окружение - информация прочитана");

            report.Informator.CurrentInfo("Чтение информации об оборудовании");
            // Оборудование
            try
            {
                // The element name must be exactly "Hardtware" as written here; any other name
                // leaves Hardware null.
                report.Hardware = new HardwareInfo().FromXml(NodeList.First(c => c.Name == "Hardtware")) as HardwareInfo;
            }
            catch
            {
                report.Hardware = null;
            }
            report.Informator.AddPercent(15, "Оборудование - информация прочитана");

            report.Informator.CurrentInfo("Чтение информации о пользователе");
            // Пользователь
            try
            {
                // With no "User" element, User ends up null, the same state as in a freshly
                // constructed report.
                report.User = new UserInfo().FromXml(NodeList.First(c => c.Name == "User")) as UserInfo;
            }
            catch
            {
                report.User = null;
            }
            report.Informator.AddPercent(1, "User  - информация прочитана ");

            // There are three cases. If there is no FileSystem child, FileSystem stays null, since
            // the constructor never creates it. If a FileSystem child's first attribute reads
            // "Файловая система", that element is parsed directly. Otherwise the section is
            // rebuilt from four separately tagged FileSystem elements.
            report.Informator.CurrentInfo("Чтение информации(старый вариант, совместимость) о файловой системе");
            // Файловая система
            if (NodeList.Count(c => c.Name == "FileSystem") > 0)
            {
                // The marker is compared against the first attribute by position, not by attribute
                // name, so it must be the element's first attribute.
                if (NodeList.Count(c => c.Name == "FileSystem" && c.Attributes[0].InnerText == "Файловая система") > 0)
                {
                    try
                    {
                        report.FileSystem = new FileSystemInfo().FromXml(NodeList.First(c => c.Name == "FileSystem" && c.Attributes[0].InnerText == "Файловая система")) as FileSystemInfo;
                    }
                    catch
                    {
                        report.FileSystem = null;
                    }
                }
                else
                {
                    // Files from the four tagged groups are merged into one list. When a group's
                    // element is missing, First throws inside ReadOldFileInfoTo and the empty
                    // catch skips that group, so any subset of the four still produces a section.
                    var files = new List<FileItemInfo>();
                    try { ReadOldFileInfoTo(files, "Исполняемые файлы", NodeList); } catch { }
                    try { ReadOldFileInfoTo(files, "Конфигурационные файлы", NodeList); } catch { }
                    try { ReadOldFileInfoTo(files, "Журналы приложений", NodeList); } catch { }
                    try { ReadOldFileInfoTo(files, "Файлы HASP", NodeList); } catch { }
                    // The merged list is passed to GetFileSystemInfo(files), which builds the
                    // section from the parsed entries. With no groups found, it is built from an
                    // empty list.
                    report.FileSystem = new FileSystemInfo().GetFileSystemInfo(files);
                }
            }
            // This share of 5 is passed even when there was no FileSystem element.
            report.Informator.AddPercent(5, "Файловая система(старый вариант) - информация прочитана");

            report.Informator.CurrentInfo("Чтение(старый вариант, совместимость) журналов событий");
            // Журнал событий
            try
            {

                // Event logs are read from the FileSystem element whose first attribute reads
                // "Журналы Windows". When there is none, First throws and the section is set to
                // null.
                report.FileSystemSystemLogs = new EventLogSystemInfo().FromXml(NodeList.First(c => c.Name == "FileSystem" && c.Attributes[0].InnerText == "Журналы Windows")) as EventLogSystemInfo;
            }
            catch
            {
                report.FileSystemSystemLogs = null;
            }
            report.Informator.AddPercent(5, "Журналы событий(старый вариант, совместимость) - информация прочитана");

            // Ready is set however many sections were read. A node with no recognised children
            // still yields a ready report with every section null.
            report.Ready = true;

            return report;
        }

        /// <summary>
        /// The layout walked is: FileSystem element whose first attribute equals Tag &gt; group
        /// &gt; first child of the group &gt; file elements. Only that first child of each group is
        /// scanned. For example, a group holding one container with three file elements adds three
        /// entries. When no element carries Tag, First throws InvalidOperationException and the
        /// callers catch it.
        /// </summary>
        private static void ReadOldFileInfoTo(List<FileItemInfo> List, string Tag, IEnumerable<XmlNode> NodeList)
        {
            var node = NodeList.First(c => c.Name == "FileSystem" && c.Attributes[0].InnerText == Tag);
            if (node.HasChildNodes)
            {   // логи приложений
                foreach (XmlNode group in node.ChildNodes)
                {
                    if (group.HasChildNodes)
                    {   // собственно логи
                        // ChildNodes[0] always exists at this point, because HasChildNodes was
                        // checked just above.
                        foreach (XmlNode fileNode in group.ChildNodes[0].ChildNodes)
                        {
                            // Each file is parsed on its own, so one unreadable entry is dropped
                            // without losing the entries beside it.
                            try { List.Add(new FileItemInfo().FromXml(fileNode) as FileItemInfo); }    // старый формат - это полный файл
                            catch { }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Проверки объекта
        /// </summary>
        /// <returns>Результирующая модель</returns>
        public WarningModel Validate()
        {
            // ValidateAllProperties and GetErrors(null) are inherited. Their results are copied
            // into a new list and wrapped as the top-level "Система" section, which has no parent.
            ValidateAllProperties();
            List<ValidationResult> warnings = new List<ValidationResult>(GetErrors(null));
            return new WarningModel { SectionName = "Система", SectionParentName = null, Errors = warnings };
        }
        /// <summary>
        /// Проверки объекта
        /// </summary>
        /// <returns>Результирующая модель</returns>
        public IEnumerable<WarningModel> ValidateAll()
        {
            // This is an iterator: nothing runs until the caller enumerates, and sections are
            // checked in order, beginning with this report's own result. Entries can be null,
            // because the ?. calls below produce null when a sub-part is missing, so consumers
            // must skip null models.
            yield return Validate();
            // A section is descended into only when it is non-null and its type's != operator
            // reports it as different from a newly constructed instance. A section that equals a
            // new instance contributes nothing.
            if (Identification != null && Identification != new IdentificationInfo())
            {
                yield return Identification.Validate();
                yield return Identification.IdentificationCommonInformation.Validate();
                // QUsers is checked for null, so a missing user list just yields no per-user
                // entries.
                if (Identification.QUsers != null)
                    foreach (QUserInfo quser in Identification.QUsers)
                        yield return quser.Validate();
            }
            // User is not compared against a new instance; any non-null user is validated.
            if (User != null)
                yield return User.Validate();
            if (OperatingSystem != null && OperatingSystem != new OperatingSystemInfo())
            {
                // Inside this block OperatingSystem is already known to be non-null, so the ?. at
                // this level never short-circuits. The block yields the section, its common
                // information, each .NET entry, each update and, when present, each server
                // component.
                yield return OperatingSystem?.Validate();
                yield return OperatingSystem?.CommonInformation.Validate();
                foreach (NetFXInfo MicrosoftNET in OperatingSystem.MicrosoftNet)
                    yield return MicrosoftNET.Validate();
                foreach (WindowsUpdateInfo WindowsUpdate in OperatingSystem.WindowsUpdates)
                    yield return WindowsUpdate.Validate();
                if (OperatingSystem.ServerComponents != null)
                    foreach (ServerComponentInfo ServerComponent in OperatingSystem.ServerComponents)
                        yield return ServerComponent.Validate();
            }
            if (Environment != null && Environment != new EnvironmentInfo())
            {
                yield return Environment?.Validate();
                foreach (Variable Variable in Environment.Variables)
                    yield return Variable.Validate();
                foreach (ProcessInfo Process in Environment.Processes)
                    yield return Process.Validate();
                foreach (ServiceInfo Service in Environment.Services)
                    yield return Service.Validate();
                foreach (NetworkInfo Network in Environment.Networks)
                    yield return Network.Validate();
                // These sub-parts may be null, and ?. turns each missing one into a null entry in
                // the sequence instead of skipping it.
                yield return Environment?.InstalledProducts?.Validate();
                yield return Environment?.Registry?.Validate();
                yield return Environment?.KOMPAS3DX86?.Validate();
                yield return Environment?.KOMPAS3DX64?.Validate();
            }
            if (Hardware != null && Hardware != new HardwareInfo())
            {
                // BaseBoard, BIOS, Memory and DxDiag likewise give null entries when absent. They
                // are followed by one model per processor, hard drive, printer and video
                // controller.
                yield return Hardware?.Validate();
                yield return Hardware?.BaseBoard?.Validate();
                yield return Hardware?.BIOS?.Validate();
                yield return Hardware?.Memory?.Validate();
                yield return Hardware?.DxDiag?.Validate();
                foreach (ProcessorInfo Processor in Hardware.Processors)
                    yield return Processor.Validate();
                foreach (HardDriveInfo HardDrive in Hardware.HardDrives)
                    yield return HardDrive.Validate();
                foreach (PrinterInfo Printer in Hardware.Printers)
                    yield return Printer.Validate();
                foreach (VideoControllerInfo VideoController in Hardware.VideoControllers)
                    yield return VideoController.Validate();
            }
            // The file and event-log sections are validated only when present, one model each.
            if (FileSystem != null)
                yield return FileSystem?.Validate();
            if (FileSystemSystemLogs != null)
                yield return FileSystemSystemLogs?.Validate();
        }

        public override string ToString()
        {
            // Builds the text section by section, each in its own try block. A heading is appended
            // before the section's ToString is called, so a null section leaves its heading with
            // no body and logs a warning. For example, with Hardware null, the hardware heading
            // line is followed directly by the user heading.
            string report = "";
            try
            {
                report += "Идентификационная информация:" + "\n";
                report += this.Identification.ToString() + "\n\n";
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            try
            {
                report += "Операционная система:" + "\n";
                report += this.OperatingSystem.ToString() + "\n\n";
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            try
            {
                report += "Окружение:" + "\n";
                report += this.Environment.ToString() + "\n\n";
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            try
            {
                report += "Оборудование:" + "\n";
                report += this.Hardware.ToString() + "\n\n";
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            try
            {
                report += "Пользователь:" + "\n";
                // User is the only section checked explicitly; a null user prints a fixed "no
                // information" line instead of failing.
                if (User != null)
                    report += this.User.ToString() + "\n\n";
                else
                    report += "Нет информации \n\n";
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            try
            {

                // Files and event logs are written without headings, so a null section here adds
                // nothing at all to the text.
                report += this.FileSystem.ToString() + "\n\n";
                
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            try
            {
                report += this.FileSystemSystemLogs.ToString() + "\n\n";
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            return report;
        }

        /// <summary>
        /// Вычислять MD5 файлов
        /// </summary>
        public static bool GetMD5 { get; set; }
        /// <summary>
        /// Собирать информацию о времени
        /// </summary>
        public static readonly bool GetTime = true;
        /// <summary>
        /// Записывать контент файла в XML
        /// </summary>
        public static bool WriteContentIntoXml { get; set; } = false;
        /// <summary>
        /// Собирать журналы Windows
        /// </summary>
        public static bool GetApplicationLogs = true;
        /// <summary>
        /// Время сбора (в секундах)
        /// </summary>
        public static long SystemTime { get; set; }

        /// <summary>
        /// Сравнение
        /// </summary>
        /// <param name="r1">Первый объект</param>
        /// <param name="r2">Второй объект</param>
        /// <returns>Результат сравнения</returns>
        public static bool operator ==(Report r1, Report r2)
        {
            // Two reports are equal when every section that is non-null in r1 compares equal to
            // r2's section, the exact negation of !=.
            if (r2 is null)
                return r1 is null;
            else if (r1 is null)
                return r2 is null;
            else
                return
                    (r1.Identification == null || r1.Identification == r2.Identification) &&
                    (r1.OperatingSystem == null || r1.OperatingSystem == r2.OperatingSystem) &&
                    (r1.Environment == null || r1.Environment == r2.Environment) &&
                    (r1.Hardware == null || r1.Hardware == r2.Hardware) &&
                    (r1.User == null || r1.User == r2.User) &&
                    (r1.FileSystem == null || r1.FileSystem == r2.FileSystem) &&
                    (r1.FileSystemSystemLogs == null || r1.FileSystemSystemLogs == r2.FileSystemSystemLogs);
        }
        /// <summary>
        /// Сравнение
        /// </summary>
        /// <param name="r1">Первый объект</param>
        /// <param name="r2">Второй объект</param>
        /// <returns>Результат сравнения</returns>
        public static bool operator !=(Report r1, Report r2)
        {
            // Two null reports are equal, and exactly one null makes them unequal. Otherwise they
            // differ when a section present in r1 differs from r2's, using each section type's !=
            // operator. Sections that are null in r1 are ignored, so the test is not symmetric: r1
            // with a null User does not differ from r2 on that account, but swapping the arguments
            // makes the User comparison count. Because && binds tighter than ||, each line is one
            // section test.
            if (r2 is null)
                return !(r1 is null);
            else if (r1 is null)
                return !(r2 is null);
            else
                return
                    r1.Identification != null && r1.Identification != r2.Identification ||
                    r1.OperatingSystem != null && r1.OperatingSystem != r2.OperatingSystem ||
                    r1.Environment != null && r1.Environment != r2.Environment ||
                    r1.Hardware != null && r1.Hardware != r2.Hardware ||
                    r1.User != null && r1.User != r2.User ||
                    r1.FileSystem != null && r1.FileSystem != r2.FileSystem ||
                    r1.FileSystemSystemLogs != null && r1.FileSystemSystemLogs != r2.FileSystemSystemLogs;
        }
        /// <summary>
        /// Очистить данные
        /// </summary>
        public void Clear()
        {
            // Clear keeps the Identification, OperatingSystem, Environment and Hardware objects
            // and nulls their parts. It sets User, FileSystem and FileSystemSystemLogs to null
            // outright, which re-enables their null-guarded collectors. It expects the four kept
            // sections to be non-null, as the constructor leaves them. Ready, FilePath, Version
            // and the timing values are left as they were.
            this.Identification.IdentificationCommonInformation = null;
            this.Identification.QUsers = null;
            this.User = null;
            this.OperatingSystem.CommonInformation = null;
            this.OperatingSystem.MicrosoftNet = null;
            this.OperatingSystem.WindowsUpdates = null;
            this.Environment.Variables = null;
            this.Environment.Processes = null;
            this.Environment.Services = null;
            this.Environment.InstalledProducts = null;
            this.Environment.Networks = null;
            this.Environment.KOMPAS3DX86 = null;
            this.Environment.KOMPAS3DX64 = null;
            this.Environment.Registry = null;
            this.Environment.LicenseSystem = null;
            this.Hardware.BaseBoard = null;
            this.Hardware.BIOS = null;
            this.Hardware.Processors = null;
            this.Hardware.Memory = null;
            this.Hardware.VideoControllers = null;
            this.Hardware.Monitors = null;
            this.Hardware.Printers = null;
            this.Hardware.HardDrives = null;
            this.Hardware.DxDiag = null;
            this.FileSystem = null;
            this.FileSystemSystemLogs = null;
        }
        /// <summary>
        /// Задать информатор
        /// </summary>
        /// <param name="informator">Информатор</param>
        public void SetInformator(Informator informator)
        {
            // Replaces the progress sink used by all later AddPercent calls. Passing null makes
            // the Informator property create a fresh instance on its next read.
            this.informator = informator;
        }
    }
}
