/*
 * Holds one logical drive's properties as strings supplied by the caller, plus a SystemDrive value
 * of SSD or HDD found by querying the Windows Storage WMI namespace. GetHardDriveInfo copies the
 * ten given values and then calls IsSSD, which needs DeviceID already set because it takes the
 * drive letter from it. ToXml writes all eleven values under a HardDrive element with no timing
 * node, and FromXml reads them back into a new instance. ToString turns some coded values into
 * readable text through Translation lookups and falls back to the raw value when a lookup throws.
 * The operators compare all eleven properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class HardDriveInfo : ObservableValidator, IConvertXml, IValidate
    {
        /// <summary>
        /// Every value is kept as the string it was given; nothing is parsed or checked when it is
        /// stored.
        /// </summary>
        public string Access { get; private set; }
        public string Compressed { get; private set; }

        public string Description { get; private set; }

        public string DeviceID { get; private set; }

        public string DriveType { get; private set; }

        public string FileSystem { get; private set; }
        public string FreeSpace { get; private set; }

        public string Size { get; private set; }
        public string VolumeDirty { get; private set; }

        public string VolumeName { get; private set; }
        public string SystemDrive { get; private set; }

        public HardDriveInfo()
        {

        }
        public HardDriveInfo GetHardDriveInfo(string Access, string Compressed,
            string Description, string DeviceID, string DriveType, string FileSystem, string FreeSpace, string Size, 
            string VolumeDirty, string VolumeName)
        {
            // The parameters have the same names as the properties, which is why each assignment
            // needs the this. prefix.
            this.Access = Access;
            this.Compressed = Compressed;
            this.Description = Description;
            this.DeviceID = DeviceID;
            this.DriveType = DriveType;
            this.FileSystem = FileSystem;
            this.FreeSpace = FreeSpace;
            this.Size = Size;
            this.VolumeDirty = VolumeDirty;
            this.VolumeName = VolumeName;
            // This must stay after the DeviceID assignment, because IsSSD reads DeviceID to find
            // the drive letter.
            SystemDrive = IsSSD() ? "SSD" : "HDD";
            return this;
        }
        /// <summary>
        /// Maps the drive letter to a disk number through MSFT_Partition, then reads that disk's
        /// MediaType from MSFT_PhysicalDisk. Any exception is logged as a warning and gives false,
        /// so the drive is reported as HDD. That covers a null or empty DeviceID, zero or several
        /// matches for Single, and a MediaType that cannot be unboxed to UInt16.
        /// </summary>
        private bool IsSSD()
        {
            try
            {
                // Only the first character is used; a DeviceID of "C:" gives the drive letter "C".
                var driveLetter = DeviceID.Substring(0, 1);
                var scope = new ManagementScope(@"\\localhost\ROOT\Microsoft\Windows\Storage");
                var op = new ObjectQuery("SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='" + driveLetter + "'");
                using (var searcher2 = new ManagementObjectSearcher(scope, op))
                {
                    var partition = searcher2.Get().Cast<ManagementBaseObject>().Single();

                    // The partition's DiskNumber is matched against the physical disk's DeviceID.
                    // Size and Model are selected but only MediaType is read.
                    var command = string.Format("SELECT Size, Model, MediaType FROM MSFT_PhysicalDisk WHERE DeviceID='{0}'", partition["DiskNumber"]);
                    using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(command)))
                    {
                        var physDisk = searcher.Get().Cast<ManagementBaseObject>().Single();

                        var mediaType = (UInt16)physDisk["MediaType"];
                        // Only MediaType 4 counts as SSD; every other value falls through to
                        // return false.
                        if (mediaType == 4) return true;
                    }
                }

            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            return false;
        }

        public XmlNode ToXml(XmlDocument Xml)
        {
            // These element names match the property names and are what FromXml looks up, so
            // renaming one here needs the same change there.
            XmlNode To_xml = Xml.CreateNode(XmlNodeType.Element, "HardDrive", null);
            XmlNode x_Access = Xml.CreateNode(XmlNodeType.Element, "Access", null);
            x_Access.InnerText = Access;
            To_xml.AppendChild(x_Access);

            XmlNode x_Compressed = Xml.CreateNode(XmlNodeType.Element, "Compressed", null);
            x_Compressed.InnerText = Compressed;
            To_xml.AppendChild(x_Compressed);

            XmlNode x_Description = Xml.CreateNode(XmlNodeType.Element, "Description", null);
            x_Description.InnerText = Description;
            To_xml.AppendChild(x_Description);

            XmlNode x_DeviceID = Xml.CreateNode(XmlNodeType.Element, "DeviceID", null);
            x_DeviceID.InnerText = DeviceID;
            To_xml.AppendChild(x_DeviceID);

            XmlNode x_DriveType = Xml.CreateNode(XmlNodeType.Element, "DriveType", null);
            x_DriveType.InnerText = DriveType;
            To_xml.AppendChild(x_DriveType);

            XmlNode x_FileSystem = Xml.CreateNode(XmlNodeType.Element, "FileSystem", null);
            x_FileSystem.InnerText = FileSystem;
            To_xml.AppendChild(x_FileSystem);

            XmlNode x_FreeSpace = Xml.CreateNode(XmlNodeType.Element, "FreeSpace", null);
            x_FreeSpace.InnerText = FreeSpace;
            To_xml.AppendChild(x_FreeSpace);

            XmlNode x_Size = Xml.CreateNode(XmlNodeType.Element, "Size", null);
            x_Size.InnerText = Size;
            To_xml.AppendChild(x_Size);

            XmlNode x_VolumeDirty = Xml.CreateNode(XmlNodeType.Element, "VolumeDirty", null);
            x_VolumeDirty.InnerText = VolumeDirty;
            To_xml.AppendChild(x_VolumeDirty);

            XmlNode x_VolumeName = Xml.CreateNode(XmlNodeType.Element, "VolumeName", null);
            x_VolumeName.InnerText = VolumeName;
            To_xml.AppendChild(x_VolumeName);

            XmlNode x_SystemDrive = Xml.CreateNode(XmlNodeType.Element, "SystemDrive", null);
            x_SystemDrive.InnerText = SystemDrive;
            To_xml.AppendChild(x_SystemDrive);

            return To_xml;
        }

        public object FromXml(XmlNode Node)
        {
            // All eleven elements must be present or First throws InvalidOperationException.
            // SystemDrive is taken from the XML rather than recomputed, so no WMI query runs when
            // reading.
            var hardDriveInfo = new HardDriveInfo();
            var childNodes = Node.ChildNodes.Cast<XmlNode>();

            hardDriveInfo.Access = childNodes.First(c => c.Name == "Access").InnerText;
            hardDriveInfo.Compressed = childNodes.First(c => c.Name == "Compressed").InnerText;
            hardDriveInfo.Description = childNodes.First(c => c.Name == "Description").InnerText;
            hardDriveInfo.DeviceID = childNodes.First(c => c.Name == "DeviceID").InnerText;
            hardDriveInfo.DriveType = childNodes.First(c => c.Name == "DriveType").InnerText;
            hardDriveInfo.FileSystem = childNodes.First(c => c.Name == "FileSystem").InnerText;
            hardDriveInfo.FreeSpace = childNodes.First(c => c.Name == "FreeSpace").InnerText;
            hardDriveInfo.Size = childNodes.First(c => c.Name == "Size").InnerText;
            hardDriveInfo.VolumeDirty = childNodes.First(c => c.Name == "VolumeDirty").InnerText;
            hardDriveInfo.VolumeName = childNodes.First(c => c.Name == "VolumeName").InnerText;
            hardDriveInfo.SystemDrive = childNodes.First(c => c.Name == "SystemDrive").InnerText;

            return hardDriveInfo;
        }

        public override string ToString()
        {
            var str = new StringBuilder();
            // If int.Parse rejects Access (non-numeric or null), or the Translation.Access lookup
            // throws, the catch prints the raw string instead; for example, Access "abc" is
            // printed as "abc".
            try
            {
                str.Append("Способ доступа = " + Translation.Access[int.Parse(Access)] + "\n");
            }
            catch { str.Append("Способ доступа = " + Access + "\n"); }

            try
            {
                // Compressed is used directly as the lookup key without parsing; if the lookup
                // throws, the raw text is printed instead.
                str.Append("Признак того, что том имеет сжатие = " + Translation.Translations[Compressed] + "\n");
            }
            catch { str.Append("Признак того, что том имеет сжатие = " + Compressed + "\n"); }

            str.Append("Описание объекта = " + Description + "\n");
            str.Append("Уникальный идентификатор локального диска в системе = " + DeviceID + "\n");
            try
            {
                // This follows the same parse-then-lookup fallback as Access, using the
                // Translation.DriveType table.
                str.Append("Тип привода = " + Translation.DriveType[int.Parse(DriveType)] + "\n");
            }
            catch { str.Append("Тип привода = " + DriveType + "\n"); }

            str.Append("Файловая система = " + FileSystem + "\n");
            str.Append("Размер свободного места = " + FreeSpace + "\n");
            str.Append("Размер тома = " + Size + "\n");
            try
            {
                // VolumeDirty uses the same keyed lookup as Compressed, falling back to the raw
                // text.
                str.Append("Нужна ли проверка диска = " + Translation.Translations[VolumeDirty] + "\n");
            }
            catch { str.Append("Нужна ли проверка диска = " + VolumeDirty + "\n"); }

            str.Append("Метка тома = " + VolumeName + "\n");
            str.Append("Тип диска = " + SystemDrive);

            return str.ToString();
        }
        public WarningModel Validate()
        {
            // ValidateAllProperties from ObservableValidator collects the errors that GetErrors
            // then returns for the hard-drive section.
            ValidateAllProperties();
            return new WarningModel() { SectionName = "Жесткие диски", SectionParentName = "Оборудование", Errors = GetErrors() };
        }

        public static bool operator ==(HardDriveInfo h1, HardDriveInfo h2)
        {
            // The object casts keep these null checks from calling the operator again. Two
            // non-null drives are equal only if all eleven strings match, including the computed
            // SystemDrive.
            if ((object)h2 == null) return (object)h1 == null;
            if ((object)h1 == null) return (object)h2 == null;
            return h1.Access == h2.Access &&
                h1.Compressed == h2.Compressed &&
                h1.Description == h2.Description &&
                h1.DeviceID == h2.DeviceID &&
                h1.DriveType == h2.DriveType &&
                h1.FileSystem == h2.FileSystem &&
                h1.FreeSpace == h2.FreeSpace &&
                h1.Size == h2.Size &&
                h1.VolumeDirty == h2.VolumeDirty &&
                h1.VolumeName == h2.VolumeName &&
                h1.SystemDrive == h2.SystemDrive;
        }
        public static bool operator !=(HardDriveInfo h1, HardDriveInfo h2)
        {
            // This is the exact negation of ==: it is true as soon as any single property differs,
            // or when exactly one side is null.
            if ((object)h2 == null) return (object)h1 != null;
            if ((object)h1 == null) return (object)h2 != null;
            return h1.Access != h2.Access ||
                h1.Compressed != h2.Compressed ||
                h1.Description != h2.Description ||
                h1.DeviceID != h2.DeviceID ||
                h1.DriveType != h2.DriveType ||
                h1.FileSystem != h2.FileSystem ||
                h1.FreeSpace != h2.FreeSpace ||
                h1.Size != h2.Size ||
                h1.VolumeDirty != h2.VolumeDirty ||
                h1.VolumeName != h2.VolumeName ||
                h1.SystemDrive != h2.SystemDrive;
        }
    }
}
