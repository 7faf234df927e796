/*
 * Reads entries from a Windows event log, either by log name with an optional age limit or from a
 * saved log file. Each record becomes a flat, string-only EventInfo, and the records are gathered
 * in an EventLogInfo. GetEventLogInfo is the entry point: it stamps StartTime and EndTime around
 * the read, maps each record's level to a text label, and skips any record whose conversion fails.
 * Both classes round-trip through XML with ToXml and FromXml, print themselves with ToString, and
 * report validation results as a WarningModel. EventLogInfo adds the errors of every event it
 * holds to its own. The equality operators compare content rather than references.
 */
using Welletec.GARVANEX.SystemDiagnostic.Modules;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// One event record held as display strings. The setters are private, so values arrive only
    /// through GetEventInfo on an existing instance or through FromXml, which builds a fresh one.
    /// </summary>
    public class EventInfo : CommunityToolkit.Mvvm.ComponentModel.ObservableValidator, IConvertXml, IValidate
    {
        /// <summary>
        /// Свойство - категория события
        /// </summary>
        public string LevelDisplayName { get; private set; }
        /// <summary>
        /// Свойство - дата и время возникновения события
        /// </summary>
        public string TimeCreated { get; private set; }
        /// <summary>
        /// Свойство - производитель события (приложение или ОС)
        /// </summary>
        public string ProviderName { get; private set; }
        /// <summary>
        /// Свойство - код события
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// Свойство - категория задачи
        /// </summary>
        public string TaskDisplayName { get; private set; }
        /// <summary>
        /// Свойство - описание события
        /// </summary>
        public string FormatDescription { get; private set; }

        /// <summary>
        /// Конструктор класса для Десериализации.
        /// </summary>
        public EventInfo()
        {
        }
        /// <summary>
        /// Задание полей класса на основе комментариев к событиям
        /// </summary>
        /// <param name="LevelDisplayName">Категория события</param>
        /// <param name="TimeCreated">Дата и время возникновения события</param>
        /// <param name="ProviderName">Производитель события (приложение или ОС)</param>
        /// <param name="Id">Код события</param>
        /// <param name="TaskDisplayName">Категория задачи</param>
        /// <param name="FormatDescription">Описание события</param>
        /// <returns>Заполненный экземпляр класса EventInfo</returns>
        public EventInfo GetEventInfo(
                                       string LevelDisplayName,
                                       string TimeCreated,
                                       string ProviderName,
                                       string Id,
                                       string TaskDisplayName,
                                       string FormatDescription
                                     )
        {
            // Each field is copied from its argument, and a null argument becomes an empty string,
            // so later XML and text output gets no null from this path.
            try
            {
                this.LevelDisplayName = LevelDisplayName ?? string.Empty;
            }
            catch
            {
                this.LevelDisplayName = "";
            }
            try
            {
                this.TimeCreated = TimeCreated ?? string.Empty;
            }
            catch
            {
                this.TimeCreated = "";
            }
            try
            {
                this.ProviderName = ProviderName ?? string.Empty;
            }
            catch
            {
                this.ProviderName = "";
            }
            try
            {
                this.Id = Id ?? string.Empty;
            }
            catch
            {
                this.Id = "";
            }
            try
            {
                // A null task name becomes a fixed placeholder label instead of an empty string,
                // unlike the other five fields. GetEventLogInfo uses a slightly different
                // placeholder when reading the task name throws.
                this.TaskDisplayName = TaskDisplayName ?? "Отсутствует";
            }
            catch
            {
                this.TaskDisplayName = "";
            }
            try
            {
                this.FormatDescription = FormatDescription ?? string.Empty;
            }
            catch
            {
                this.FormatDescription = "";
            }
            // Returns the same instance that was filled, so a call can be chained onto
            // construction; GetEventLogInfo ignores the result.
            return this;
        }

        /// <summary>
        /// Конвертация в XmlNode со стилизацией.
        /// </summary>
        /// <param name="Xml">Выходной XmlDocument</param>
        /// <returns>XmlNode с параметрами EventInfo и их стилями</returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // The five short fields become attributes of an Event element. The description goes
            // into a child Description element, which FromXml reads back as the first child.
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, "Event", null);
            XmlAttribute attribute = Xml.CreateAttribute("LevelDisplayName");
            attribute.InnerText = LevelDisplayName;
            node.Attributes.Append(attribute);
            attribute = Xml.CreateAttribute("TimeCreated");
            attribute.InnerText = TimeCreated;
            node.Attributes.Append(attribute);
            attribute = Xml.CreateAttribute("ProviderName");
            attribute.InnerText = ProviderName;
            node.Attributes.Append(attribute);
            attribute = Xml.CreateAttribute("Id");
            attribute.InnerText = Id;
            node.Attributes.Append(attribute);
            attribute = Xml.CreateAttribute("TaskDisplayName");
            attribute.InnerText = TaskDisplayName;
            node.Attributes.Append(attribute);
            XmlNode FormatDescription = Xml.CreateNode(XmlNodeType.Element, "Description", null);
            FormatDescription.InnerText = this.FormatDescription;
            node.AppendChild(FormatDescription);
            return node;
        }
        /// <summary>
        /// Десериализация EventInfo из XmlNode.
        /// </summary>
        /// <returns>Экземпляр класса EventInfo</returns>
        public object FromXml(XmlNode Node)
        {
            // A new instance is built and filled instead of this one, so the caller must use the
            // returned object and cast it back to EventInfo.
            EventInfo EventInfo = new EventInfo();
            // First throws InvalidOperationException when any of the five attributes is missing,
            // so only nodes shaped like ToXml output are accepted.
            var Attributes = Node.Attributes.Cast<XmlAttribute>();
            EventInfo.LevelDisplayName = Attributes.First(c => c.Name == "LevelDisplayName").InnerText;
            EventInfo.TimeCreated = Attributes.First(c => c.Name == "TimeCreated").InnerText;
            EventInfo.ProviderName = Attributes.First(c => c.Name == "ProviderName").InnerText;
            EventInfo.Id = Attributes.First(c => c.Name == "Id").InnerText;
            EventInfo.TaskDisplayName = Attributes.First(c => c.Name == "TaskDisplayName").InnerText;
            // The description is read by position from the first child, matching the single
            // Description child that ToXml writes; a node with no children fails here.
            EventInfo.FormatDescription = Node.ChildNodes[0].InnerText;
            return EventInfo;
        }
        /// <summary>
        /// Вывод всех свойств в строку.
        /// </summary>
        /// <returns>Строка с параметрами</returns>
        public override string ToString()
        {
            // Produces a heading line, one labelled line per field and the description last, with
            // no trailing newline; EventLogInfo.ToString adds the separator between events.
            StringBuilder result = new StringBuilder();
            result.Append("Событие:\n");
            result.Append("Уровень = " + LevelDisplayName + "\n");
            result.Append("Дата и время = " + TimeCreated + "\n");
            result.Append("Источник = " + ProviderName + "\n");
            result.Append("Код события = " + Id + "\n");
            result.Append("Категория задачи = " + TaskDisplayName + "\n");
            result.Append("Подробности:\n" + FormatDescription);
            return result.ToString();
        }
        /// <summary>
        /// Валидация полей на стандартную ошибку, предварительная валидация реализуется средствами .NET.
        /// </summary>
        /// <returns>Экземпляр WarningModel класса с ошибками.</returns>
        public WarningModel Validate()
        {
            // ValidateAllProperties from ObservableValidator runs the data-annotation checks and
            // records failures, which GetErrors returns. They are wrapped under a fixed section
            // name with no parent section.
            ValidateAllProperties();
            return new WarningModel()
            {
                SectionName = "Журналы событий",
                SectionParentName = null,
                Errors = GetErrors()
            };
        }

        /// <summary>
        /// Two nulls are equal, and one null is unequal to anything else. Otherwise all six strings
        /// must match under ordinal string comparison.
        /// </summary>
        public static bool operator ==(EventInfo e1, EventInfo e2)
        {
            // The null checks use 'is null' so they do not call back into this operator, and they
            // run before any property is read.
            if (e2 is null)
                return e1 is null;
            if (e1 is null)
                return e2 is null;
            if (e1.LevelDisplayName != e2.LevelDisplayName
                || e1.TimeCreated != e2.TimeCreated
                || e1.ProviderName != e2.ProviderName
                || e1.Id != e2.Id
                || e1.TaskDisplayName != e2.TaskDisplayName
                || e1.FormatDescription != e2.FormatDescription)
                return false;
            return true;
        }
        /// <summary>
        /// Written out in full as the exact inverse of ==; a field added to one operator has to be
        /// added to the other.
        /// </summary>
        public static bool operator !=(EventInfo e1, EventInfo e2)
        {
            if (e2 is null)
                return !(e1 is null);
            if (e1 is null)
                return !(e2 is null);
            if (e1.LevelDisplayName != e2.LevelDisplayName
                || e1.TimeCreated != e2.TimeCreated
                || e1.ProviderName != e2.ProviderName
                || e1.Id != e2.Id
                || e1.TaskDisplayName != e2.TaskDisplayName
                || e1.FormatDescription != e2.FormatDescription)
                return true;
            return false;
        }
    }
    /// <summary>
    /// One snapshot of an event log: its name, the age window in SystemTime, and the events read.
    /// StartTime and EndTime come from TimeCollector.
    /// </summary>
    public class EventLogInfo : TimeCollector, IConvertXml, IValidate
    {
        /// <summary>
        /// Свойство - имя журнала событий
        /// </summary>
        public string EventLogName { get; private set; }
        /// <summary>
        /// Свойство - время, за которое собраны события
        /// </summary>
        public long SystemTime { get; private set; }
        /// <summary>
        /// Свойство - список событий журнала
        /// </summary>
        public List<EventInfo> Events { get; private set; }

        /// <summary>
        /// Конструктор класса для Десериализации.
        /// </summary>
        public EventLogInfo()
        {
        }
        /// <summary>
        /// Получение всех событий журнала указанного времени
        /// </summary>
        /// <param name="Name">Имя журнала</param>
        /// <param name="Time">Время в прошлом, за которое стоит искать записи журнала</param>
        /// <param name="GetPath">Читать журнал по имени (true) или из файла по пути (false)</param>
        /// <returns>Экземпляр EventLogInfo</returns>
        public EventLogInfo GetEventLogInfo(string Name, long Time, bool GetPath = true)
        {
            // StartTime and EndTime bracket the whole read, so the recorded span covers query
            // setup and the conversion of every record.
            StartTime = DateTime.Now;
            EventLogName = Name;
            SystemTime = Time;
            // Events is replaced on every call, so calling again on the same instance discards
            // earlier results.
            Events = new List<EventInfo>();
            // nullErrors counts records whose task name could not be read; the loop ends once it
            // reaches maxNullErrors.
            int nullErrors = 0;
            int maxNullErrors = 1000;
            int EventCount = 0;
            using (EventLogSession session = new EventLogSession())
            {
                string query = "";
                // A non-zero SystemTime keeps events at most that many milliseconds old, since the
                // event-log XPath timediff(@SystemTime) measures from now in milliseconds. For
                // example, 86400000 keeps the last day. The <= is escaped as &lt;= because the
                // query is itself XML, and zero selects every event.
                if (SystemTime != 0)
                {
                    query = string.Format("<QueryList><Query Id=\"0\" Path=\"{0}\"><Select Path=\"{1}\">*[System[TimeCreated[timediff(@SystemTime) &lt;={2}]]]</Select></Query></QueryList>", EventLogName, EventLogName, SystemTime);
                }
                else
                {
                    // With no time limit the select is '*', which reads the whole log.
                    query = "<QueryList><Query Id=\"0\" Path=\"" + EventLogName + "\"><Select Path=\"" + EventLogName + "\">*</Select></Query></QueryList>";
                }

                // With GetPath true the name is a log name and the query above applies. With false
                // the name is opened as a file path and the file is read without the time filter.
                using (EventLogReader logReader = GetPath ? new EventLogReader(new EventLogQuery(EventLogName, PathType.LogName, query)) : new EventLogReader(EventLogName, PathType.FilePath))
                {
                    EventRecord eventInstance;
                    // The array is reused across records. All six slots are written again before
                    // each EventInfo is built, so no value carries over from the previous event.
                    string[] fields = new string[6];
                    maxNullErrors = 1000;
                    // Stops early once 1000 events have failed to provide a task name; the
                    // maxNullErrors == 0 branch never applies because the value is fixed at 1000.
                    while ((eventInstance = logReader.ReadEvent()) != null && (maxNullErrors == 0 || nullErrors < maxNullErrors))
                    {
                        // A failure on one record that is not handled below drops only that
                        // record, and the loop goes on with the next one.
                        try
                        {
                            // Standard event levels are mapped to labels: 1 (critical) and 2
                            // (error) share the error label, 3 is warning, 4 is information and 5
                            // is verbose. Level 0, a missing level and any other value fall back
                            // to the information label.
                            switch (eventInstance.Level)
                            {
                                case 0: fields[0] = "Сведения"; break;
                                case 1: fields[0] = "Ошибка"; break;
                                case 2: fields[0] = "Ошибка"; break;
                                case 3: fields[0] = "Предупреждение"; break;
                                case 4: fields[0] = "Сведения"; break;
                                case 5: fields[0] = "Длительная операция/Сообщение"; break;
                                default: fields[0] = "Сведения"; break;
                            }
                            // TimeCreated is a nullable DateTime. ToString uses the current
                            // culture, so the text depends on regional settings, and a missing
                            // time gives an empty string.
                            fields[1] = eventInstance.TimeCreated.ToString();
                            // A semicolon is appended, so every ProviderName read here ends with
                            // ';'.
                            fields[2] = eventInstance.ProviderName + ";";
                            fields[3] = eventInstance.Id.ToString();
                            // When reading the task name throws, the record is still kept with a
                            // placeholder, but the failure counts toward the stop limit.
                            try
                            {
                                fields[4] = eventInstance.TaskDisplayName;
                            }
                            catch
                            {
                                fields[4] = "Отсутствует?";
                                nullErrors++;
                            }

                            try
                            {
                                fields[5] = eventInstance.FormatDescription();
                            }
                            catch
                            {
                                // A description that cannot be formatted, e.g. with no message
                                // resource, is left empty and the event is still kept.
                                fields[5] = "";
                            }

                            EventInfo eventInfo = new EventInfo();
                            // GetEventInfo fills eventInfo in place, so its return value is not
                            // needed here.
                            eventInfo.GetEventInfo(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5]);
                            Events.Add(eventInfo);
                            EventCount++;
                            // Progress goes to the debug output once every 100 events, that is at
                            // 100, 200, 300 and so on.
                            if (EventCount % 100 == 0)
                            {
                                Debug.WriteLine($"Собрано событий: {EventCount}");
                            }
                        }
                        catch
                        {
                        }
                    }
                    // After a file read, the stored name is cut to System or Application when the
                    // path contains either word, with System checked first. For example, a path
                    // ending in System.evtx becomes System. Any other path is kept as given, and
                    // ToXml, ToString and equality see the result.
                    if ((GetPath == false))
                    {
                        if (EventLogName.Contains("System")) EventLogName = "System"; else if (EventLogName.Contains("Application")) EventLogName = "Application";
                    }
                }
                Debug.WriteLine("Все. События журнала " + EventLogName + " собраны.");
            }

            EndTime = DateTime.Now;

            return this;
        }
        /// <summary>
        /// Конвертация в XmlNode со стилизацией.
        /// </summary>
        /// <param name="Xml">Выходной XmlDocument</param>
        /// <returns>XmlNode с параметрами EventInfo и их стилями</returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // Writes the name, a display form of the time window from Translation.GetSystemTime
            // and the event count as attributes. Count is written even when the events themselves
            // are left out.
            XmlNode EventLog = Xml.CreateNode(XmlNodeType.Element, "EventLog", null);
            XmlAttribute attribute = Xml.CreateAttribute("Name");
            attribute.InnerText = EventLogName;
            EventLog.Attributes.Append(attribute);
            attribute = Xml.CreateAttribute("Time");
            attribute.InnerText = Translation.GetSystemTime(SystemTime);
            EventLog.Attributes.Append(attribute);
            attribute = Xml.CreateAttribute("Count");
            attribute.InnerText = Events.Count.ToString();
            EventLog.Attributes.Append(attribute);
            // Report.GetTime and Report.WriteContentIntoXml act as switches: timing comes from
            // TimeCollector's ToXml, and the Events list is written only when content output is
            // on.
            if (Report.GetTime) { EventLog.AppendChild(base.ToXml(Xml)); }
            if (Report.WriteContentIntoXml)
            {
                XmlNode Node_Events = Xml.CreateNode(XmlNodeType.Element, "Events", null);
                foreach (EventInfo Event in Events)
                {
                    Node_Events.AppendChild(Event.ToXml(Xml));
                }
                EventLog.AppendChild(Node_Events);
            }
            return EventLog;
        }
        /// <summary>
        /// Десериализация EventLogInfo из XmlNode.
        /// </summary>
        /// <returns>Экземпляр класса EventLogInfo</returns>
        public object FromXml(XmlNode Node)
        {
            EventLogInfo EventLogInfo = new EventLogInfo();
            // Events starts empty, so a node with no Events child still yields an empty, usable
            // list.
            EventLogInfo.Events = new List<EventInfo>();
            var Attributes = Node.Attributes.Cast<XmlAttribute>();
            var ChildNodes = Node.ChildNodes.Cast<XmlNode>();
            EventLogInfo.EventLogName = Attributes.First(c => c.Name == "Name").InnerText;
            string TimeString = Attributes.First(c => c.Name == "Time").InnerText;
            // Time holds the display string that ToXml wrote. It is first matched against the
            // values of Translation.SystemTime to recover the numeric key. When no value matches,
            // First throws and the text is parsed as a number after the seconds suffix is removed;
            // if that parse also fails, the exception propagates.
            try
            {
                EventLogInfo.SystemTime = Translation.SystemTime
                    .First(v => v.Value == TimeString).Key;
            }
            catch
            {
                EventLogInfo.SystemTime = long.Parse(TimeString.Replace(" сек.", "")); //Если время в секундах
            }
            // Only a child named Events is read. The timing child that ToXml may add is skipped,
            // so StartTime and EndTime are not restored.
            foreach (XmlNode Subnode in ChildNodes)
            {
                if (Subnode.Name == "Events")
                {
                    foreach (XmlNode e in Subnode.ChildNodes)
                    {
                        // Each event is rebuilt through EventInfo.FromXml on a throwaway instance,
                        // and the 'as' cast returns the new object.
                        EventLogInfo.Events.Add(new EventInfo().FromXml(e) as EventInfo);
                    }
                }
            }
            return EventLogInfo;
        }
        /// <summary>
        /// Вывод всех свойств в строку.
        /// </summary>
        /// <returns>Строка с параметрами</returns>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            // A header line with the name and display time, then each event's block followed by a
            // newline.
            result.Append("Журнал \"" + EventLogName + "\", время = " + Translation.GetSystemTime(SystemTime) + "\n");
            foreach (EventInfo Event in Events)
            {
                result.Append(Event.ToString() + "\n");
            }
            return result.ToString();
        }
        /// <summary>
        /// Валидация полей на стандартную ошибку, предварительная валидация реализуется средствами .NET.
        /// </summary>
        /// <returns>Экземпляр WarningModel класса с ошибками.</returns>
        public WarningModel Validate()
        {
            // This log's own property errors come first, then those of each event, all under one
            // section name. Events must be set, as GetEventLogInfo or FromXml does, before this
            // runs.
            ValidateAllProperties();
            List<ValidationResult> Errors = new List<ValidationResult>(GetErrors());
            foreach (EventInfo Event in Events)
            {
                Errors.AddRange(Event.Validate().Errors);
            }
            return new WarningModel()
            {
                SectionName = "Журналы событий",
                SectionParentName = null,
                Errors = Errors
            };
        }

        /// <summary>
        /// Logs are equal when their event lists match element by element in order and their name
        /// and time window match; StartTime and EndTime are not compared.
        /// </summary>
        public static bool operator ==(EventLogInfo e1, EventLogInfo e2)
        {
            if (e2 is null)
                return e1 is null;
            if (e1 is null)
                return e2 is null;
            // The null-conditional Count makes two null lists equal and a null list unequal to a
            // non-null one. When both are null, i < null is false and no element is touched.
            if (e1.Events?.Count != e2.Events?.Count)
                return false;
            for (int i = 0; i < e1.Events?.Count; i++)
            {
                // Uses EventInfo's != operator, so events are compared by content, not by
                // reference.
                if (e1.Events[i] != e2.Events[i])
                    return false;
            }
            if (e1.EventLogName != e2.EventLogName
                || e1.SystemTime != e2.SystemTime)
                return false;
            return true;
        }
        /// <summary>
        /// Mirrors == with every result inverted, in the same order of checks.
        /// </summary>
        public static bool operator !=(EventLogInfo e1, EventLogInfo e2)
        {
            if (e2 is null)
                return !(e1 is null);
            if (e1 is null)
                return !(e2 is null);
            if (e1.Events?.Count != e2.Events?.Count)
                return true;
            for (int i = 0; i < e1.Events?.Count; i++)
            {
                if (e1.Events[i] != e2.Events[i])
                    return true;
            }
            if (e1.EventLogName != e2.EventLogName
                || e1.SystemTime != e2.SystemTime)
                return true;
            return false;
        }
    }
}
