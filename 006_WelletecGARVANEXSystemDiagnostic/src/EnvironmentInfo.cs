/*
 * Gathers a snapshot of the Windows environment and converts it to and from XML: machine and user
 * environment variables, processes, services, installed programs, network adapter settings, one
 * HKLM key read through both the 64-bit and 32-bit registry views, further registry data and
 * licensing data. GetEnvironmentInfo runs every collector in parallel. Each collector fills its
 * own property only while that property is still null, and most also record their own start and
 * end times. ToXml writes each section under a Software element, and FromXml rebuilds a new
 * instance from such an element. The == and != operators compare two snapshots section by section.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml;
using System.Threading.Tasks;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.Win32;
using NLog;


namespace Welletec.GARVANEX.SystemDiagnostic
{
    // Сведения об окружении
    public class EnvironmentInfo : TimeCollector, IConvertXml, IValidate
    {
        /// <summary>
        /// Start and end times, one pair per timed collector. Each pair is written only by its own
        /// collector, so the parallel run never has two threads writing one field. ToXml reads the
        /// pairs back when Report.GetTime is true. GetInstalledProducts, GetRegistry and
        /// GetLicenseSystem keep no pair here.
        /// </summary>
        private DateTime VarStartTime;
        private DateTime VarEndTime;
        private DateTime ProcStartTime;
        private DateTime ProcEndTime;
        private DateTime ServStartTime;
        private DateTime ServEndTime;
        private DateTime ProdStartTime;
        private DateTime ProdEndTime;
        private DateTime NetStartTime;
        private DateTime NetEndTime;
        private DateTime Kompas64StartTime;
        private DateTime Kompas64EndTime;
        private DateTime Kompas86StartTime;
        private DateTime Kompas86EndTime;

        /// <summary>
        /// Each section stays null until its collector assigns it. The collectors test for null, so
        /// a section that was set beforehand, or was already collected once, is never collected
        /// again.
        /// </summary>
        public List<Variable> Variables { get; set; } // Переменные
        public List<ProcessInfo> Processes { get; set; } // Процессы
        public List<ServiceInfo> Services { get; set; } // Службы
        public INSTALLED_PRODUCTS InstalledProducts { get; set; } // Программы
        public List<NetworkInfo> Networks { get; set; } // Сетевые подключения
        public LicenseSystemInfo LicenseSystem { get; set; } // Информация о системе лицензирования
        public RegistryKeyInfo KOMPAS3DX64 { get; set; } // 64-разрядный раздел KOMPAS
        public RegistryKeyInfo KOMPAS3DX86 { get; set; } // 32-разрядный раздел KOMPAS
        public RegistryInfo Registry { get; set; } // Реестр


        /// <summary>
        /// Creates an empty snapshot; nothing is collected until GetEnvironmentInfo or one of the
        /// Get methods is called.
        /// </summary>
        public EnvironmentInfo()
        {
        }

        #region Методы

        // Сбор сведений об окружении
        public EnvironmentInfo GetEnvironmentInfo()
        {
            // StartTime and EndTime are inherited from TimeCollector and time the whole parallel
            // run; ToXml emits them through base.ToXml.
            StartTime = DateTime.Now;

            try
            {
                // The nine collectors run concurrently. Each one writes only its own property and
                // its own timing fields, so none of them shares state with another.
                // Parallel.Invoke waits for all of them. An exception that escapes any collector
                // arrives here wrapped in an AggregateException and is logged.
                Parallel.Invoke(() => GetVariables(),
                            () => GetProcesses(),
                            () => GetServices(),
                            () => GetNetworks(),
                            () => GetInstalledProducts(),
                            () => GetKOMPAS3DX64(),
                            () => GetKOMPAS3DX86(),
                            () => GetRegistry(),
                            () => GetLicenseSystem());
            }
            catch (Exception excep)
            {
                // Records the end time so the warning can report how long the run took before
                // failing. Sections that were already assigned keep their values.
                EndTime = DateTime.Now;
                ReportLogger.SendLogMessage(string.Format("{0}, время: {1} сек.: {2}\r\n{3}\r\n", this.GetType().Name, (EndTime - StartTime).TotalSeconds, excep.Message, excep.StackTrace), MessageTypes.Warning);
            }

            // Reached both on success and after the catch, so EndTime is set again and the debug
            // message is logged even when a collector failed.
            EndTime = DateTime.Now;
            ReportLogger.SendLogMessage(string.Format("Собрано: окружение, время: {0} сек.\r\n", (EndTime - StartTime).TotalSeconds), MessageTypes.Debug);

            // Returns the same instance, so a caller can write GetEnvironmentInfo().ToXml(...).
            return this;
        }

        // Сбор сведений о переменных
        public void GetVariables()
        {
            // Если объект пуст или его нужно обновить, то собираем инфо о переменных
            if (Variables == null)
            {
                // The timer starts only when collection actually runs, so a skipped call leaves
                // the times of the first run in place.
                VarStartTime = DateTime.Now;

                try
                {
                    // The list is assigned before anything that can throw. After any failure
                    // Variables is therefore non-null but partial, and the null guard stops a
                    // later call from retrying.
                    Variables = new List<Variable>();
                    // Only machine-level variables come from here. User-level ones are added from
                    // WMI below, and the user folders last.
                    var dict = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine); // Только системные переменные

                    // The returned dictionary is a Hashtable, so entries are added in no defined
                    // order, while == and != compare Variables by position.
                    foreach (var i in dict.Keys)
                    {
                       Variables.Add(new Variable().GetVariable(i.ToString(), dict[i].ToString()));
                    }

                    // Исключение переменных
                    Variables.Remove(Variables.FirstOrDefault(i => i.Name.Equals("USERNAME", StringComparison.InvariantCultureIgnoreCase)));
                    // If no entry matches, the list is left unchanged. The machine USERNAME is
                    // dropped because the name of the running account is added at the end.
                    Variables.Remove(Variables.FirstOrDefault(i => i.Name.Equals("TEMP", StringComparison.InvariantCultureIgnoreCase)));
                    // The machine PATH value is kept so it can be joined with the user PATH. If
                    // there is no machine PATH entry, FirstOrDefault yields null and reading Value
                    // throws. The outer catch then logs and returns, keeping only the machine
                    // entries gathered so far.
                    var PATH = Variables.FirstOrDefault(i => i.Name.Equals("PATH", StringComparison.InvariantCultureIgnoreCase)).Value;
                    

                    // Переменные пользователя
                    try
                    {
                        string sQuery = "Select * From Win32_Environment Where UserName = '" + EscapeWql(Environment.UserDomainName) + @"\\" + EscapeWql(Environment.UserName) + "'";
                        ManagementObjectSearcher search = new ManagementObjectSearcher(sQuery);
                        ManagementObjectCollection collec = search.Get();

                        // A failure anywhere in this loop is logged as a warning and skips the
                        // remaining user variables. The folder entries below are still added.
                        foreach (ManagementObject mObject in collec)
                        {
                            if (mObject["Name"].ToString().Equals("PATH", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // A user PATH replaces the machine entry with the machine PATH, a
                                // semicolon, then the user PATH; for example, C:\Windows and
                                // C:\Tools give C:\Windows;C:\Tools. Other user variables are
                                // appended, so a name set at both machine and user level appears
                                // twice.
                                Variables.Remove(Variables.FirstOrDefault(i => i.Name.Equals("PATH", StringComparison.InvariantCultureIgnoreCase)));
                                Variables.Add(new Variable().GetVariable(mObject["Name"].ToString(), string.Format("{0};{1}", PATH, mObject["VariableValue"])));
                            }
                            else
                                Variables.Add(new Variable().GetVariable(mObject["Name"].ToString(), mObject["VariableValue"].ToString()));
                        }
                    }
                    catch (Exception excep)
                    {
                        ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
                    }

                    // Папки пользователя
                    Variables.Add(new Variable().GetVariable("DESKTOP", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
                    // These entries come from the account running the process, not from WMI, so
                    // they are added even when the user-variable query failed.
                    Variables.Add(new Variable().GetVariable("MYDOCUMENTS", Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
                    Variables.Add(new Variable().GetVariable("APPDATA", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
                    Variables.Add(new Variable().GetVariable("LOCALAPPDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
                    Variables.Add(new Variable().GetVariable("USERPROFILE", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
                    // Only the domain name goes through CheckEncoding before being stored.
                    Variables.Add(new Variable().GetVariable("USERDOMAIN", Environment.UserDomainName.CheckEncoding()));
                    // Re-adds USERNAME, which was removed from the machine set above, using the
                    // name of the account running this process.
                    Variables.Add(new Variable().GetVariable("USERNAME", Environment.UserName));

                    // Set inside the try so that the success log below reports the full duration.
                    VarEndTime = DateTime.Now;
                }
                catch (Exception excep)
                {
                    // On failure the method logs a warning with the elapsed time and returns
                    // early, so no success message is written.
                    VarEndTime = DateTime.Now;
                    ReportLogger.SendLogMessage(string.Format("{0}, время: {1} сек.: {2}\r\n{3}\r\n", this.GetType().Name, (VarEndTime - VarStartTime).TotalSeconds, excep.Message, excep.StackTrace), MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage(string.Format("Собрано: переменные среды, время: {0} сек.\r\n", (VarEndTime - VarStartTime).TotalSeconds), MessageTypes.Debug);
            }
        }

        // Экранирование значения для строкового литерала WQL
        private static string EscapeWql(string value)
        {
            // Doubles each backslash first, then turns each single quote into backslash-quote.
            // Escaping quotes first would have their new backslashes doubled again. Example: A\B
            // becomes A\\B and it's becomes it\'s. A null input becomes an empty string.
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
        }

        // Сбор сведений о процессах
        public void GetProcesses()
        {
            if (Processes == null)
            {
                // The timer and guard work as in GetVariables: the list is created before the
                // query, so a failure leaves a non-null, possibly partial list that is not
                // collected again.
                ProcStartTime = DateTime.Now;

                try
                {
                    Processes = new List<ProcessInfo>();

                    // Each process row is queried with all columns, then narrowed to seven
                    // properties per row.
                    ObjectQuery objProcesses = new ObjectQuery("SELECT * FROM Win32_Process");
                    ManagementObjectSearcher search = new ManagementObjectSearcher(objProcesses);

                    // Перебираем все процессы
                    using (ManagementObjectCollection collec = search.Get())
                    {
                        foreach (ManagementObject mObject in collec)
                        {
                            try
                            {
                                // ToString is called directly on every property, so a row with any
                                // null property throws. The empty catch drops just that row and
                                // the rest of the list is still collected.
                                Processes.Add(new ProcessInfo().GetProcessInfo(mObject["Name"].ToString(), mObject["ProcessId"].ToString(),
                                    mObject["ParentProcessId"].ToString(), mObject["sessionId"].ToString(),
                                    mObject["ThreadCount"].ToString(), mObject["CommandLine"].ToString(),
                                    mObject["WorkingSetSize"].ToString()));
                            }
                            catch { }
                        }
                    }

                    ProcEndTime = DateTime.Now;
                }
                catch (Exception excep)
                {
                    ProcEndTime = DateTime.Now;
                    ReportLogger.SendLogMessage(string.Format("{0}, время: {1} сек.: {2}\r\n{3}\r\n", this.GetType().Name, (ProcEndTime - ProcStartTime).TotalSeconds, excep.Message, excep.StackTrace), MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage(string.Format("Собрано: процессы, время: {0} сек.\r\n", (ProcEndTime - ProcStartTime).TotalSeconds), MessageTypes.Debug);
            }
        }

        // Сбор сведений о службах
        public void GetServices()
        {
            if (Services == null)
            {
                ServStartTime = DateTime.Now;

                try
                {
                    // Same guard and partial-list behavior as GetProcesses.
                    Services = new List<ServiceInfo>();

                    ObjectQuery objServices = new ObjectQuery("SELECT * FROM Win32_Service");
                    ManagementObjectSearcher search = new ManagementObjectSearcher(objServices);

                    // Перебираем все службы
                    using (ManagementObjectCollection collec = search.Get())
                    {
                        foreach (ManagementObject mObject in collec)
                        {
                            try
                            {
                                // Unlike the process loop, every property goes through ?., so null
                                // values are passed on as null strings. A row is dropped only if
                                // reading a property or GetServiceInfo throws.
                                Services.Add(new ServiceInfo().GetServiceInfo(
                                    mObject["Name"]?.ToString(),
                                    mObject["Status"]?.ToString(),
                                    mObject["ExitCode"]?.ToString(),
                                    mObject["DesktopInteract"]?.ToString(),
                                    mObject["ErrorControl"]?.ToString(),
                                    mObject["PathName"]?.ToString(),
                                    mObject["ServiceType"]?.ToString(),
                                    mObject["StartMode"]?.ToString(),
                                    mObject["AcceptPause"]?.ToString(),
                                    mObject["AcceptStop"]?.ToString(),
                                    mObject["Description"]?.ToString(),
                                    mObject["DisplayName"]?.ToString(),
                                    mObject["ProcessId"]?.ToString(),
                                    mObject["Started"]?.ToString(),
                                    mObject["StartName"]?.ToString(),
                                    mObject["State"]?.ToString()));
                            }
                            catch { }
                        }
                    }

                    ServEndTime = DateTime.Now;
                }
                catch (Exception excep)
                {
                    ServEndTime = DateTime.Now;
                    ReportLogger.SendLogMessage(string.Format("{0}, время: {1} сек.: {2}\r\n{3}\r\n", this.GetType().Name, (ServEndTime - ServStartTime).TotalSeconds, excep.Message, excep.StackTrace), MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage(string.Format("Собрано: службы, время: {0} сек.\r\n", (ServEndTime - ServStartTime).TotalSeconds), MessageTypes.Debug);
            }
        }

        // Сбор сведений об установленных программах
        public void GetInstalledProducts()
        {
            if (this.InstalledProducts == null)
            {
                // There is no timing or try here. An exception escapes to Parallel.Invoke and is
                // logged by GetEnvironmentInfo, and InstalledProducts stays null, so a later call
                // retries.
                InstalledProducts = new INSTALLED_PRODUCTS().GetInstalledProducts();
            }
        }

        // Сбор сведений об сетевых подключениях
        public void GetNetworks()
        {
            if (Networks == null)
            {
                NetStartTime = DateTime.Now;

                try
                {
                    // Same guard and partial-list behavior as the other WMI collectors.
                    Networks = new List<NetworkInfo>();

                    // Every property below has a fallback, so an adapter without IP settings still
                    // yields an entry of placeholder values instead of being dropped.
                    ObjectQuery objObjects = new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration");
                    ManagementObjectSearcher search = new ManagementObjectSearcher(objObjects);

                    // Перебираем все сетевые подключения
                    using (ManagementObjectCollection collec = search.Get())
                    {
                        foreach (ManagementObject mObject in collec)
                        {
                            try
                            {
                                string[] DNSServerSearchOrder = (string[])mObject["DNSServerSearchOrder"] ?? new string[] { "0.0.0.0", "0.0.0.0" };

                                Networks.Add(new NetworkInfo().GetNetworkInfo(
                                    (mObject["Caption"] ?? "").ToString(),
                                    (mObject["IPAddress"] == null ? "0.0.0.0" : ((string[])mObject["IPAddress"])[0]).ToString(),
                                    (mObject["IPSubnet"] == null ? "0.0.0.0" : ((string[])mObject["IPSubnet"])[0]).ToString(),
                                    (mObject["DefaultIPGateway"] == null ? "0.0.0.0" : ((string[])mObject["DefaultIPGateway"])[0]).ToString(),
                                    (mObject["DHCPEnabled"] ?? false).ToString(),
                                    (mObject["DHCPServer"] ?? "0.0.0.0").ToString(),
                                    (mObject["DHCPLeaseObtained"] ?? 0).ToString(),
                                    (mObject["DHCPLeaseExpires"] ?? 0).ToString(),
                                    DNSServerSearchOrder[0],
                                    DNSServerSearchOrder.Length > 1 ? DNSServerSearchOrder[1] : "0.0.0.0",
                                    (mObject["WINSPrimaryServer"] ?? "0.0.0.0").ToString(),
                                    (mObject["TcpipNetbiosOptions"] ?? "2").ToString()));
                            }
                            catch { }
                        }
                    }

                    NetEndTime = DateTime.Now;
                }
                catch (Exception excep)
                {
                    NetEndTime = DateTime.Now;
                    ReportLogger.SendLogMessage(string.Format("{0}, время: {1} сек.: {2}\r\n{3}\r\n", this.GetType().Name, (NetEndTime - NetStartTime).TotalSeconds, excep.Message, excep.StackTrace), MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage(string.Format("Собрано: сетевые подключения, время: {0} сек.\r\n", (NetEndTime - NetStartTime).TotalSeconds), MessageTypes.Debug);
            }
        }

        // Сбор 64-разрядный раздел реестра KOMPAS
        public void GetKOMPAS3DX64()
        {
            if (KOMPAS3DX64 == null)
            {
                Kompas64StartTime = DateTime.Now;

                try
                {
                    // Reads the HKLM key through the 64-bit registry view. GetKOMPAS3DX86 reads
                    // the same path through the 32-bit view, which on 64-bit Windows resolves
                    // under WOW6432Node, so the two can hold different data. The property is
                    // assigned only if the read succeeds, so a failure leaves it null and a later
                    // call retries.
                    KOMPAS3DX64 = new RegistryKeyInfo().GetRegistryKeyInfo(@"HKEY_LOCAL_MACHINE\SOFTWARE\WELLETEC\KOMPAS-3D", RegistryView.Registry64);
                    Kompas64EndTime = DateTime.Now;
                }
                catch (Exception excep)
                {
                    Kompas64EndTime = DateTime.Now;
                    ReportLogger.SendLogMessage(string.Format("{0}, время: {1} сек.: {2}\r\n{3}\r\n", this.GetType().Name, (Kompas64EndTime - Kompas64StartTime).TotalSeconds, excep.Message, excep.StackTrace), MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage(string.Format("Собрано: 64-разрядный раздел реестра KOMPAS, время: {0} сек.\r\n", (Kompas64EndTime - Kompas64StartTime).TotalSeconds), MessageTypes.Debug);
            }
        }

        // Сбор 32-разрядный раздел реестра KOMPAS
        public void GetKOMPAS3DX86()
        {
            if (KOMPAS3DX86 == null)
            {
                Kompas86StartTime = DateTime.Now;

                try
                {
                    // A throw here leaves KOMPAS3DX86 null. ToXml then logs and omits its section,
                    // and ToString throws.
                    KOMPAS3DX86 = new RegistryKeyInfo().GetRegistryKeyInfo(@"HKEY_LOCAL_MACHINE\SOFTWARE\WELLETEC\KOMPAS-3D", RegistryView.Registry32);
                    Kompas86EndTime = DateTime.Now;
                }
                catch (Exception excep)
                {
                    Kompas86EndTime = DateTime.Now;
                    ReportLogger.SendLogMessage(string.Format("{0}, время: {1} сек.: {2}\r\n{3}\r\n", this.GetType().Name, (Kompas86EndTime - Kompas86StartTime).TotalSeconds, excep.Message, excep.StackTrace), MessageTypes.Warning);
                    return;
                }

                ReportLogger.SendLogMessage(string.Format("Собрано: 32-разрядный раздел реестра KOMPAS, время: {0} сек.\r\n", (Kompas86EndTime - Kompas86StartTime).TotalSeconds), MessageTypes.Debug);
            }
        }

        // Сбор сведений об реестре
        public void GetRegistry()
        {
            if (Registry == null)
            {
                // Untimed and unguarded like GetInstalledProducts, so a failure surfaces in
                // GetEnvironmentInfo. ToXml writes Registry inside the KOMPAS_3D_X86 block, so it
                // is emitted only when that block succeeds.
                Registry = new RegistryInfo().GetRegistryInfo();
            }
        }

        /// <summary>
        /// Untimed and unguarded like GetRegistry. An exception leaves LicenseSystem null and is
        /// reported by GetEnvironmentInfo.
        /// </summary>
        public void GetLicenseSystem()
        {
            if (LicenseSystem == null)
            {
                LicenseSystem = new LicenseSystemInfo().GetLicenseSystemInfo();
            }
        }

        // Преобразование объекта в Xml-элемент
        public XmlNode ToXml(XmlDocument Xml)
        {
            // Children of Software are written in this order: overall timing, Variables,
            // Processes, Services, installed products, Networks, KOMPAS_3D_X64, KOMPAS_3D_X86,
            // Registry, LicenseSystem. Each block has its own try, so a null or failing section is
            // logged and left out while the rest are still written.
            XmlNode xRes = Xml.CreateNode(XmlNodeType.Element, "Software", null);

            // Общая информация
            try
            {
                // Timing elements, here and in each section, are written only when Report.GetTime
                // is true. FromXml skips them by filtering child names.
                if (Report.GetTime == true)
                {
                    xRes.AppendChild(base.ToXml(Xml));                    
                }              
            }                       
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }
            
            // Переменные среды
            try
            {
                XmlNode xVariables = Xml.CreateNode(XmlNodeType.Element, "Variables", null);

                XmlAttribute xVarAttrCount = Xml.CreateAttribute("Count");
                // A null Variables makes Count throw, so the whole Variables element is omitted
                // rather than written empty.
                xVarAttrCount.InnerText = Variables.Count.ToString();
                xVariables.Attributes.Append(xVarAttrCount);

                if (Report.GetTime == true)
                {
                    // Uses the VarStartTime/VarEndTime pair recorded by GetVariables; the other
                    // sections use their own pairs the same way.
                    xVariables.AppendChild(new TimeCollector(this.VarStartTime, this.VarEndTime).ToXml(Xml));
                }

                foreach (Variable var in Variables)
                {
                    xVariables.AppendChild(var.ToXml(Xml));
                }

                // The element is attached only after all its children are built, so a failure
                // midway leaves no partial Variables element.
                xRes.AppendChild(xVariables);
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Процессы
            try
            {
                XmlNode xProcesses = Xml.CreateNode(XmlNodeType.Element, "Processes", null);

                XmlAttribute xProcAttrCount = Xml.CreateAttribute("Count");
                // Count is the number of stored rows, which does not include rows dropped by the
                // empty catch in GetProcesses.
                xProcAttrCount.InnerText = Processes.Count.ToString();
                xProcesses.Attributes.Append(xProcAttrCount);

                if (Report.GetTime == true)
                {
                    xProcesses.AppendChild(new TimeCollector(this.ProcStartTime, this.ProcEndTime).ToXml(Xml));
                }

                foreach (ProcessInfo proc in Processes)
                {
                    xProcesses.AppendChild(proc.ToXml(Xml));
                }

                xRes.AppendChild(xProcesses);
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Службы
            try
            {
                XmlNode xServices = Xml.CreateNode(XmlNodeType.Element, "Services", null);

                XmlAttribute xServAttrCount = Xml.CreateAttribute("Count");
                xServAttrCount.InnerText = Services.Count.ToString();
                xServices.Attributes.Append(xServAttrCount);

                if (Report.GetTime == true)
                {
                    xServices.AppendChild(new TimeCollector(this.ServStartTime, this.ServEndTime).ToXml(Xml));
                }

                foreach (ServiceInfo serv in Services)
                {
                    xServices.AppendChild(serv.ToXml(Xml));
                }

                xRes.AppendChild(xServices);
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Установленные программы
            try
            {
                // InstalledProducts builds its own element; a null value throws here and is
                // logged.
                xRes.AppendChild(InstalledProducts.ToXml(Xml));
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Сетевые подключения
            try
            {
                XmlNode xNetworks = Xml.CreateNode(XmlNodeType.Element, "Networks", null);

                XmlAttribute xNetAttrCount = Xml.CreateAttribute("Count");
                xNetAttrCount.InnerText = Networks.Count.ToString();
                xNetworks.Attributes.Append(xNetAttrCount);

                if (Report.GetTime == true)
                {
                    xNetworks.AppendChild(new TimeCollector(this.NetStartTime, this.NetEndTime).ToXml(Xml));                    
                }

                foreach (NetworkInfo net in Networks)
                {
                    xNetworks.AppendChild(net.ToXml(Xml));
                }

                xRes.AppendChild(xNetworks);
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Реестр KOMPAS 64
            try
            {
                XmlNode xKOMPAS3DX64 = Xml.CreateNode(XmlNodeType.Element, "KOMPAS_3D_X64", null);

                if (Report.GetTime == true)
                {
                    xKOMPAS3DX64.AppendChild(new TimeCollector(this.Kompas64StartTime, this.Kompas64EndTime).ToXml(Xml));
                }

                // The key's own element goes inside the KOMPAS_3D_X64 wrapper after any timing
                // element. FromXml reads it back as the wrapper's child named Key.
                xKOMPAS3DX64.AppendChild(KOMPAS3DX64.ToXml(Xml));
                xRes.AppendChild(xKOMPAS3DX64);
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Реестр KOMPAS 86
            try
            {
                XmlNode xKOMPAS3DX86 = Xml.CreateNode(XmlNodeType.Element, "KOMPAS_3D_X86", null);

                if (Report.GetTime == true)
                {
                    xKOMPAS3DX86.AppendChild(new TimeCollector(this.Kompas86StartTime, this.Kompas86EndTime).ToXml(Xml));
                }

                xKOMPAS3DX86.AppendChild(KOMPAS3DX86.ToXml(Xml));
                xRes.AppendChild(xKOMPAS3DX86);
                
                // Реестр
                xRes.AppendChild(Registry.ToXml(Xml));
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Информация о системе лицензирования
            try
            {
                // Written last. A null LicenseSystem is logged and omitted here, and FromXml
                // accepts its absence without a warning.
                xRes.AppendChild(LicenseSystem.ToXml(Xml));
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }
            
            

            return xRes;
        }

        // Преобразование Xml-элемента в объект
        public object FromXml(XmlNode Node)
        {
            // Reads into a new instance and returns it, leaving this one untouched. The timing
            // fields of the new instance keep their default values.
            EnvironmentInfo Env = new EnvironmentInfo();

            // Children are matched by element name, and each section has its own try, so a missing
            // or malformed section is logged while the others are still read.
            var Nodes = Node.ChildNodes.Cast<XmlNode>();

            // Переменные Среды
            try
            {
                // The list is created before the lookup, so a missing Variables element leaves an
                // empty list rather than null; First throws and the exception is logged. There is
                // no per-item try, so a failing entry ends the section and keeps the entries read
                // before it.
                Env.Variables = new List<Variable>();
                XmlNode xVariables = Nodes.First(c => c.Name == "Variables");               
                foreach (XmlNode xVarNode in xVariables)
                {
                    // Only children named Variable are read, which passes over any timing element.
                    if (xVarNode.Name == "Variable") Env.Variables.Add(new Variable().FromXml(xVarNode) as Variable);
                }
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Процессы
            try
            {
                Env.Processes = new List<ProcessInfo>();

                XmlNode xProcesses = Nodes.First(c => c.Name == "Processes");

                foreach (XmlNode xProcNode in xProcesses)
                {
                    // Only Processes has a per-item try, so a bad Process entry is logged and
                    // skipped while the rest still load.
                    try
                    {
                        if (xProcNode.Name == "Process") Env.Processes.Add(new ProcessInfo().FromXml(xProcNode) as ProcessInfo);
                    }

                    catch (Exception excep)
                    {
                        ReportLogger.SendLogMessage(this.GetType().Name + ":  " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
                    }

                }
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ":" + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Службы
            try
            {
                // Same shape as Variables: an empty list if the element is missing, and the first
                // failing entry ends the section.
                Env.Services = new List<ServiceInfo>();

                XmlNode xServices = Nodes.First(c => c.Name == "Services");

                foreach (XmlNode xServNode in xServices)
                {
                    if (xServNode.Name == "Service") Env.Services.Add(new ServiceInfo().FromXml(xServNode) as ServiceInfo);
                }
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Установленные программы
            try
            {
                // Looks the section up by the name InstalledProgramms, which must match the
                // element name that INSTALLED_PRODUCTS.ToXml writes. If none is found,
                // InstalledProducts stays null.
                Env.InstalledProducts = new INSTALLED_PRODUCTS().FromXml(Nodes.First(c => c.Name == "InstalledProgramms")) as INSTALLED_PRODUCTS;
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Сетевые подключения
            try
            {
                // Same shape as Variables: an empty list if the element is missing, and the first
                // failing entry ends the section.
                Env.Networks = new List<NetworkInfo>();

                XmlNode xNetworks = Nodes.First(c => c.Name == "Networks");

                foreach (XmlNode xNetNode in xNetworks)
                {
                    if (xNetNode.Name == "Network") Env.Networks.Add(new NetworkInfo().FromXml(xNetNode) as NetworkInfo);
                }
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Реестр 64
            try
            {
                // Steps into the KOMPAS_3D_X64 wrapper and reads its Key child, passing over the
                // timing element. A missing wrapper or key leaves the property null.
                Env.KOMPAS3DX64 = new RegistryKeyInfo().FromXml(Nodes.First(i => i.Name == "KOMPAS_3D_X64").ChildNodes.Cast<XmlNode>().First(c => c.Name == "Key")) as RegistryKeyInfo;
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Реестр 86
            try
            {
                Env.KOMPAS3DX86 = new RegistryKeyInfo().FromXml(Nodes.First(i => i.Name == "KOMPAS_3D_X86").ChildNodes.Cast<XmlNode>().First(c => c.Name == "Key")) as RegistryKeyInfo;
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // HKLM
            try
            {
                // The Registry element sits directly under Software, so it is found here even
                // though ToXml writes it from inside the KOMPAS_3D_X86 block.
                Env.Registry = new RegistryInfo().FromXml(Nodes.First(c => c.Name == "Registry")) as RegistryInfo;
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            // Система лицензирования
            try
            {
                // Uses FirstOrDefault rather than First, so a document without LicenseSystem
                // leaves the property null and logs nothing; every other section logs when it is
                // missing.
                XmlNode xLicenseSystem = Nodes.FirstOrDefault(c => c.Name == "LicenseSystem");
                if (xLicenseSystem != null)
                {
                    Env.LicenseSystem = new LicenseSystemInfo().FromXml(xLicenseSystem) as LicenseSystemInfo;
                }
            }
            catch (Exception excep)
            {
                ReportLogger.SendLogMessage(this.GetType().Name + ": " + excep.Message + "\r\n" + excep.StackTrace + "\r\n", MessageTypes.Warning);
            }

            return Env;
        }

        // ToString()
        public override string ToString()
        {
            // Lists the sections in a fixed order, each under a Russian heading. A null section
            // makes its loop or ToString call throw, so this needs a fully collected or fully
            // loaded instance.
            StringBuilder dataStr = new StringBuilder();

            dataStr.Append("Переменные среды:\n");
            foreach (var v in Variables)
            {
                dataStr.Append(v.ToString() + "\n");
            }

            dataStr.Append("Процессы:\n");
            foreach (var p in Processes)
            {
                dataStr.Append(p.ToString() + "\n");
            }

            dataStr.Append("Службы:\n");
            foreach (var s in Services)
            {
                dataStr.Append(s.ToString() + "\n");
            }

            dataStr.Append("Программы:\n");
            dataStr.Append(InstalledProducts.ToString());

            dataStr.Append("Сетевые подключения:\n");
            foreach (var n in Networks)
            {
                dataStr.Append(n.ToString() + "\n");
            }

            dataStr.Append("64-разрядный раздел KOMPAS:\n");
            dataStr.Append(KOMPAS3DX64.ToString() + "\n");

            dataStr.Append("32-разрядный раздел KOMPAS:\n");
            dataStr.Append(KOMPAS3DX86.ToString() + "\n");

            dataStr.Append("Реестр:\n");
            dataStr.Append(Registry.ToString());

            return dataStr.ToString();
        }

        // Валидация данных
        public WarningModel Validate()
        {
            this.ValidateAllProperties();

            // Runs ValidateAllProperties first, then copies what GetErrors(null) returns into a
            // new list. The WarningModel is tagged with the section name shown and no parent.
            var DataErrors = new List<ValidationResult>(this.GetErrors(null));
            return new WarningModel() { SectionName = "Окружение", SectionParentName = null, Errors = DataErrors };
        }

        #endregion

        #region Логические операторы

        /// <summary>
        /// e1 and e2 are equal when every non-null list section of e1 has the same count as e2's
        /// and matching elements at each index, and every non-null remaining section matches by its
        /// own ==. A null section on e1 is skipped whatever e2 holds, so a == b and b == a can
        /// differ. LicenseSystem is not compared.
        /// </summary>
        public static bool operator ==(EnvironmentInfo e1, EnvironmentInfo e2)
        {

            // If e2 is null, the result is whether e1 is null too. The next line is reached only
            // when e2 is non-null, so it returns false exactly when e1 is null.
            if (e2 is null) return e1 is null;
            if (e1 is null) return e2 is null;

            // e2.Variables?.Count is null when e2 has no list, and != between an int and null is
            // true. A list on e1 against none on e2 therefore counts as unequal; for example,
            // three entries against null gives false. Equal counts keep the e2 index below in
            // range.
            if (e1.Variables != null && e1.Variables.Count != e2.Variables?.Count)
                return false;
            else if (e1.Variables != null)
                for (int i = 0; i < e1.Variables.Count; i++)
                {
                    // Elements are compared by position, so the same elements in a different order
                    // make the snapshots unequal.
                    if (e1.Variables[i] != e2.Variables[i])
                    {
                        return false;
                    }
                }

            if (e1.Processes != null && e1.Processes.Count != e2.Processes?.Count)
                return false;
            else if (e1.Processes != null)
                for (int i = 0; i < e1.Processes.Count; i++)
                {
                    if (e1.Processes[i] != e2.Processes[i])
                    {
                        return false;
                    }
                }

            if (e1.Services != null && e1.Services.Count != e2.Services?.Count)
                return false;
            // Here the null check sits in the loop condition: with e1.Services null, i < null is
            // false, so the loop does not run. This gives the same result as the else-if form of
            // the other sections.
            for (int i = 0; i < e1.Services?.Count; i++)
            {
                if (e1.Services[i] != e2.Services[i])
                {
                    return false;
                }
            }

            if (e1.Networks != null && e1.Networks.Count != e2.Networks?.Count)
                return false;
            else if (e1.Networks != null)
                for (int i = 0; i < e1.Networks.Count; i++)
                {
                    if (e1.Networks[i] != e2.Networks[i])
                    {
                        return false;
                    }
                }

            // After the list sections pass, every remaining non-null section must match.
            return ((e1.KOMPAS3DX64 == null) || (e1.KOMPAS3DX64 == e2.KOMPAS3DX64)) &&
                    ((e1.KOMPAS3DX86 == null) || (e1.KOMPAS3DX86 == e2.KOMPAS3DX86)) &&
                    ((e1.Registry == null) || (e1.Registry == e2.Registry)) &&
                    ((e1.InstalledProducts == null) || (e1.InstalledProducts == e2.InstalledProducts))
            ;
        }

        /// <summary>
        /// The inequality checks mirror those in ==, with the result reversed.
        /// </summary>
        public static bool operator !=(EnvironmentInfo e1, EnvironmentInfo e2)
        {

            // Returns true when exactly one side is null.
            if (e2 is null) return !(e1 is null);
            if (e1 is null) return !(e2 is null);

            // Each list check mirrors ==, so a count mismatch or the first differing element
            // returns true at once.
            if (e1.Variables != null && e1.Variables.Count != e2.Variables?.Count)
                return true;
            else if (e1.Variables != null)
                for (int i = 0; i < e1.Variables.Count; i++)
                {
                    if (e1.Variables[i] != e2.Variables[i])
                    {
                        return true;
                    }
                }

            if (e1.Processes != null && e1.Processes.Count != e2.Processes?.Count)
                return true;
            else if (e1.Processes != null)
                for (int i = 0; i < e1.Processes.Count; i++)
                {
                    if (e1.Processes[i] != e2.Processes[i])
                    {
                        return true;
                    }
                }

            if (e1.Services != null && e1.Services.Count != e2.Services?.Count)
                return true;
            for (int i = 0; i < e1.Services?.Count; i++)
            {
                if (e1.Services[i] != e2.Services[i])
                {
                    return true;
                }
            }

            if (e1.Networks != null && e1.Networks.Count != e2.Networks?.Count)
                return true;
            else if (e1.Networks != null)
                for (int i = 0; i < e1.Networks.Count; i++)
                {
                    if (e1.Networks[i] != e2.Networks[i])
                    {
                        return true;
                    }
                }

            // A remaining section counts as different only when it is set on e1 and unequal by its
            // own !=. A null section on e1 is ignored, as in ==.
            return ((e1.KOMPAS3DX64 != null) && (e1.KOMPAS3DX64 != e2.KOMPAS3DX64)) ||
                    ((e1.KOMPAS3DX86 != null) && (e1.KOMPAS3DX86 != e2.KOMPAS3DX86)) ||
                    ((e1.Registry != null) && (e1.Registry != e2.Registry)) ||
                    ((e1.InstalledProducts != null) && (e1.InstalledProducts != e2.InstalledProducts))
            ;
        }
        #endregion
    }
}
