using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
	#region PrinterInfo

	/// <summary>
	/// Модель объекта данных, содержащего информацию о принтере
	/// </summary>
	public class PrinterInfo : ObservableValidator, IConvertXml, IValidate
	{
		/// <summary>
		/// Конструктор класса
		/// </summary>
		public PrinterInfo()
		{

		}
		#region Данные
		/// <summary>
		/// Расположение
		/// </summary>
		[PropertyHeader("Расположение")]
		public string Location { get; private set; }
		/// <summary>
		/// Название
		/// </summary>
		[PropertyHeader("Название")]
		public string Name { get; private set; }
		/// <summary>
		/// Состояние
		/// </summary>
		[PropertyHeader("Состояние")]
		public string PrinterState { get; private set; }
		/// <summary>
		/// Статус
		/// </summary>
		[PropertyHeader("Статус")]
		public string PrinterStatus { get; private set; }
		/// <summary>
		/// Путь к сетевому ресурсу
		/// </summary>
		[PropertyHeader("Путь к сетевому ресурсу")]
		public string ShareName { get; private set; }
		/// <summary>
		/// Используется по умолчанию
		/// </summary>
		[PropertyHeader("Используется по умолчанию")]
		public string Default { get; private set; }

		#endregion

		/// <summary>
		/// Наполняет объект данными из входных параметров и возвращает его
		/// </summary>
		/// <param name="Location">Расположение</param>
		/// <param name="Name">Название</param>
		/// <param name="PrinterState">Состояние</param>
		/// <param name="PrinterStatus">Статус</param>
		/// <param name="ShareName">Путь к сетевому ресурсу</param>
		/// <param name="Default">Используется по умолчанию</param>
		/// <returns>Объект с данными</returns>
		public PrinterInfo GetPrinterInfo(string Location, string Name, string PrinterState, string PrinterStatus, string ShareName, string Default)
		{
			// This fills the current instance and returns it, so callers can chain calls. Calling
			// it again on the same object overwrites every field, because the setters are private
			// and this is the only way to set values outside FromXml.
			this.Location = Location;
			this.Name = Name;
			this.PrinterState = PrinterState;
			this.PrinterStatus = PrinterStatus;
			this.ShareName = ShareName;
			this.Default = Default;
			return this;
		}
		/// <summary>
		/// Создает узел XML с объектом данных
		/// </summary>
		/// <param name="Xml">Объект класса</param>
		/// <returns>Узел XML с объектом данных</returns>
		public XmlNode ToXml(XmlDocument Xml)
		{
			// The element names written here must match the names FromXml searches for, or the
			// round trip fails. The order of the elements does not matter to the reader.
			XmlNode Block = Xml.CreateNode(XmlNodeType.Element, "Printer", null);
			XmlNode Element = Xml.CreateNode(XmlNodeType.Element, "Location", null);
			// Setting InnerText to null leaves the element empty, so a null field reads back as
			// "". After a round trip the record then fails == against the original.
			Element.InnerText = Location;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "Name", null);
			Element.InnerText = Name;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "PrinterState", null);
			Element.InnerText = PrinterState;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "PrinterStatus", null);
			Element.InnerText = PrinterStatus;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "ShareName", null);
			Element.InnerText = ShareName;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "Default", null);
			Element.InnerText = Default;
			Block.AppendChild(Element);
			return Block;
		}
		/// <summary>
		/// Создает объект данных по данным из XML-файла
		/// </summary>
		/// <param name="Node">Узел XML с объектом данных</param>
		/// <returns>Объект данных</returns>
		public object FromXml(XmlNode Node)
		{
			// A new instance is filled and returned, and the instance this is called on is left
			// unchanged. The caller has to cast the object result back to PrinterInfo.
			PrinterInfo Info = new PrinterInfo();
			var NodeInfo = Node.ChildNodes.Cast<XmlNode>();
			// First throws InvalidOperationException when a child element is missing, so a node
			// written before a field existed cannot be read back. Child order does not matter,
			// since each value is found by name. An empty element yields "" rather than null.
			Info.Location = NodeInfo.First(c => c.Name == "Location").InnerText;
			Info.Name = NodeInfo.First(c => c.Name == "Name").InnerText;
			Info.PrinterState = NodeInfo.First(c => c.Name == "PrinterState").InnerText;
			Info.PrinterStatus = NodeInfo.First(c => c.Name == "PrinterStatus").InnerText;
			Info.ShareName = NodeInfo.First(c => c.Name == "ShareName").InnerText;
			Info.Default = NodeInfo.First(c => c.Name == "Default").InnerText;
			return Info;
		}
		/// <summary>
		/// Возвращает строку с названиями и значением всех пар
		/// </summary>
		/// <returns>Строка с параметрами</returns>
		public override string ToString()
		{
			StringBuilder Info = new StringBuilder();
			// Lines are separated with "\n" rather than Environment.NewLine, and the last line has
			// no trailing separator.
			Info.Append("Расположение = " + this.Location + "\n");
			Info.Append("Название = " + this.Name + "\n");
			try
			{
				// PrinterState is parsed and used directly as an index into
				// Translation.PrinterState, so a code of 0 maps to the first entry. If the value
				// is null, not a number or outside the table, the catch writes the raw stored
				// string instead.
				Info.Append("Состояние = " + Translation.PrinterState[int.Parse(this.PrinterState)] + "\n");
			}
			catch
			{
				Info.Append("Состояние = " + this.PrinterState + "\n");
			}
			try
			{
				// PrinterStatus is treated as 1-based, so 1 maps to entry 0 of
				// Translation.PrinterStatus and 3 maps to entry 2. A value of 0, a negative value
				// or text that is not a number falls through to the catch, which prints the raw
				// string.
				Info.Append("Статус = " + Translation.PrinterStatus[int.Parse(this.PrinterStatus) - 1] + "\n");
			}
			catch
			{
				Info.Append("Статус = " + this.PrinterStatus + "\n");
			}
			Info.Append("Путь к сетевому ресурсу = " + this.ShareName + "\n");
			try
			{
				// The stored text of Default is looked up as a key in Translation.Translations. A
				// missing key or a null Default throws, and the catch then prints the value as it
				// is.
				Info.Append("Используется по умолчанию = " + Translation.Translations[this.Default]);
			}
			catch
			{
				Info.Append("Используется по умолчанию = " + this.Default);
			}

			return Info.ToString();
		}
		/// <summary>
		/// Проверяет данные, содержащиемся в объекте данных, на соответствие ограничениям
		/// </summary>
		/// <returns>Предупреждение, содержащее все ошибки, допущенные в данных</returns>
		public WarningModel Validate()
		{
			// ValidateAllProperties must run before GetErrors, because otherwise GetErrors returns
			// only errors left from earlier property changes. With no validation attributes on the
			// properties, the error list comes back empty.
			ValidateAllProperties();
			var errors = GetErrors();
			// Errors are grouped under the section "Принтеры" inside the parent section
			// "Оборудование".
			return new WarningModel()
			{
				SectionName = "Принтеры",
				SectionParentName = "Оборудование",
				Errors = errors
			};
		}
		/// <summary>
		/// Перегруженный метод проверки на равенство
		/// </summary>
		/// <param name="p1">Первый объект, для которого происходит вызов метода</param>
		/// <param name="p2">Второй объект, с которым необходимо сравнить</param>
		/// <returns>
		///		<para>True &#8212; Если объекты равны</para>
		///		<para>False &#8212; Если объекты не равны</para>
		/// </returns>
		public static bool operator == (PrinterInfo p1, PrinterInfo p2)
		{
			// Each null check returns before any field is read, so comparing with null never
			// dereferences. Two nulls are equal, and one null against an instance is not.
			if (p2 is null) return p1 is null;
			if (p1 is null) return p2 is null;
			// Equality is the ordinal string comparison of all six fields; reference identity is
			// not used. Any field added to the class has to be added here and in the != operator,
			// or records that differ only in that field will compare equal.
			return 
				p1.Location == p2.Location &&
				p1.Name == p2.Name &&
				p1.PrinterState == p2.PrinterState &&
				p1.PrinterStatus == p2.PrinterStatus &&
				p1.ShareName == p2.ShareName &&
				p1.Default == p2.Default;
		}
		/// <summary>
		/// Перегруженный метод проверки на неравенство
		/// </summary>
		/// <param name="p1">Первый объект, для которого происходит вызов метода</param>
		/// <param name="p2">Второй объект, с которым необходимо сравнить</param>
		/// <returns>
		///		<para>True &#8212; Если объекты не равны</para>
		///		<para>False &#8212; Если объекты равны</para>
		/// </returns>
		public static bool operator != (PrinterInfo p1, PrinterInfo p2)
		{
			if (p2 is null) return !(p1 is null);
			if (p1 is null) return !(p2 is null);
			// This condition has to stay the exact negation of the == body so that a != b always
			// equals !(a == b). Change both operators together.
			return
				p1.Location != p2.Location ||
				p1.Name != p2.Name ||
				p1.PrinterState != p2.PrinterState ||
				p1.PrinterStatus != p2.PrinterStatus ||
				p1.ShareName != p2.ShareName ||
				p1.Default != p2.Default;
		}
	}
	#endregion

	#region ProcessorInfo

	/// <summary>
	/// Модель объекта, содержащего информацию о процессоре 
	/// </summary>
	public class ProcessorInfo : ObservableValidator, IConvertXml, IValidate
	{
		/// <summary>
		/// Конструктор класса
		/// </summary>
		public ProcessorInfo()
		{

		}
		#region Данные
		/// <summary>
		/// Разъем процессора
		/// </summary>
		[PropertyHeader("Разъем")]
		public string Socket { get; private set; }
		/// <summary>
		/// Название
		/// </summary>
		[PropertyHeader("Название")]
		public string Name { get; private set; }
		/// <summary>
		/// Описание
		/// </summary>
		[PropertyHeader("Описание")]
		public string Description { get; private set; }
		/// <summary>
		/// Производитель
		/// </summary>
		[PropertyHeader("Производитель")]
		public string Manufacturer { get; private set; }
		/// <summary>
		/// Идентификатор процессора
		/// </summary>
		[PropertyHeader("Идентификатор")]
		public string Id { get; private set; }
		/// <summary>
		/// Номер партии
		/// </summary>
		[PropertyHeader("Номер партии")]
		public string Revision { get; private set; }
		/// <summary>
		/// Максимальная тактовая частота
		/// </summary>
		[PropertyHeader("Максимальная тактовая частота")]
		public string MaxClockSpeed { get; private set; }
		/// <summary>
		/// Число ядер процессора
		/// </summary>
		[PropertyHeader("Число ядер")]
		public string NumberOfCores { get; private set; }
		/// <summary>
		/// Число обрабатывающих устройств
		/// </summary>
		public string NumberOfLogicalProcessors { get; private set; }
		#endregion 

		/// <summary>
		/// Наполняет объект данными из входных параметров
		/// </summary>
		/// <param name="Socket">Разъем процессора</param>
		/// <param name="Name">Название</param>
		/// <param name="Description">Описание</param>
		/// <param name="Manufacturer">Производитель</param>
		/// <param name="Id">Идентификатор процессора</param>
		/// <param name="Revision">Номер партии</param>
		/// <param name="MaxClockSpeed">Максимальная тактовая частота</param>
		/// <param name="NumberOfCores">Число ядер процессора</param>
		/// <param name="NumberOfLogicalProcessors">Число обрабатывающих устройств</param>
		/// <returns>Объект с данными</returns>
		public ProcessorInfo GetProcessorInfo(string Socket, string Name, string Description, string Manufacturer, string Id, string Revision, string MaxClockSpeed, string NumberOfCores, string NumberOfLogicalProcessors)
		{
			// This overwrites all nine fields of the current instance and returns it for chaining.
			this.Socket = Socket;
			this.Name = Name;
			this.Description = Description;
			this.Manufacturer = Manufacturer;
			this.Id = Id;
			this.Revision = Revision;
			this.MaxClockSpeed = MaxClockSpeed;
			this.NumberOfCores = NumberOfCores;
			this.NumberOfLogicalProcessors = NumberOfLogicalProcessors;
			return this;
		}
		/// <summary>
		/// Создает узел XML с объектом данных
		/// </summary>
		/// <param name="Xml">Объект класса</param>
		/// <returns>Узел XML с объектом данных</returns>
		public XmlNode ToXml(XmlDocument Xml)
		{
			// The element names must match those in ProcessorInfo.FromXml.
			XmlNode Block = Xml.CreateNode(XmlNodeType.Element, "Processor", null);
			XmlNode Element = Xml.CreateNode(XmlNodeType.Element, "Socket", null);
			Element.InnerText = Socket;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "Name", null);
			Element.InnerText = Name;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "Description", null);
			Element.InnerText = Description;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "Manufacturer", null);
			Element.InnerText = Manufacturer;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "Id", null);
			Element.InnerText = Id;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "Revision", null);
			Element.InnerText = Revision;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "MaxClockSpeed", null);
			Element.InnerText = MaxClockSpeed;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "NumberOfCores", null);
			Element.InnerText = NumberOfCores;
			Block.AppendChild(Element);
			Element = Xml.CreateNode(XmlNodeType.Element, "NumberOfLogicalProcessors", null);
			Element.InnerText = NumberOfLogicalProcessors;
			Block.AppendChild(Element);
			return Block;
		}
		/// <summary>
		/// Создает объект данных по данным из XML-файла
		/// </summary>
		/// <param name="Node">Узел XML с объектом данных</param>
		/// <returns>Объект данных</returns>
		public object FromXml(XmlNode Node)
		{
			// A new instance is returned, as in PrinterInfo.FromXml, and the receiver is left
			// untouched.
			ProcessorInfo Info = new ProcessorInfo();
			var NodeInfo = Node.ChildNodes.Cast<XmlNode>();
			// Same lookup rule as for printers: every one of the nine child elements must be
			// present, or First throws.
			Info.Socket = NodeInfo.First(c => c.Name == "Socket").InnerText;
			Info.Name = NodeInfo.First(c => c.Name == "Name").InnerText;
			Info.Description = NodeInfo.First(c => c.Name == "Description").InnerText;
			Info.Manufacturer = NodeInfo.First(c => c.Name == "Manufacturer").InnerText;
			Info.Id = NodeInfo.First(c => c.Name == "Id").InnerText;
			Info.Revision = NodeInfo.First(c => c.Name == "Revision").InnerText;
			Info.MaxClockSpeed = NodeInfo.First(c => c.Name == "MaxClockSpeed").InnerText;
			Info.NumberOfCores = NodeInfo.First(c => c.Name == "NumberOfCores").InnerText;
			Info.NumberOfLogicalProcessors = NodeInfo.First(c => c.Name == "NumberOfLogicalProcessors").InnerText;
			return Info;
		}
		/// <summary>
		/// Возвращает строку с названиями и значением всех пар
		/// </summary>
		/// <returns>Строка с параметрами</returns>
		public override string ToString()
		{
			StringBuilder Info = new StringBuilder();
			Info.Append("Разъем = " + this.Socket + "\n");
			Info.Append("Название = " + this.Name + "\n");
			Info.Append("Описание = " + this.Description + "\n");
			Info.Append("Производитель = " + this.Manufacturer + "\n");
			Info.Append("Идентификатор = " + this.Id + "\n");
			Info.Append("Номер партии = " + this.Revision + "\n");
			Info.Append("Максимальная тактовая частота = " + this.MaxClockSpeed + "\n");
			Info.Append("Число ядер = " + this.NumberOfCores + "\n");
			// The label here differs from the XML doc text for this property, and no
			// PropertyHeader is attached to it.
			Info.Append("Число логических процессоров = " + this.NumberOfLogicalProcessors);

			return Info.ToString();
		}
		/// <summary>
		/// Проверяет данные, содержащиемся в объекте данных, на соответствие ограничениям
		/// </summary>
		/// <returns>Предупреждение, содержащее все ошибки, допущенные в данных</returns>
		public WarningModel Validate()
		{
			// Validation has to run before the errors are collected, as in PrinterInfo.Validate.
			ValidateAllProperties();
			var errors = GetErrors();
			// Errors are grouped under "Процессоры" inside the parent section "Оборудование".
			return new WarningModel()
			{
				SectionName = "Процессоры",
				SectionParentName = "Оборудование",
				Errors = errors
			};
		}
		/// <summary>
		/// Перегруженный метод проверки на равенство
		/// </summary>
		/// <param name="p1">Первый объект, для которого происходит вызов метода</param>
		/// <param name="p2">Второй объект, с которым необходимо сравнить</param>
		/// <returns>
		///		<para>True &#8212; Если объекты равны</para>
		///		<para>False &#8212; Если объекты не равны</para>
		/// </returns>
		public static bool operator == (ProcessorInfo p1, ProcessorInfo p2)
		{
			if (p2 is null) return p1 is null;
			if (p1 is null) return p2 is null;
			// All nine fields are compared, including NumberOfLogicalProcessors even though it has
			// no PropertyHeader. Keep this list in step with ToXml, FromXml and the != operator.
			return
				p1.Socket == p2.Socket &&
				p1.Name == p2.Name &&
				p1.Description == p2.Description &&
				p1.Manufacturer == p2.Manufacturer &&
				p1.Id == p2.Id &&
				p1.Revision == p2.Revision &&
				p1.MaxClockSpeed == p2.MaxClockSpeed &&
				p1.NumberOfCores == p2.NumberOfCores &&
				p1.NumberOfLogicalProcessors == p2.NumberOfLogicalProcessors;
		}
		/// <summary>
		/// Перегруженный метод проверки на неравенство
		/// </summary>
		/// <param name="p1">Первый объект, для которого происходит вызов метода</param>
		/// <param name="p2">Второй объект, с которым необходимо сравнить</param>
		/// <returns>
		///		<para>True &#8212; Если объекты не равны</para>
		///		<para>False &#8212; Если объекты равны</para>
		/// </returns>
		public static bool operator != (ProcessorInfo p1, ProcessorInfo p2)
		{
			if (p2 is null) return !(p1 is null);
			if (p1 is null) return !(p2 is null);
			// This must stay the exact negation of the == body above.
			return
				p1.Socket != p2.Socket ||
				p1.Name != p2.Name ||
				p1.Description != p2.Description ||
				p1.Manufacturer != p2.Manufacturer ||
				p1.Id != p2.Id ||
				p1.Revision != p2.Revision ||
				p1.MaxClockSpeed != p2.MaxClockSpeed ||
				p1.NumberOfCores != p2.NumberOfCores ||
				p1.NumberOfLogicalProcessors != p2.NumberOfLogicalProcessors;
		}
	}
	#endregion
}
