/*
 * Collects a machine's hardware description into one object, then writes it as XML, reads it back
 * from XML, formats it as text, compares two instances and gathers validation errors.
 * GetHardwareInfo runs the independent collectors in parallel and then derives monitors from the
 * DxDiag report, so DxDiag must be filled before GetMonitors runs. Each collector fills its
 * property only while that property is still null, and the list collectors record start and end
 * stamps that ToXml writes out when Report.GetTime is set. In ToXml, FromXml and ToString every
 * section has its own try block, so a failing section is logged as a warning through ReportLogger
 * and the rest still go through.
 */
namespace Welletec.GARVANEX.SystemDiagnostic
{
    using System;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Xml;
    using System.Management;
    using System.Linq;
    using System.Text;
    using System.Xml.XPath;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Информация об оборудовании.
    /// </summary>
    public class HardwareInfo : TimeCollector, IConvertXml, IValidate
    {
        #region Поля

        /// <summary>
        /// Start and end stamps for the processor, video, monitor, printer and hard drive
        /// collectors. Each pair is written only by its own collector, so collectors running at
        /// once under Parallel.Invoke never write the same field. ToXml turns the processor, video,
        /// printer and hard drive pairs into timing children of their list elements.
        /// </summary>
        DateTime ProcStartTime;
        DateTime ProcEndTime;
        DateTime VidStartTime;
        DateTime VidEndTime;
        DateTime MonStartTime;
        DateTime MonEndTime;
        DateTime PrintStartTime;
        DateTime PrintEndTime;
        DateTime HardStartTime;
        DateTime HardEndTime;

        #endregion

        #region Свойства

        /// <summary>
        /// Информация о материнской плате.
        /// </summary>
        public BaseBoardInfo BaseBoard { get; set; }

        /// <summary>
        /// Информация о BIOS.
        /// </summary>
        public BIOSInfo BIOS { get; set; }

        /// <summary>
        /// Информация о процессорах.
        /// </summary>
        public List<ProcessorInfo> Processors { get; set; }

        /// <summary>
        /// Информация о памяти.
        /// </summary>
        public MemoryInfo Memory { get; set; }

        /// <summary>
        /// Информация о видеокартах.
        /// </summary>
        public List<VideoControllerInfo> VideoControllers { get; set; }

        /// <summary>
        /// Информация о мониторах.
        /// </summary>
        public List<MonitorInfo> Monitors { get; set; }

        /// <summary>
        /// Информация о принтерах.
        /// </summary>
        public List<PrinterInfo> Printers { get; set; }

        /// <summary>
        /// Информация о жестких дисках.
        /// </summary>
        public List<HardDriveInfo> HardDrives { get; set; }

        /// <summary>
        /// Информация из отчета программы диагностики DxDiag.
        /// </summary>
        public DxDiagInfo DxDiag { get; set; }

        #endregion

        #region Конструкторы

        /// <summary>
        /// Конструктор без параметров.
        /// </summary>
        public HardwareInfo() { }

        #endregion

        #region Методы

        #region Получение информации

        /// <summary>
        /// Получить информацию о BaseBoard, BIOS, Processors, Memory, VideoControllers, Printers, HardDrives, Monitors, Dxdiag
        /// </summary>
        /// <returns>Возвращает HardwareInfo</returns>
        public HardwareInfo GetHardwareInfo()
         {
            // StartTime and EndTime come from TimeCollector and cover the whole collection,
            // including the serial steps after Parallel.Invoke.
            StartTime = DateTime.Now;

            try
            {
                // The eight collectors write separate properties and separate timing fields, so
                // they can run at once. Parallel.Invoke returns only after all of them finish; if
                // any of them throws, the failures come back wrapped in an AggregateException,
                // which the catch below logs.
                Parallel.Invoke(
                    () => GetBaseBoard(),
                    () => GetBIOS(),
                    () => GetProcessors(),
                    () => GetMemory(),
                    () => GetVideoControllers(),
                    () => GetPrinters(),
                    () => GetHardDrives(),
                    () => GetDxDiag()
                );
                // GetMonitors parses DxDiag.DxDiagReport, so it runs only after Parallel.Invoke
                // has filled DxDiag. Inside the parallel group it could see a null DxDiag, create
                // an empty list, and then never parse, because Monitors would already be non-null.
                GetMonitors();
                EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                // EndTime is still set on failure, so the logged duration and the timing XML cover
                // the time up to the error. An exception from Parallel.Invoke skips GetMonitors
                // and leaves Monitors null, while sections that were already filled keep their
                // values.
                EndTime = DateTime.Now;
                ReportLogger.SendLogMessage($"{GetType().Name}, время: {(EndTime - StartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            // This debug line is written on both paths, after a success and after a logged
            // failure.
            ReportLogger.SendLogMessage($"Собрано: оборудование, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);

            // Returns the same instance, so a call can be chained onto construction, as in new
            // HardwareInfo().GetHardwareInfo().
            return this;
         }

        /// <summary>
        /// Получить информацию о BaseBoard, BIOS, Processors, Memory, VideoControllers, Printers, HardDrives, Monitors, Dxdiag
        /// </summary>
        /// <param name="PathToDxDiagFile">Путь к файлу отчета DxDiag.</param>
        /// <returns>Возвращает HardwareInfo</returns>
        public HardwareInfo GetHardwareInfo(string PathToDxDiagFile)
        {
            StartTime = DateTime.Now;

            try
            {
                // DxDiag is left out of this parallel group because it is loaded from the given
                // file in the next step instead of from a freshly built report.
                Parallel.Invoke(
                    () => GetBaseBoard(),
                    () => GetBIOS(),
                    () => GetProcessors(),
                    () => GetMemory(),
                    () => GetVideoControllers(),
                    () => GetPrinters(),
                    () => GetHardDrives()
                );

                // GetDxDiag skips its work when DxDiag is already set, so an instance that already
                // holds a report keeps it and ignores the path. This step must come before
                // GetMonitors, which parses whatever report is loaded.
                GetDxDiag(PathToDxDiagFile);
                GetMonitors();

                EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                EndTime = DateTime.Now;
                ReportLogger.SendLogMessage($"{GetType().Name}, время: {(EndTime - StartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            ReportLogger.SendLogMessage($"Собрано: оборудование, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);

            return this;
        }

        /// <summary>
        /// Получить информацию о материнской плате.
        /// </summary>
        public void GetBaseBoard()
        {
            // Lazy fill: a second call keeps the first result, so collecting again needs BaseBoard
            // set back to null first.
            if (BaseBoard == null)
            {
                BaseBoard = new BaseBoardInfo().GetBaseBoardInfo();
            }
        }

        /// <summary>
        /// Получить информацию о BIOS.
        /// </summary>
        public void GetBIOS()
        {
            // Same lazy rule as the other collectors: the BIOS object is built once and reused by
            // later calls.
            if (BIOS == null)
            {
                BIOS = new BIOSInfo().GetBIOSInfo();
            }
        }

        /// <summary>
        /// Получить информацию о процессорах.
        /// </summary>
        public void GetProcessors()
        {
            // Runs only while Processors is null. The list is assigned before the WMI query, so
            // after a failed query Processors stays an empty list and later calls do not retry.
            if (Processors == null)
            {
                ProcStartTime = DateTime.Now;

                try
                {
                    Processors = new List<ProcessorInfo>();
                    // Asks WMI for every Win32_Processor instance, with all properties, so each
                    // returned object can be read by property name below.
                    var query = new ObjectQuery("SELECT * FROM Win32_Processor");
                    var searcher = new ManagementObjectSearcher(query);
                    // The using block disposes the returned collection once the loop ends.
                    using (ManagementObjectCollection Collection = searcher.Get())
                    {
                        foreach (var mo in Collection)
                        {
                            // Each processor is added inside its own try, so an object that fails
                            // to convert is skipped silently and the remaining ones are still
                            // added.
                            try
                            {
                                // A property that WMI reports as null becomes an empty string
                                // through ?? "", so GetProcessorInfo always receives nine non-null
                                // strings. Numeric values arrive as text: a MaxClockSpeed of 3400
                                // is passed as "3400".
                                Processors.Add(
                                    new ProcessorInfo().GetProcessorInfo
                                    (
                                        (mo["SocketDesignation"] ?? "").ToString(),
                                        (mo["Name"] ?? "").ToString(),
                                        (mo["Description"] ?? "").ToString(),
                                        (mo["Manufacturer"] ?? "").ToString(),
                                        (mo["ProcessorId"] ?? "").ToString(),
                                        (mo["Revision"] ?? "").ToString(),
                                        (mo["MaxClockSpeed"] ?? "").ToString(),
                                        (mo["NumberOfCores"] ?? "").ToString(),
                                        (mo["NumberOfLogicalProcessors"] ?? "").ToString()
                                    )
                                );
                            }
                            catch { }
                        }
                    }

                    // The end stamp is set here on success and in the catch on failure, so the
                    // pair is complete either way.
                    ProcEndTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    ProcEndTime = DateTime.Now;
                    // When the query itself fails, the warning is logged and the method returns
                    // before the debug line, so only one of the two messages is written.
                    ReportLogger.SendLogMessage($"{GetType().Name}, время: {(ProcEndTime - ProcStartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage($"Собрано: процессоры, время: {(ProcEndTime - ProcStartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            }
        }

        /// <summary>
        /// Получить информацию о памяти.
        /// </summary>
        public void GetMemory()
        {
            if (Memory == null)
            {
                Memory = new MemoryInfo().GetMemoryInfo();
            }
        }

        /// <summary>
        /// Получить информацию о видеоконтроллерах.
        /// </summary>
        public void GetVideoControllers()
        {
            // Same pattern as GetProcessors: the list is created before the query, so a failed
            // query leaves an empty list that later calls will not refill.
            if (VideoControllers == null)
            {
                VidStartTime = DateTime.Now;

                try
                {
                    VideoControllers = new List<VideoControllerInfo>();
                    // Asks WMI for every Win32_VideoController instance, one result per display
                    // adapter reported.
                    var query = new ObjectQuery("SELECT * FROM Win32_VideoController");
                    var searcher = new ManagementObjectSearcher(query);
                    using (var collection = searcher.Get())
                    {
                        foreach (var mo in collection)
                        {
                            // The per-controller try also covers the DriverDate conversion, so a
                            // malformed date drops only that controller.
                            try
                            {
                                // AdapterRAM falls back to "0" instead of the empty string used
                                // for the other fields, so a missing value still reads as a
                                // number. DriverDate is a WMI datetime string;
                                // ManagementDateTimeConverter.ToDateTime turns it into a DateTime,
                                // which is then formatted with the current culture's default date
                                // and time pattern.
                                VideoControllers.Add(
                                    new VideoControllerInfo().GetVideoControllerInfo
                                    (
                                        (mo["AdapterCompatibility"] ?? "").ToString(),
                                        (mo["AdapterDACType"] ?? "").ToString(),
                                        (mo["AdapterRAM"] ?? "0").ToString(),
                                        (mo["Availability"] ?? "").ToString(),
                                        (mo["CurrentBitsPerPixel"] ?? "").ToString(),
                                        (mo["CurrentHorizontalResolution"] ?? "").ToString(),
                                        (mo["CurrentNumberOfColors"] ?? "").ToString(),
                                        (mo["CurrentRefreshRate"] ?? "").ToString(),
                                        (mo["CurrentScanMode"] ?? "").ToString(),
                                        (mo["CurrentVerticalResolution"] ?? "").ToString(),
                                        (mo["DeviceID"] ?? "").ToString(),
                                        (mo["DriverDate"] == null ? "" : ManagementDateTimeConverter.ToDateTime(mo["DriverDate"].ToString()).ToString()),
                                        (mo["DriverVersion"] ?? "").ToString(),
                                        (mo["InfFilename"] ?? "").ToString(),
                                        (mo["InfSection"] ?? "").ToString(),
                                        (mo["InstalledDisplayDrivers"] ?? "").ToString(),
                                        (mo["MaxRefreshRate"] ?? "").ToString(),
                                        (mo["MinRefreshRate"] ?? "").ToString(),
                                        (mo["Name"] ?? "").ToString(),
                                        (mo["PNPDeviceID"] ?? "").ToString()
                                    )
                                );
                            }
                            catch { }
                        }
                    }

                    VidEndTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    VidEndTime = DateTime.Now;
                    // Logged as a warning with the elapsed seconds, then the method returns, so
                    // the debug message below is skipped.
                    ReportLogger.SendLogMessage($"{GetType().Name}, время: {(VidEndTime - VidStartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage($"Собрано: видеокарты, время: {(VidEndTime - VidStartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            }
        }

        /// <summary>
        /// Получить информацию о мониторах.
        /// </summary>
        public void GetMonitors()
        {
            // Monitors come from the DxDiag XML report, not from WMI. The list is created before
            // parsing, so with a null DxDiag the result is an empty list, and since Monitors is
            // then non-null, a later call will not parse even after DxDiag is filled.
            if (Monitors == null)
            {
                MonStartTime = DateTime.Now;

                try
                {
                    Monitors = new List<MonitorInfo>();
                    if (DxDiag != null)
                    {
                        XmlDocument doc = new XmlDocument();
                        // LoadXml throws on a report that is not well-formed XML; the outer catch
                        // logs it and Monitors stays an empty list.
                        doc.LoadXml(DxDiag.DxDiagReport);
                        // GetElementsByTagName searches the whole document, so the DisplayDevices
                        // element is found at any depth.
                        XmlNodeList Nodes = doc.GetElementsByTagName("DisplayDevices");

                        if (Nodes != null)
                        {
                            // Only a report with exactly one DisplayDevices element is read; with
                            // zero or several of them no monitors are added.
                            if (Nodes.Count == 1)
                            {
                                XmlNode Element = Nodes[0];
                                foreach (XmlNode n in Element.ChildNodes)
                                {
                                    // Child nodes with any other name are skipped by this check.
                                    if (n.Name == "DisplayDevice")
                                    {
                                        // Per-device try: First throws when MonitorName,
                                        // MonitorModel, MonitorId or CurrentMode is absent, and
                                        // indexing mode throws when CurrentMode has fewer than six
                                        // space-separated parts. In both cases only this device is
                                        // skipped, with no log entry.
                                        try
                                        {
                                            // The children are wrapped once as an enumerable so
                                            // that each field below can be looked up by element
                                            // name.
                                            var list = n.ChildNodes.Cast<XmlNode>();
                                            // "unknown" is swapped for a placeholder array of the
                                            // same six parts, so every field reads "unknown".
                                            // Otherwise CurrentMode is split on spaces. For
                                            // example, "1920 x 1080 (32 bit) (60Hz)" becomes
                                            // [1920, x, 1080, (32, bit), (60Hz)]. That gives
                                            // height 1080 from index 2, width 1920 from index 0,
                                            // refresh "60Hz" from index 5 and depth "32 bit" from
                                            // indexes 3 and 4.
                                            var mode = (list.First(c => c.Name == "CurrentMode")?.InnerText == "unknown") ? new string[] { "unknown", "", "unknown", "unknown", "", "unknown" } : list.First(c => c.Name == "CurrentMode")?.InnerText.Split(' ');
                                            // GetMonitorInfo takes name, model and id first, then
                                            // the mode parts in the order height, width, refresh,
                                            // depth. The two depth pieces are trimmed separately
                                            // and joined with one space, and the last Trim removes
                                            // the space left over when a piece is empty. For the
                                            // placeholder, "unknown" + " " + "" gives "unknown ",
                                            // which trims to "unknown".
                                            MonitorInfo Monitor = new MonitorInfo().GetMonitorInfo
                                            (
                                                list.First(c => c.Name == "MonitorName")?.InnerText ?? "",
                                                list.First(c => c.Name == "MonitorModel")?.InnerText ?? "",
                                                list.First(c => c.Name == "MonitorId")?.InnerText ?? "",
                                                mode[2] ?? "",
                                                mode[0] ?? "",
                                                mode[5].Trim('(', ')') ?? "",
                                                (mode[3].Trim('(') + " " + mode[4].Trim(')')).Trim()
                                            );
                                            Monitors.Add(Monitor);
                                        }
                                        catch (Exception){ }
                                    }
                                }
                            }
                        }
                    }

                    // Set after the loop whether or not any device was added, so an empty report
                    // still produces a full timing pair.
                    MonEndTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    MonEndTime = DateTime.Now;
                    ReportLogger.SendLogMessage($"{GetType().Name}, время: {(MonEndTime - MonStartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage($"Собрано: мониторы, время: {(MonEndTime - MonStartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            }
        }

        /// <summary>
        /// Получить информацию о принтерах.
        /// </summary>
        public void GetPrinters()
        {
            // Same lazy rule as the other list collectors: the empty list is assigned first, so a
            // failed query is not retried.
            if (Printers == null)
            {
                PrintStartTime = DateTime.Now;

                try
                {
                    Printers = new List<PrinterInfo>();
                    // Asks WMI for every Win32_Printer instance, one result per printer known to
                    // the system.
                    var query = new ObjectQuery("SELECT * FROM Win32_Printer");
                    var searcher = new ManagementObjectSearcher(query);
                    using (var collection = searcher.Get())
                    {
                        foreach (var mo in collection)
                        {
                            try
                            {
                                // Every field goes through ToString after ?? "", so a Boolean such
                                // as Default arrives as "True" or "False", and a missing value
                                // arrives as "".
                                Printers.Add(
                                    new PrinterInfo().GetPrinterInfo
                                    (
                                        (mo["Location"] ?? "").ToString(),
                                        (mo["Name"] ?? "").ToString(),
                                        (mo["PrinterState"] ?? "").ToString(),
                                        (mo["PrinterStatus"] ?? "").ToString(),
                                        (mo["ShareName"] ?? "").ToString(),
                                        (mo["Default"] ?? "").ToString()
                                    )
                                );
                            }
                            catch { }
                        }
                    }

                    PrintEndTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    PrintEndTime = DateTime.Now;
                    // A failure of the query itself ends here, with a warning and an early return
                    // that skips the debug message.
                    ReportLogger.SendLogMessage($"{GetType().Name}, время: {(PrintEndTime - PrintStartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage($"Собрано: принтеры, время: {(PrintEndTime - PrintStartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            }
        }

        /// <summary>
        /// Получить информацию о жестких дисках.
        /// </summary>
        public void GetHardDrives()
        {
            // Runs only while HardDrives is null; the empty list is assigned before the query, so
            // a failed query leaves it empty and later calls do not retry.
            if (HardDrives == null)
            {
                HardStartTime = DateTime.Now;

                try
                {
                    HardDrives = new List<HardDriveInfo>();
                    // Win32_LogicalDisk lists logical volumes, one per drive letter, rather than
                    // physical disks, so one physical disk with two partitions yields two entries.
                    var query = new ObjectQuery("SELECT * FROM Win32_LogicalDisk");
                    var searcher = new ManagementObjectSearcher(query);
                    using (var collection = searcher.Get())
                    {
                        foreach (var mo in collection)
                        {
                            try
                            {
                                // FreeSpace and Size are byte counts. A missing one falls back to
                                // "0", is parsed to 0.0 and is passed to Translation.ByteToGB; a
                                // value that Double.Parse rejects throws and drops this drive
                                // through the catch below. VolumeDirty falls back to false, so a
                                // missing flag reads "False".
                                HardDrives.Add(
                                    new HardDriveInfo().GetHardDriveInfo
                                    (
                                        (mo["Access"] ?? "").ToString(),
                                        (mo["Compressed"] ?? "").ToString(),
                                        (mo["Description"] ?? "").ToString(),
                                        (mo["DeviceID"] ?? "").ToString(),
                                        (mo["DriveType"] ?? "").ToString(),
                                        (mo["FileSystem"] ?? "").ToString(),
                                        Translation.ByteToGB(Double.Parse((mo["FreeSpace"] ?? "0").ToString())) ?? "",
                                        Translation.ByteToGB(Double.Parse((mo["Size"] ?? "0").ToString())) ?? "",
                                        (mo["VolumeDirty"] ?? false).ToString(),
                                        (mo["VolumeName"] ?? "").ToString()
                                    )
                                );
                            }
                            catch { }
                        }
                    }

                    HardEndTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    HardEndTime = DateTime.Now;
                    // The logged duration runs from HardStartTime to the moment of failure; the
                    // method then returns without the debug message.
                    ReportLogger.SendLogMessage($"{GetType().Name}, время: {(HardEndTime - HardStartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage($"Собрано: жесткие диски, время: {(HardEndTime - HardStartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            }
        }

        /// <summary>
        /// Получить информацию из системного отчета DxDiag.
        /// </summary>
        public void GetDxDiag()
        {
            // Builds a fresh report through DxDiagInfo.GetDxDiagInfo only when none is loaded;
            // GetMonitors reads the result, so this must finish before monitors are collected.
            if (DxDiag == null)
            {
                DxDiag = new DxDiagInfo().GetDxDiagInfo();
            }
        }

        /// <summary>
        /// Получить информацию из системного отчета DxDiag из указанного файла.
        /// </summary>
        /// <param name="PathToFile">Путь к файлу отчета DxDiag.</param>
        public void GetDxDiag(string PathToFile)
        {
            // Loads the report through the static DxDiagInfo.ReadDxDiagFromFile; a report that is
            // already present is kept and PathToFile is ignored.
            if (DxDiag == null)
            {
                DxDiag = DxDiagInfo.ReadDxDiagFromFile(PathToFile);
            }
        }

        #endregion

        #region Взаимодействие с XML

        /// <summary>
        /// Метод преобразования с свойста класса в элемент XML.
        /// </summary>
        /// <param name="Xml">Обрабатываемый XML-документ.</param>
        /// <returns>Объект, содержащий информацию из класса в присоединяемом формате XML.</returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // Parent element for the whole section. Children are appended in a fixed order:
            // timing, BaseBoard, BIOS, processors, memory, video controllers, printers, hard
            // drives, DxDiag. FromXml looks up the same child names, so renaming one here breaks
            // reading it back.
            XmlNode Hardware = Xml.CreateNode(XmlNodeType.Element, "Hardtware", null);

            // Timing children are written only when Report.GetTime is set; the same flag gates
            // every per-list timing child below.
            if (Report.GetTime)
            {
                Hardware.AppendChild(new TimeCollector(StartTime, EndTime).ToXml(Xml));
            }

            //BaseBoard
            try
            {
                // A null section throws NullReferenceException here; the catch logs it and leaves
                // the element out, while the remaining sections are still written.
                Hardware.AppendChild(BaseBoard.ToXml(Xml));
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //BIOS
            try
            {
                Hardware.AppendChild(BIOS.ToXml(Xml));
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //процессоры
            try
            {
                // The local variable hides the property, so the list is reached through
                // this.Processors. The Count attribute holds the list size, so two processors give
                // Count="2". A null list throws at Count, and the whole Processors element is left
                // out.
                XmlNode Processors = Xml.CreateNode(XmlNodeType.Element, "Processors", null);
                XmlAttribute pcount = Xml.CreateAttribute("Count");
                pcount.InnerText = this.Processors.Count.ToString();
                Processors.Attributes.Append(pcount);
                if (Report.GetTime)
                {
                    // The timing child goes in before the processor entries; FromXml reads only
                    // children named Processor, so it passes over the timing child.
                    Processors.AppendChild(new TimeCollector(ProcStartTime, ProcEndTime).ToXml(Xml));
                }
                foreach (ProcessorInfo P in this.Processors)
                {
                    Processors.AppendChild(P.ToXml(Xml));
                }
                Hardware.AppendChild(Processors);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //память
            try
            {
                // Memory is a single object, not a list, so it gets no Count attribute or timing
                // child of its own here.
                Hardware.AppendChild(Memory.ToXml(Xml));
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //видеокарты
            try
            {
                // Written as "Videocards" rather than under the property name; FromXml searches
                // for that same name, and for "Videocard" children inside it.
                XmlNode VideoControllers = Xml.CreateNode(XmlNodeType.Element, "Videocards", null);
                XmlAttribute vcount = Xml.CreateAttribute("Count");
                vcount.InnerText = this.VideoControllers.Count.ToString();
                VideoControllers.Attributes.Append(vcount);
                if (Report.GetTime)
                {
                    VideoControllers.AppendChild(new TimeCollector(VidStartTime, VidEndTime).ToXml(Xml));
                }
                foreach (VideoControllerInfo V in this.VideoControllers)
                {
                    VideoControllers.AppendChild(V.ToXml(Xml));
                }
                Hardware.AppendChild(VideoControllers);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //принтеры
            try
            {
                // Same shape as the processor block: a Count attribute, an optional timing child,
                // then one child per printer.
                XmlNode Printers = Xml.CreateNode(XmlNodeType.Element, "Printers", null);
                XmlAttribute prcount = Xml.CreateAttribute("Count");
                prcount.InnerText = this.Printers.Count.ToString();
                Printers.Attributes.Append(prcount);
                if (Report.GetTime)
                {
                    Printers.AppendChild(new TimeCollector(PrintStartTime, PrintEndTime).ToXml(Xml));
                }
                foreach (PrinterInfo P in this.Printers)
                {
                    Printers.AppendChild(P.ToXml(Xml));
                }
                Hardware.AppendChild(Printers);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //жесткие диски
            try
            {
                // Same shape again; a null HardDrives list throws at Count and drops only this
                // element.
                XmlNode HardDrives = Xml.CreateNode(XmlNodeType.Element, "HardDrives", null);
                XmlAttribute hcount = Xml.CreateAttribute("Count");
                hcount.InnerText = this.HardDrives.Count.ToString();
                HardDrives.Attributes.Append(hcount);
                if (Report.GetTime)
                {
                    HardDrives.AppendChild(new TimeCollector(HardStartTime, HardEndTime).ToXml(Xml));
                }
                foreach (HardDriveInfo H in this.HardDrives)
                {
                    HardDrives.AppendChild(H.ToXml(Xml));
                }
                Hardware.AppendChild(HardDrives);
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //DxDiag отчет
            try
            {
                // Monitors get no element of their own: FromXml rebuilds them from this DxDiag
                // element by calling GetMonitors.
                Hardware.AppendChild(DxDiag.ToXml(Xml));
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            return Hardware;
        }

        /// <summary>
        /// Метод обратного преобразования из XML-элемента в свойста класса.
        /// </summary>
        /// <param name="Node">XML-элемент, содержащий информацию и свойства класса в формате XML.</param>
        /// <returns>Объект со свойствами из XML-элемента.</returns>

        public object FromXml(XmlNode Node)
        {
            // Builds and returns a new instance and leaves this unchanged, so any instance can
            // serve as the reader, as in new HardwareInfo().FromXml(node). Timing fields are not
            // read back, so they keep their default values.
            HardwareInfo HI = new HardwareInfo();

            // Only direct children of Node are searched. First throws InvalidOperationException
            // when a section is missing, and the catch around that section logs it.
            var Nodes = Node.ChildNodes.Cast<XmlNode>();

            //BaseBoard
            try
            {
                // If BaseBoardInfo.FromXml returns an object of another type, as turns it into
                // null instead of throwing.
                HI.BaseBoard = new BaseBoardInfo().FromXml(Nodes.First(c => c.Name == "BaseBoard")) as BaseBoardInfo;
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //BIOS
            try
            {
                HI.BIOS = new BIOSInfo().FromXml(Nodes.First(c => c.Name == "BIOS")) as BIOSInfo;
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Процессоры
            try
            {
                // The list is created before the lookup, so a missing Processors section leaves an
                // empty list, while a missing BaseBoard, BIOS or Memory section leaves that
                // property null.
                HI.Processors = new List<ProcessorInfo>();
                var pNode = Nodes.First(c => c.Name == "Processors");
                foreach (XmlNode p in pNode.ChildNodes)
                {
                    // Only Processor children are read; the timing child and any other children
                    // are skipped.
                    if (p.Name == "Processor")
                        HI.Processors.Add(new ProcessorInfo().FromXml(p) as ProcessorInfo);
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Память
            try
            {
                HI.Memory = new MemoryInfo().FromXml(Nodes.First(c => c.Name == "Memory")) as MemoryInfo;
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Видеокарты
            try
            {
                // A missing Videocards section leaves an empty list, following the same rule as
                // the processors.
                HI.VideoControllers = new List<VideoControllerInfo>();
                var vNode = Nodes.First(c => c.Name == "Videocards");
                foreach (XmlNode v in vNode.ChildNodes)
                {
                    if (v.Name == "Videocard")
                        HI.VideoControllers.Add(new VideoControllerInfo().FromXml(v) as VideoControllerInfo);
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Принтеры
            try
            {
                HI.Printers = new List<PrinterInfo>();
                var pNode = Nodes.First(c => c.Name == "Printers");
                foreach (XmlNode p in pNode.ChildNodes)
                {
                    if (p.Name == "Printer")
                        HI.Printers.Add(new PrinterInfo().FromXml(p) as PrinterInfo);
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Жесткие диски
            try
            {
                // The same rule applies here: an empty list when the section is missing, and only
                // HardDrive children are read.
                HI.HardDrives = new List<HardDriveInfo>();
                var hNode = Nodes.First(c => c.Name == "HardDrives");
                foreach (XmlNode h in hNode.ChildNodes)
                {
                    if (h.Name == "HardDrive")
                        HI.HardDrives.Add(new HardDriveInfo().FromXml(h) as HardDriveInfo);
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Мониторы
            try
            {
                // DxDiag is restored first because GetMonitors parses it. If the DxDiag section is
                // missing, First throws before GetMonitors runs, and HI.Monitors stays null.
                HI.DxDiag = new DxDiagInfo().FromXml(Nodes.First(c => c.Name == "DxDiag")) as DxDiagInfo;
                HI.GetMonitors();
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            return HI;
        }

        #endregion

        #region Перегрузки стандартных методов

        /// <summary>
        /// Перегрузка стандартного метода ToString() для класса.
        /// </summary>
        /// <returns>Возвращает основную информацию класса в формате string.</returns>
        public override string ToString()
        {
            // Sections are written in the order BaseBoard, BIOS, processors, memory, video
            // controllers, monitors, printers, hard drives, DxDiag, each under a heading line.
            StringBuilder SB = new StringBuilder();

            //BaseBoard
            try
            {
                // The heading is appended before the section text, so when the section is null the
                // heading stays in the output with nothing under it, and the warning is logged.
                SB.Append("Материнская плата:\n");
                SB.Append(BaseBoard.ToString() + "\n");
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //BIOS
            try
            {
                SB.Append("BIOS:\n");
                SB.Append(BIOS.ToString() + "\n");
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Процессоры
            try
            {
                SB.Append("Процессоры:\n");
                // A null list throws at foreach after its heading has been appended; an empty list
                // leaves only the heading.
                foreach (ProcessorInfo PI in Processors)
                {
                    SB.Append(PI.ToString() + "\n");
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Память
            try
            {
                SB.Append("Память:\n");
                SB.Append(Memory.ToString() + "\n");
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Видеокарты
            try
            {
                SB.Append("Видеокарты:\n");
                foreach (VideoControllerInfo VCI in VideoControllers)
                {
                    SB.Append(VCI.ToString() + "\n");
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Мониторы
            try
            {
                SB.Append("Мониторы:\n");
                // Monitors are listed here even though ToXml does not write them.
                foreach (MonitorInfo MI in Monitors)
                {
                    SB.Append(MI.ToString() + "\n");
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Принтеры
            try
            {
                SB.Append("Принтеры:\n");
                foreach (PrinterInfo PI in Printers)
                {
                    SB.Append(PI.ToString() + "\n");
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //Жесткие диски
            try
            {
                SB.Append("Жесткие диски:\n");
                foreach (HardDriveInfo HI in HardDrives)
                {
                    SB.Append(HI.ToString() + "\n");
                }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            //DxDiag отчет
            try
            {
                SB.Append("Информация из DxDiag:\n");
                // No newline is added after the DxDiag text, so the result ends with it.
                SB.Append(DxDiag.ToString());
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }

            return SB.ToString();
        }

        #endregion 

        #region Перегрузки операторов
        /// <summary>
        /// Оператор равенства.
        /// </summary>
        /// <param name="h1">Объект класса.</param>
        /// <param name="h2">Объект класса.</param>
        /// <returns>Результат логического выражения.</returns>
        public static bool operator ==(HardwareInfo h1, HardwareInfo h2)
        {
            // Two nulls are equal, and exactly one null makes them unequal.
            if (h2 is null)
            {
                return h1 is null;
            }
            if (h1 is null)
            {
                return h2 is null;
            }

            // Lists are compared only when h1 has them. If h2's list is null, h2.Processors?.Count
            // is null, the count test fails and the result is false. Items are matched by index
            // through the element type's != operator, so the same processors in a different order
            // compare unequal.
            if (h1.Processors != null)
            {
                if (!(h1.Processors.Count == h2.Processors?.Count))
                    return false;
                for (int i = 0; i < h1.Processors.Count; i++)
                {
                    if (h1.Processors[i] != h2.Processors[i])
                    {
                        return false;
                    }
                }
            }
            // Video controllers follow the same rules: counts first, then items in index order.
            if (h1.VideoControllers != null)
            {
                if (!(h1.VideoControllers.Count == h2.VideoControllers?.Count))
                    return false;
                for (int i = 0; i < h1.VideoControllers.Count; i++)
                {
                    if (h1.VideoControllers[i] != h2.VideoControllers[i])
                    {
                        return false;
                    }
                }
            }
            // Printers are compared in the same way, and the first mismatch ends the check.
            if (h1.Printers != null)
            {
                if (!(h1.Printers.Count == h2.Printers?.Count))
                    return false;
                for (int i = 0; i < h1.Printers.Count; i++)
                {
                    if (h1.Printers[i] != h2.Printers[i])
                    {
                        return false;
                    }
                }
            }
            // Hard drives are the last list checked before the single sections.
            if (h1.HardDrives != null)
            {
                if (!(h1.HardDrives.Count == h2.HardDrives?.Count))
                    return false;
                for (int i = 0; i < h1.HardDrives.Count; i++)
                {
                    if (h1.HardDrives[i] != h2.HardDrives[i])
                    {
                        return false;
                    }
                }
            }
            // Single sections are compared only when h1 holds them; a null section on h1 counts as
            // a match whatever h2 holds. Monitors take no part in the comparison.
            return  (h1.BaseBoard == null   || h1.BaseBoard == h2.BaseBoard)    &&
                    (h1.BIOS == null        || h1.BIOS == h2.BIOS)              &&
                    (h1.Memory == null      || h1.Memory == h2.Memory)          && 
                    (h1.DxDiag == null      || h1.DxDiag == h2.DxDiag);
        }

        /// <summary>
        /// Оператор неравенства.
        /// </summary>
        /// <param name="h1">Объект класса.</param>
        /// <param name="h2">Объект класса.</param>
        /// <returns>Результат логического выражения.</returns>
        public static bool operator !=(HardwareInfo h1, HardwareInfo h2)
        {
            // Mirror of ==: each early false there is an early true here, and the final expression
            // is its negation by De Morgan's law. The result is the opposite of == as long as the
            // element types' == and != are opposites.
            if (h2 is null)
            {
                return !(h1 is null);
            }
            if (h1 is null)
            {
                return !(h2 is null);
            }
            // Any count or item mismatch in a list that h1 holds answers true at once.
            if (h1.Processors != null)
            {
                if (!(h1.Processors.Count == h2.Processors?.Count))
                    return true;
                for (int i = 0; i < h1.Processors.Count; i++)
                {
                    if (h1.Processors[i] != h2.Processors[i])
                    {
                        return true;
                    }
                }
            }
            if (h1.VideoControllers != null)
            {
                if (!(h1.VideoControllers.Count == h2.VideoControllers?.Count))
                    return true;
                for (int i = 0; i < h1.VideoControllers.Count; i++)
                {
                    if (h1.VideoControllers[i] != h2.VideoControllers[i])
                    {
                        return true;
                    }
                }
            }
            if (h1.Printers != null)
            {
                if (!(h1.Printers.Count == h2.Printers?.Count))
                    return true;
                for (int i = 0; i < h1.Printers.Count; i++)
                {
                    if (h1.Printers[i] != h2.Printers[i])
                    {
                        return true;
                    }
                }
            }
            if (h1.HardDrives != null)
            {
                if (!(h1.HardDrives.Count == h2.HardDrives?.Count))
                    return true;
                for (int i = 0; i < h1.HardDrives.Count; i++)
                {
                    if (h1.HardDrives[i] != h2.HardDrives[i])
                    {
                        return true;
                    }
                }
            }
            // True when any single section present on h1 differs from h2's; sections that are null
            // on h1 are ignored, as in ==.
            return (h1.BaseBoard != null && h1.BaseBoard != h2.BaseBoard)   ||
                   (h1.BIOS != null      && h1.BIOS != h2.BIOS)             ||
                   (h1.Memory != null    && h1.Memory != h2.Memory)         ||
                   (h1.DxDiag != null    && h1.DxDiag != h2.DxDiag);
        }

        #endregion

        #endregion

        /// <summary>
        /// Метод проверки свойств объекта на валидность.
        /// </summary>
        /// <returns>Возвращает агрегированные предупреждения и ошибки.</returns>
        public WarningModel Validate()
        {
            // ValidateAllProperties runs before GetErrors(null) is read. The returned errors are
            // copied into a new list, so the WarningModel holds its own list.
            ValidateAllProperties();

            // Создание и наполнение списка ошибок.
            List<ValidationResult> ErrorsContext = new List<ValidationResult>(GetErrors(null));

            // Заполнение объекта ошибок.
            return new WarningModel()
            {
                SectionName = "Оборудование",
                SectionParentName = null,
                Errors = ErrorsContext
            };
        }
    }
}
