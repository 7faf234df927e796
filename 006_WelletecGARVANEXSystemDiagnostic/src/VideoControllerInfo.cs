/*
 * Holds one video controller's settings as strings and moves them between four forms.
 * GetVideoControllerInfo fills them in, ToXml and FromXml write and read a "Videocard" XML
 * element, ToString builds a Russian text report, and Validate produces a warning section. The
 * numeric Availability code is turned into text through the Translation.Availability array when
 * written out, and turned back by an array search when read. The equality operators compare all
 * twenty properties one by one.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.ComponentModel.DataAnnotations;
using System.Management;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Every property has a private setter, so only GetVideoControllerInfo and FromXml can change a
    /// value after construction. ObservableValidator supplies ValidateAllProperties and GetErrors,
    /// which Validate uses.
    /// </summary>
    public class VideoControllerInfo : ObservableValidator, IConvertXml, IValidate
	{
		/// <summary>
		/// Each property carries a Russian caption in PropertyHeader. All values are strings, so
		/// numbers keep exactly the text the caller passed.
		/// </summary>
		[PropertyHeader("Произв-ль осн. набора м/сх контроллера")]
        public string AdapterCompatibility { get; private set; }

		[PropertyHeader("Тип контроллера")]
		public string AdapterDACType { get; private set; }

		[PropertyHeader("Размер памяти контроллера, байт")]
		public string AdapterRAM { get; private set; }

		/// <summary>
		/// Holds a numeric code as text. ToXml and ToString use it as a 1-based index into
		/// Translation.Availability, so "3" shows the element at index 2.
		/// </summary>
		[PropertyHeader("Доступность и статус устройства")]
		public string Availability { get; private set; }

		[PropertyHeader("Текущая глубина цвета")]
		public string CurrentBitsPerPixel { get; private set; }

		[PropertyHeader("Текущее горизонтальное разрешение")]
		public string CurrentHorizontalResolution { get; private set; }

		[PropertyHeader("Текущее количество цветов")]
		public string CurrentNumberOfColors { get; private set; }

		[PropertyHeader("Частота развёртки, Гц")]
		public string CurrentRefreshRate { get; private set; }

		/// <summary>
		/// Holds a numeric code as text. Only ToString translates it, through
		/// Translation.CurrentScanMode. ToXml writes it raw.
		/// </summary>
		[PropertyHeader("Текущий режим развёртки")]
		public string CurrentScanMode { get; private set; }

		[PropertyHeader("Текущее вертикальное разрешение")]
		public string CurrentVerticalResolution { get; private set; }

		[PropertyHeader("Идентификатор устройства")]
		public string DeviceID { get; private set; }

		[PropertyHeader("Дата/время посл. изм. установленного драйвера")]
		public string DriverDate { get; private set; }

		/// <summary>
		/// After GetVideoControllerInfo, this already has the driver date appended in brackets.
		/// </summary>
		[PropertyHeader("Версия драйвера")]
		public string DriverVersion { get; private set; }

		[PropertyHeader("Имя инфофайла драйвера")]
		public string InfFilename { get; private set; }

		[PropertyHeader("ID-данные инфофайла драйвера в реестре")]
		public string InfSection { get; private set; }

		[PropertyHeader("Список установленных файлов драйверов")]
		public string InstalledDisplayDrivers { get; private set; }

		[PropertyHeader("Максимальная частота развёртки")]
		public string MaxRefreshRate { get; private set; }

		[PropertyHeader("Минимальная частота развёртки")]
		public string MinRefreshRate { get; private set; }

		[PropertyHeader("Наименование контроллера")]
		public string Name { get; private set; }

		[PropertyHeader("Идентификатор устройства PNP")]
		public string PNPDeviceID { get; private set; }

		/// <summary>
		/// Leaves every property null. FromXml relies on this to build a fresh object, and
		/// GetVideoControllerInfo can then fill it.
		/// </summary>
		public VideoControllerInfo() { }

		/// <summary>
		/// Copies the arguments onto this instance and returns the same object, so a call can
		/// follow new VideoControllerInfo() directly. The parameters share the property names, so
		/// each assignment needs "this.".
		/// </summary>
		public VideoControllerInfo GetVideoControllerInfo(string AdapterCompatibility,
            string AdapterDACType,
            string AdapterRAM,
            string Availability,
            string CurrentBitsPerPixel,
            string CurrentHorizontalResolution,
            string CurrentNumberOfColors,
            string CurrentRefreshRate,
            string CurrentScanMode,
            string CurrentVerticalResolution,
            string DeviceID,
            string DriverDate,
            string DriverVersion,
            string InfFilename,
            string InfSection,
            string InstalledDisplayDrivers,
            string MaxRefreshRate,
            string MinRefreshRate,
            string Name,
            string PNPDeviceID)
        {
			this.AdapterCompatibility = AdapterCompatibility;
            this.AdapterDACType = AdapterDACType;
            this.AdapterRAM = AdapterRAM;
            this.Availability = Availability;
            this.CurrentBitsPerPixel = CurrentBitsPerPixel;
            this.CurrentHorizontalResolution = CurrentHorizontalResolution;
            this.CurrentNumberOfColors = CurrentNumberOfColors;
            this.CurrentRefreshRate = CurrentRefreshRate;
            this.CurrentScanMode = CurrentScanMode;
            this.CurrentVerticalResolution = CurrentVerticalResolution;
            this.DeviceID = DeviceID;
            this.DriverDate = DriverDate;
            // Reads this.DriverDate, so it must stay after the DriverDate assignment. Version
            // "1.2" with date "D" gives "1.2 (D)". A null version acts as empty in concatenation
            // and gives " (D)".
            this.DriverVersion = DriverVersion + " (" + this.DriverDate + ")";
            this.InfFilename = InfFilename;
            this.InfSection = InfSection;
            this.InstalledDisplayDrivers = InstalledDisplayDrivers;
            this.MaxRefreshRate = MaxRefreshRate;
            this.MinRefreshRate = MinRefreshRate;
            this.Name = Name;
            this.PNPDeviceID = PNPDeviceID;
			return this;
        }

		#region override Methods
		/// <summary>
		/// Creates the "Videocard" element in the given document without attaching it; the caller
		/// must append the returned node. Children follow a fixed order that differs from the
		/// property order. FromXml finds them by name, so the order does not matter when reading
		/// back.
		/// </summary>
		public XmlNode ToXml(XmlDocument Xml)
		{
			XmlNode root = Xml.CreateNode(XmlNodeType.Element, "Videocard", null);


			XmlNode node = Xml.CreateNode(XmlNodeType.Element, "DeviceID", null);
			node.InnerText = DeviceID;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "Availability", null);
			// A value that is not a number, or whose index falls outside the array, throws here
			// and is written raw. For example "0" gives index -1, so the text "0" is written.
			try { node.InnerText = Translation.Availability[Int32.Parse(Availability) - 1]; }
			catch { node.InnerText = Availability; }
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "Name", null);
			node.InnerText = Name;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "CurrentHorizontalResolution", null);
			node.InnerText = CurrentHorizontalResolution;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "CurrentVerticalResolution", null);
			node.InnerText = CurrentVerticalResolution;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "AdapterRAM", null);
			node.InnerText = AdapterRAM;
			root.AppendChild(node);

			// The driver date is stored twice: it is part of this version text, and it also gets
			// its own DriverDate element below.
			node = Xml.CreateNode(XmlNodeType.Element, "DriverVersion", null);
			node.InnerText = DriverVersion;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "InstalledDisplayDrivers", null);
			node.InnerText = InstalledDisplayDrivers;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "AdapterCompatibility", null);
			node.InnerText = AdapterCompatibility;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "AdapterDACType", null);
			node.InnerText = AdapterDACType;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "CurrentBitsPerPixel", null);
			node.InnerText = CurrentBitsPerPixel;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "CurrentNumberOfColors", null);
			node.InnerText = CurrentNumberOfColors;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "CurrentRefreshRate", null);
			node.InnerText = CurrentRefreshRate;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "CurrentScanMode", null);
			node.InnerText = CurrentScanMode;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "DriverDate", null);
			node.InnerText = DriverDate;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "InfFilename", null);
			node.InnerText = InfFilename;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "InfSection", null);
			node.InnerText = InfSection;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "MaxRefreshRate", null);
			node.InnerText = MaxRefreshRate;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "MinRefreshRate", null);
			node.InnerText = MinRefreshRate;
			root.AppendChild(node);

			node = Xml.CreateNode(XmlNodeType.Element, "PNPDeviceID", null);
			node.InnerText = PNPDeviceID;
			root.AppendChild(node);

			return root;
		}

		/// <summary>
		/// Ignores the current instance and returns a new object as object, which the caller must
		/// cast. First throws InvalidOperationException if any of the twenty named children is
		/// missing. Extra children are ignored.
		/// </summary>
		public object FromXml(XmlNode Node)
		{
			VideoControllerInfo info = new VideoControllerInfo();

			// Cast is lazy, so each First call below walks the child list again from the start.
			var child = Node.ChildNodes.Cast<XmlNode>();

			info.DeviceID = child.First(c => c.Name == "DeviceID").InnerText;
			// Reverses the translation in ToXml by finding the text in Translation.Availability
			// and adding 1. Text not found in the array gives -1 + 1, so the raw value written by
			// ToXml's fallback comes back as "0".
			info.Availability = (Array.IndexOf(Translation.Availability, child.First(c => c.Name == "Availability").InnerText) + 1).ToString();
			info.Name = child.First(c => c.Name == "Name").InnerText;
			info.CurrentHorizontalResolution = child.First(c => c.Name == "CurrentHorizontalResolution").InnerText;
			info.CurrentVerticalResolution = child.First(c => c.Name == "CurrentVerticalResolution").InnerText;
			info.AdapterRAM = child.First(c => c.Name == "AdapterRAM").InnerText;
			// Read back as written, with the date suffix included. GetVideoControllerInfo is not
			// called here, so the date is not appended a second time.
			info.DriverVersion = child.First(c => c.Name == "DriverVersion").InnerText;
			info.InstalledDisplayDrivers = child.First(c => c.Name == "InstalledDisplayDrivers").InnerText;
			info.AdapterCompatibility = child.First(c => c.Name == "AdapterCompatibility").InnerText;
			info.AdapterDACType = child.First(c => c.Name == "AdapterDACType").InnerText;
			info.CurrentBitsPerPixel = child.First(c => c.Name == "CurrentBitsPerPixel").InnerText;
			info.CurrentNumberOfColors = child.First(c => c.Name == "CurrentNumberOfColors").InnerText;
			info.CurrentRefreshRate = child.First(c => c.Name == "CurrentRefreshRate").InnerText;
			info.CurrentScanMode = child.First(c => c.Name == "CurrentScanMode").InnerText;
			info.DriverDate = child.First(c => c.Name == "DriverDate").InnerText;
			info.InfFilename = child.First(c => c.Name == "InfFilename").InnerText;
			info.InfSection = child.First(c => c.Name == "InfSection").InnerText;
			info.MaxRefreshRate = child.First(c => c.Name == "MaxRefreshRate").InnerText;
			info.MinRefreshRate = child.First(c => c.Name == "MinRefreshRate").InnerText;
			info.PNPDeviceID = child.First(c => c.Name == "PNPDeviceID").InnerText;
			
			return info;
		}

		/// <summary>
		/// Writes one "caption = value" line per property, separated by "\n". The last line,
		/// PNPDeviceID, has no trailing newline.
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("Производитель основного набора микросхем контроллера = " + AdapterCompatibility + "\n");
			builder.Append("Тип контроллера = " + AdapterDACType + "\n");
			builder.Append("Размер памяти контроллера = " + AdapterRAM + "\n");

			// Same fallback as in ToXml: a code that cannot be parsed or is out of range is shown
			// unchanged.
			try { builder.Append("Доступность и статус устройства = " + (Translation.Availability[Int32.Parse(Availability) - 1]) + "\n"); }
			catch { builder.Append("Доступность и статус устройства = " + Availability + "\n"); }

			builder.Append("Текущая глубина цвета = " + CurrentBitsPerPixel + "\n");
			builder.Append("Текущее горизонтальное разрешение = " + CurrentHorizontalResolution + "\n");

			builder.Append("Текущее количество цветов = " + CurrentNumberOfColors + "\n");
			// The refresh rate is the only value that gets a unit, " Гц". Memory size and the
			// minimum and maximum rates are printed bare.
			builder.Append("Частота развёртки = " + CurrentRefreshRate + " Гц\n");

			// Translates the scan mode 1-based in the same way as Availability. A failed parse or
			// a bad index falls back to the raw code.
			try { builder.Append("Текущий режим развёртки = " + Translation.CurrentScanMode[Int32.Parse(CurrentScanMode) - 1] + "\n"); }
			catch { builder.Append("Текущий режим развёртки = " + CurrentScanMode + "\n"); }

			builder.Append("Текущее вертикальное разрешение = " + CurrentVerticalResolution + "\n");
			builder.Append("Идентификатор устройства = " + DeviceID + "\n");
			builder.Append("Дата и время последнего изменения установленного драйвера = " + DriverDate + "\n");
			builder.Append("Версия драйвера = " + DriverVersion + "\n");
			builder.Append("Имя информационного файла драйвера = " + InfFilename + "\n");
			builder.Append("Идентификационные данные информационного файла драйвера в реестре = " + InfSection + "\n");
			builder.Append("Список установленных файлов драйверов = " + InstalledDisplayDrivers + "\n");
			builder.Append("Максимальная частота развёртки = " + MaxRefreshRate + "\n");
			builder.Append("Минимальная частота развёртки = " + MinRefreshRate + "\n");
			builder.Append("Наименование контроллера = " + Name + "\n");
			builder.Append("Идентификатор устройства PNP = " + PNPDeviceID);
            
			return builder.ToString();
		}

        /// <summary>
        /// Validates every property first, so GetErrors reflects the current values. Called without
        /// a property name, GetErrors returns the errors for all properties, which go into a
        /// section under "Оборудование".
        /// </summary>
        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel()
            {
                SectionName = "Видеоконтроллеры",
                SectionParentName = "Оборудование",
                Errors = this.GetErrors(),
            };
        }

        /// <summary>
        /// Метод переопределения равенства
        /// </summary>
        /// <param name="v1">Первое значение</param>
        /// <param name="v2">Второе значение</param>
        /// <returns>Равны ли объекты</returns>
        public static Boolean operator ==(VideoControllerInfo v1, VideoControllerInfo v2)
        {
            // Casting to object compares references and avoids calling this operator recursively.
            // Both null gives true, and only one null gives false.
            if ((object)v2 == null)
            {
                return (object)v1 == null;
            }
            else if ((object)v1 == null)
            {
                // Reached only when v2 is not null, so this branch always returns false.
                return (object)v2 == null;
            }
            // String == compares values ordinally, and two nulls count as equal. A single
            // differing property, even DriverVersion with its appended date, makes the objects
            // unequal.
            return v1.AdapterCompatibility == v2.AdapterCompatibility &&
               v1.AdapterDACType == v2.AdapterDACType &&
               v1.AdapterRAM == v2.AdapterRAM &&
               v1.Availability == v2.Availability &&
               v1.CurrentBitsPerPixel == v2.CurrentBitsPerPixel &&
               v1.CurrentHorizontalResolution == v2.CurrentHorizontalResolution &&
               v1.CurrentNumberOfColors == v2.CurrentNumberOfColors &&
               v1.CurrentRefreshRate == v2.CurrentRefreshRate &&
               v1.CurrentScanMode == v2.CurrentScanMode &&
               v1.CurrentVerticalResolution == v2.CurrentVerticalResolution &&
               v1.DeviceID == v2.DeviceID &&
               v1.DriverDate == v2.DriverDate &&
               v1.DriverVersion == v2.DriverVersion &&
               v1.InfFilename == v2.InfFilename &&
               v1.InfSection == v2.InfSection &&
               v1.InstalledDisplayDrivers == v2.InstalledDisplayDrivers &&
               v1.MaxRefreshRate == v2.MaxRefreshRate &&
               v1.MinRefreshRate == v2.MinRefreshRate &&
               v1.Name == v2.Name &&
               v1.PNPDeviceID == v2.PNPDeviceID;
        }

        /// <summary>
        /// Метод переопределения неравенства
        /// </summary>
        /// <param name="v1">Первое значение</param>
        /// <param name="v2">Второе значение</param>
        /// <returns>Не равны ли объекты</returns>
        public static Boolean operator !=(VideoControllerInfo v1, VideoControllerInfo v2)
        {
            // Mirrors the null handling of ==, so the result is always the opposite of == for null
            // operands.
            if ((object)v2 == null)
            {
                return (object)v1 != null;
            }
            else if ((object)v1 == null)
            {
                return (object)v2 != null;
            }
            // By De Morgan's law this is true as soon as any one property differs. For non-null
            // operands it always equals !(v1 == v2).
            return v1.AdapterCompatibility != v2.AdapterCompatibility ||
               v1.AdapterDACType != v2.AdapterDACType ||
               v1.AdapterRAM != v2.AdapterRAM ||
               v1.Availability != v2.Availability ||
               v1.CurrentBitsPerPixel != v2.CurrentBitsPerPixel ||
               v1.CurrentHorizontalResolution != v2.CurrentHorizontalResolution ||
               v1.CurrentNumberOfColors != v2.CurrentNumberOfColors ||
               v1.CurrentRefreshRate != v2.CurrentRefreshRate ||
               v1.CurrentScanMode != v2.CurrentScanMode ||
               v1.CurrentVerticalResolution != v2.CurrentVerticalResolution ||
               v1.DeviceID != v2.DeviceID ||
               v1.DriverDate != v2.DriverDate ||
               v1.DriverVersion != v2.DriverVersion ||
               v1.InfFilename != v2.InfFilename ||
               v1.InfSection != v2.InfSection ||
               v1.InstalledDisplayDrivers != v2.InstalledDisplayDrivers ||
               v1.MaxRefreshRate != v2.MaxRefreshRate ||
               v1.MinRefreshRate != v2.MinRefreshRate ||
               v1.Name != v2.Name ||
               v1.PNPDeviceID != v2.PNPDeviceID;
        }
        #endregion
    }
}
