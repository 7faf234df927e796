/*
 * Collects a report section about the operating system: basic facts from Environment refined by
 * WMI, .NET Framework entries from the registry NDP key, hotfixes from Win32_QuickFixEngineering,
 * and server features from Win32_ServerFeature. Each source runs in its own try block, so a
 * failure logs a message and leaves that part empty while the others still run. The System node
 * holds an OS element, MicrosoftNet and WindowsUpdates lists and, when reported, a
 * ServerComponents list; each item class writes itself as one attributed element through OsXml.
 * FromXml reverses that layout, and == compares the parts item by item through OsXml.SameList.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Операционная система: общая информация, версии .NET Framework, обновления Windows и
    /// компоненты сервера (null, если система их не сообщает). Узел XML - System.
    /// </summary>
    public class OperatingSystemInfo : TimeCollector, IConvertXml, IValidate
    {
        public OperatingSystemCommonInformation CommonInformation { get; set; }
        public List<NetFXInfo> MicrosoftNet { get; set; }
        public List<WindowsUpdateInfo> WindowsUpdates { get; set; }
        /// <summary>
        /// Null means the feature query failed, while an empty list means it ran and returned
        /// nothing. ToXml, FromXml and == all keep that difference.
        /// </summary>
        public List<ServerComponentInfo> ServerComponents { get; set; }

        /// <summary>
        /// StartTime and EndTime bracket the whole collection and feed both the DebugTime node and
        /// the log line at the end.
        /// </summary>
        public OperatingSystemInfo GetOperatingSystemInfo()
        {
            StartTime = DateTime.Now;
            CommonInformation = new OperatingSystemCommonInformation().GetCommonInformation();
            // Created before the try block, so a registry failure leaves the entries added so far,
            // or an empty list, rather than null.
            MicrosoftNet = new List<NetFXInfo>();
            try
            {
                // A missing NDP key skips the section. Only subkeys whose names start with "v" are
                // read.
                using (var ndp = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
                    if (ndp != null)
                        foreach (string name in ndp.GetSubKeyNames().Where(c => c.StartsWith("v")))
                            using (var key = ndp.OpenSubKey(name))
                            {
                                // v4 keeps its versions in the Client and Full subkeys.
                                var full = key.OpenSubKey("Full");
                                // Version and Release come from the Full subkey when it exists,
                                // otherwise from the versioned key itself.
                                var version = (full ?? key).GetValue("Version")?.ToString();
                                // Keys without a Version value are skipped. A missing Release
                                // becomes "", which NetFXInfo.ToString leaves out.
                                if (version != null)
                                    MicrosoftNet.Add(new NetFXInfo { Name = name, Version = version, Release = (full ?? key).GetValue("Release")?.ToString() ?? "" });
                            }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            // Follows the same pattern as MicrosoftNet: the list exists even if the WMI query
            // fails.
            WindowsUpdates = new List<WindowsUpdateInfo>();
            try
            {
                // Null WMI properties become "", and InstalledOn stays as the text WMI returns.
                using (var searcher = new ManagementObjectSearcher("SELECT HotFixID, Description, InstalledOn FROM Win32_QuickFixEngineering"))
                    foreach (ManagementObject mo in searcher.Get())
                        WindowsUpdates.Add(new WindowsUpdateInfo { HotFixID = (mo["HotFixID"] ?? "").ToString(), Description = (mo["Description"] ?? "").ToString(), InstalledOn = (mo["InstalledOn"] ?? "").ToString() });
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            try
            {
                // Builds a local list and assigns it only after the query finishes, so any failure
                // leaves ServerComponents null instead of partly filled. Win32_ServerFeature is
                // available only on Windows Server, and the failure is logged at Debug level
                // without a stack trace.
                var components = new List<ServerComponentInfo>();
                using (var searcher = new ManagementObjectSearcher("SELECT ID, Name FROM Win32_ServerFeature"))
                    foreach (ManagementObject mo in searcher.Get())
                        components.Add(new ServerComponentInfo { Id = (mo["ID"] ?? "").ToString(), Name = (mo["Name"] ?? "").ToString() });
                ServerComponents = components;
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n", MessageTypes.Debug);
            }
            EndTime = DateTime.Now;
            // The duration is TotalSeconds of the difference, so it can include fractions of a
            // second.
            ReportLogger.SendLogMessage($"Собрано: операционная система, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            return this;
        }

        /// <summary>
        /// Hides TimeCollector.ToXml with new, so a call through a TimeCollector reference writes
        /// only the DebugTime node.
        /// </summary>
        public new XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, "System", null);
            // DebugTime is included only when Report.GetTime is set.
            if (Report.GetTime) node.AppendChild(base.ToXml(Xml));
            // Both GetOperatingSystemInfo and FromXml assign CommonInformation, so it is set on
            // those paths.
            node.AppendChild(CommonInformation.ToXml(Xml));
            node.AppendChild(OsXml.List(Xml, "MicrosoftNet", MicrosoftNet.Select(c => c.ToXml(Xml))));
            node.AppendChild(OsXml.List(Xml, "WindowsUpdates", WindowsUpdates.Select(c => c.ToXml(Xml))));
            // Omitting the list when it is null lets FromXml restore null rather than an empty
            // list.
            if (ServerComponents != null)
                node.AppendChild(OsXml.List(Xml, "ServerComponents", ServerComponents.Select(c => c.ToXml(Xml))));
            return node;
        }

        /// <summary>
        /// Returns a new object. The DebugTime node is not read, so StartTime and EndTime keep
        /// their default values.
        /// </summary>
        public object FromXml(XmlNode Node)
        {
            var nodes = Node.ChildNodes.Cast<XmlNode>();
            // Returns null when the named section is absent; otherwise returns one item per child
            // element, each parsed by a fresh T.
            List<T> Read<T>(string name) where T : IConvertXml, new() =>
                nodes.FirstOrDefault(c => c.Name == name)?.ChildNodes.Cast<XmlNode>().Select(c => (T)new T().FromXml(c)).ToList();
            // The OS element is required, because First throws without it. Missing MicrosoftNet or
            // WindowsUpdates sections become empty lists, and a missing ServerComponents section
            // stays null.
            return new OperatingSystemInfo
            {
                CommonInformation = new OperatingSystemCommonInformation().FromXml(nodes.First(c => c.Name == "OS")) as OperatingSystemCommonInformation,
                MicrosoftNet = Read<NetFXInfo>("MicrosoftNet") ?? new List<NetFXInfo>(),
                WindowsUpdates = Read<WindowsUpdateInfo>("WindowsUpdates") ?? new List<WindowsUpdateInfo>(),
                ServerComponents = Read<ServerComponentInfo>("ServerComponents"),
            };
        }

        public override string ToString()
        {
            // A null CommonInformation leaves only the line break, and the null-coalesced lists
            // below print as empty.
            var s = new StringBuilder(CommonInformation?.ToString() + "\n");
            s.Append("Microsoft .NET Framework:\n");
            foreach (var item in MicrosoftNet ?? new List<NetFXInfo>()) s.Append(item + "\n");
            s.Append("Обновления Windows:\n");
            foreach (var item in WindowsUpdates ?? new List<WindowsUpdateInfo>()) s.Append(item + "\n");
            if (ServerComponents != null)
            {
                s.Append("Компоненты сервера:\n");
                foreach (var item in ServerComponents) s.Append(item + "\n");
            }
            return s.ToString();
        }

        public WarningModel Validate()
        {
            // Checks only this object's own properties; the items of the nested lists are not
            // visited here.
            ValidateAllProperties();
            return new WarningModel { SectionName = "Операционная система", SectionParentName = null, Errors = new List<ValidationResult>(GetErrors()) };
        }

        public static bool operator ==(OperatingSystemInfo o1, OperatingSystemInfo o2)
        {
            if (o2 is null) return o1 is null;
            if (o1 is null) return o2 is null;
            // Only the gathered data is compared; the collection times are not.
            return o1.CommonInformation == o2.CommonInformation
                && OsXml.SameList(o1.MicrosoftNet, o2.MicrosoftNet, (a, b) => a == b)
                && OsXml.SameList(o1.WindowsUpdates, o2.WindowsUpdates, (a, b) => a == b)
                && OsXml.SameList(o1.ServerComponents, o2.ServerComponents, (a, b) => a == b);
        }

        public static bool operator !=(OperatingSystemInfo o1, OperatingSystemInfo o2) => !(o1 == o2);
    }

    /// <summary>
    /// Общие сведения об ОС из Win32_OperatingSystem; без WMI - из Environment.
    /// </summary>
    public class OperatingSystemCommonInformation : ObservableValidator, IConvertXml, IValidate
    {
        [PropertyHeader("Название")]
        public string Caption { get; set; }
        [PropertyHeader("Версия")]
        public string Version { get; set; }
        [PropertyHeader("Разрядность")]
        public string OSArchitecture { get; set; }
        [PropertyHeader("Пакет обновления")]
        public string ServicePack { get; set; }
        [PropertyHeader("Системная папка")]
        public string SystemDirectory { get; set; }

        /// <summary>
        /// Fills every property from Environment first, then overwrites Caption, Version,
        /// OSArchitecture and ServicePack with the WMI values. A failed query leaves the
        /// Environment values in place, and SystemDirectory always comes from Environment.
        /// </summary>
        public OperatingSystemCommonInformation GetCommonInformation()
        {
            Caption = Environment.OSVersion.VersionString;
            Version = Environment.OSVersion.Version.ToString();
            OSArchitecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            ServicePack = Environment.OSVersion.ServicePack;
            SystemDirectory = Environment.SystemDirectory;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption, Version, OSArchitecture, CSDVersion FROM Win32_OperatingSystem"))
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        // The ?? keeps the earlier value when WMI returns null for a property, for
                        // example CSDVersion on a system without a service pack.
                        Caption = (mo["Caption"] ?? Caption).ToString();
                        Version = (mo["Version"] ?? Version).ToString();
                        OSArchitecture = (mo["OSArchitecture"] ?? OSArchitecture).ToString();
                        ServicePack = (mo["CSDVersion"] ?? ServicePack).ToString();
                    }
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n", MessageTypes.Warning);
            }
            return this;
        }

        public XmlNode ToXml(XmlDocument Xml) => OsXml.Element(Xml, "OS", ("Caption", Caption), ("Version", Version),
            ("OSArchitecture", OSArchitecture), ("ServicePack", ServicePack), ("SystemDirectory", SystemDirectory));

        public object FromXml(XmlNode Node) => new OperatingSystemCommonInformation
        {
            Caption = OsXml.Attr(Node, "Caption"), Version = OsXml.Attr(Node, "Version"), OSArchitecture = OsXml.Attr(Node, "OSArchitecture"),
            ServicePack = OsXml.Attr(Node, "ServicePack"), SystemDirectory = OsXml.Attr(Node, "SystemDirectory"),
        };

        /// <summary>
        /// This text also drives ==, so all five properties take part in equality.
        /// </summary>
        public override string ToString() =>
            $"Название = {Caption}\nВерсия = {Version}\nРазрядность = {OSArchitecture}\nПакет обновления = {ServicePack}\nСистемная папка = {SystemDirectory}";

        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel { SectionName = "Общая информация", SectionParentName = "Операционная система", Errors = new List<ValidationResult>(GetErrors()) };
        }

        public static bool operator ==(OperatingSystemCommonInformation c1, OperatingSystemCommonInformation c2) =>
            c2 is null ? c1 is null : c1 is not null && c1.ToString() == c2.ToString();
        public static bool operator !=(OperatingSystemCommonInformation c1, OperatingSystemCommonInformation c2) => !(c1 == c2);
    }

    /// <summary>
    /// Установленная версия .NET Framework (раздел NDP реестра)
    /// </summary>
    public class NetFXInfo : ObservableValidator, IConvertXml, IValidate
    {
        [PropertyHeader("Название")]
        public string Name { get; set; }
        [PropertyHeader("Версия")]
        public string Version { get; set; }
        [PropertyHeader("Выпуск")]
        public string Release { get; set; }

        public XmlNode ToXml(XmlDocument Xml) => OsXml.Element(Xml, "NetFX", ("Name", Name), ("Version", Version), ("Release", Release));
        public object FromXml(XmlNode Node) => new NetFXInfo { Name = OsXml.Attr(Node, "Name"), Version = OsXml.Attr(Node, "Version"), Release = OsXml.Attr(Node, "Release") };
        /// <summary>
        /// Produces "Name = Version (Release)", or just "Name = Version" when Release is "", as the
        /// collector and the XML reader leave it when it is absent.
        /// </summary>
        public override string ToString() => $"{Name} = {Version}" + (Release == "" ? "" : $" ({Release})");

        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel { SectionName = "Microsoft .NET Framework", SectionParentName = "Операционная система", Errors = new List<ValidationResult>(GetErrors()) };
        }

        /// <summary>
        /// Equality compares the display text, so all three properties count.
        /// </summary>
        public static bool operator ==(NetFXInfo n1, NetFXInfo n2) => n2 is null ? n1 is null : n1 is not null && n1.ToString() == n2.ToString();
        public static bool operator !=(NetFXInfo n1, NetFXInfo n2) => !(n1 == n2);
    }

    /// <summary>
    /// Установленное обновление Windows (Win32_QuickFixEngineering)
    /// </summary>
    public class WindowsUpdateInfo : ObservableValidator, IConvertXml, IValidate
    {
        [PropertyHeader("Обновление")]
        public string HotFixID { get; set; }
        [PropertyHeader("Описание")]
        public string Description { get; set; }
        [PropertyHeader("Дата установки")]
        public string InstalledOn { get; set; }

        public XmlNode ToXml(XmlDocument Xml) => OsXml.Element(Xml, "Update", ("HotFixID", HotFixID), ("Description", Description), ("InstalledOn", InstalledOn));
        public object FromXml(XmlNode Node) => new WindowsUpdateInfo { HotFixID = OsXml.Attr(Node, "HotFixID"), Description = OsXml.Attr(Node, "Description"), InstalledOn = OsXml.Attr(Node, "InstalledOn") };
        /// <summary>
        /// The same text decides == for updates.
        /// </summary>
        public override string ToString() => $"{HotFixID} {Description} {InstalledOn}";

        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel { SectionName = "Обновления Windows", SectionParentName = "Операционная система", Errors = new List<ValidationResult>(GetErrors()) };
        }

        public static bool operator ==(WindowsUpdateInfo u1, WindowsUpdateInfo u2) => u2 is null ? u1 is null : u1 is not null && u1.ToString() == u2.ToString();
        public static bool operator !=(WindowsUpdateInfo u1, WindowsUpdateInfo u2) => !(u1 == u2);
    }

    /// <summary>
    /// Компонент сервера (Win32_ServerFeature)
    /// </summary>
    public class ServerComponentInfo : ObservableValidator, IConvertXml, IValidate
    {
        [PropertyHeader("ID")]
        public string Id { get; set; }
        [PropertyHeader("Название")]
        public string Name { get; set; }

        public XmlNode ToXml(XmlDocument Xml) => OsXml.Element(Xml, "Component", ("Id", Id), ("Name", Name));
        public object FromXml(XmlNode Node) => new ServerComponentInfo { Id = OsXml.Attr(Node, "Id"), Name = OsXml.Attr(Node, "Name") };
        /// <summary>
        /// Two components are equal under == when their Id and Name produce the same text.
        /// </summary>
        public override string ToString() => $"{Id} {Name}";

        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel { SectionName = "Компоненты сервера", SectionParentName = "Операционная система", Errors = new List<ValidationResult>(GetErrors()) };
        }

        public static bool operator ==(ServerComponentInfo c1, ServerComponentInfo c2) => c2 is null ? c1 is null : c1 is not null && c1.ToString() == c2.ToString();
        public static bool operator !=(ServerComponentInfo c1, ServerComponentInfo c2) => !(c1 == c2);
    }

    /// <summary>
    /// Holds the helpers that the report classes share for building, reading and comparing XML
    /// nodes.
    /// </summary>
    internal static class OsXml
    {
        /// <summary>
        /// Creates an element with one attribute per pair, in the given order. The element is
        /// created but not attached; the caller appends it.
        /// </summary>
        public static XmlNode Element(XmlDocument Xml, string Name, params (string Name, string Value)[] Attributes)
        {
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, Name, null);
            foreach (var (name, value) in Attributes)
            {
                XmlAttribute attr = Xml.CreateAttribute(name);
                // Null values are written as "", so every attribute exists and Attr can read it
                // back, although null comes back as "".
                attr.InnerText = value ?? "";
                node.Attributes.Append(attr);
            }
            return node;
        }

        /// <summary>
        /// Items is enumerated here, so the Select callbacks passed by callers run during this
        /// call.
        /// </summary>
        public static XmlNode List(XmlDocument Xml, string Name, IEnumerable<XmlNode> Items)
        {
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, Name, null);
            foreach (var item in Items) node.AppendChild(item);
            return node;
        }

        /// <summary>
        /// First throws InvalidOperationException when the attribute is missing; no default value
        /// is returned.
        /// </summary>
        public static string Attr(XmlNode Node, string Name) => Node.Attributes.Cast<XmlAttribute>().First(c => c.Name == Name).InnerText;

        /// <summary>
        /// Two null lists are equal, and a null against a list is not; otherwise the counts must
        /// match and the items are compared pairwise in order. The count check is needed because
        /// Zip stops at the shorter list: [a, b] against [a, b, c] zips to two true pairs, and only
        /// 2 != 3 makes the result false.
        /// </summary>
        public static bool SameList<T>(List<T> l1, List<T> l2, Func<T, T, bool> Equal) =>
            l1 == null || l2 == null ? l1 == l2 : l1.Count == l2.Count && l1.Zip(l2, Equal).All(c => c);
    }
}
