/*
 * Collects the Windows "System" and "Application" event logs into EventLogInfo objects, exports
 * them as "SD_<name>.evtx" files, and reloads them later from a zip archive or a folder.
 * GetEventLogSystemInfo reads the live logs using Report.SystemTime as the time window. SaveFiles
 * writes each collected log to disk. The two GetArchiveLogs overloads rebuild EventLogs from the
 * exported files. The result can also be turned into XML and back, validated together with its
 * logs, and compared field by field with the == and != operators.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class EventLogSystemInfo : TimeCollector, IConvertXml, IValidate
    {
        /// <summary>
        /// These names drive both live collection and archive reloading, and the "SD_" file names
        /// are built from them, so export and reload stay matched only while this array is
        /// unchanged.
        /// </summary>
        private readonly string[] Names = { "System", "Application" };
        public EventLogSystemInfo() { }

        public string Tag { get; private set; }
        public long SystemTime { get; private set; }
        public List<EventLogInfo> EventLogs { get; private set; }

        public void SaveFiles(string ZIPPath)
        {
            if (EventLogs != null)
                foreach (var item in EventLogs)
                {
                    // Removes any existing machine event log with the "SD_" name before the
                    // export.
                    if (EventLog.Exists("SD_" + item.EventLogName))
                        EventLog.Delete("SD_" + item.EventLogName);

                    using (EventLogSession session = new EventLogSession())
                    {
                        string EVTPath = Path.Combine(ZIPPath, "SD_" + item.EventLogName + ".evtx");

                        // Deletes a leftover export with the same name so each run writes a new
                        // file for this log.
                        if (File.Exists(EVTPath))
                            File.Delete(EVTPath);

                        string Querystr = "";
                        // A SystemTime of 0 exports every event. Otherwise the XPath timediff
                        // filter keeps only events created within the last SystemTime
                        // milliseconds; for example, 3600000 keeps the last hour. The "<=" is
                        // written as "&lt;=" because the query is itself XML.
                        if (item.SystemTime == 0)
                            Querystr = $"<QueryList><Query Id=\"0\" Path=\"{item.EventLogName}\"><Select Path=\"{item.EventLogName}\">*</Select></Query></QueryList>";
                        else
                            Querystr = $"<QueryList><Query Id=\"0\" Path=\"{item.EventLogName}\"><Select Path=\"{item.EventLogName}\">*[System[TimeCreated[timediff(@SystemTime) &lt;={item.SystemTime}]]]</Select></Query></QueryList>";

                        session.ExportLog(item.EventLogName, PathType.FilePath, Querystr, EVTPath);
                    }
                }
        }

        public EventLogSystemInfo GetEventLogSystemInfo()
        {
            // If a log fails to load, the catch still records EndTime and logs a warning. The
            // method then returns this, with EventLogs holding whatever logs were added before the
            // failure.
            StartTime = DateTime.Now;
            try
            {
                Tag = "Журналы Windows";
                EventLogs = new List<EventLogInfo>();
                // The window is copied here so that the stored value matches what each
                // EventLogInfo was built with and what SaveFiles later filters on.
                SystemTime = Report.SystemTime;

                foreach (var item in Names)
                    EventLogs.Add(new EventLogInfo().GetEventLogInfo(item, SystemTime, true));

                EndTime = DateTime.Now;
                Debug.WriteLine("ВСЕ журналы событий собраны..");
            }
            catch (Exception e)
            {
                EndTime = DateTime.Now;
                ReportLogger.SendLogMessage($"{GetType().Name}, время: {(EndTime - StartTime).TotalSeconds} сек.: {e.Message}\r\n{e.StackTrace}\r\n", MessageTypes.Warning);
            }
            ReportLogger.SendLogMessage($"Собрано: журналы Windows, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            return this;
        }

        public void GetArchiveLogs(ZipArchive archive)
        {
            EventLogs = new List<EventLogInfo>();
            foreach (var name in Names)
            {
                try
                {
                    // GetTempPath ends with a directory separator, so plain concatenation gives a
                    // valid path. The extract overwrites any earlier temp copy.
                    string tempFile = Path.GetTempPath() + $"tempSD_{name}.evtx";
                    // If the archive has no entry for this name, the extract throws. The catch
                    // logs it and skips only that log, so EventLogs can end up with fewer than two
                    // items.
                    ZipArchiveEntry Entry = archive.GetEntry("SD_" + name + ".evtx");
                    Entry.ExtractToFile(tempFile, true);
                    // Uses the SystemTime this instance already holds, because loading from an
                    // archive does not read Report.SystemTime.
                    EventLogs.Add(new EventLogInfo().GetEventLogInfo(tempFile, SystemTime, false));
                }
                catch (Exception e)
                {
                    ReportLogger.SendLogMessage($"{GetType().Name}: {e.Message}\r\n{e.StackTrace}\r\n", MessageTypes.Warning);
                }
            }
        }

        public void GetArchiveLogs(string DirectoryName)
        {
            EventLogs = new List<EventLogInfo>();
            foreach (var name in Names)
            {
                try
                {
                    string Path = System.IO.Path.Combine(DirectoryName, "SD_" + name + ".evtx");
                    EventLogs.Add(new EventLogInfo().GetEventLogInfo(Path, SystemTime, false));
                }
                catch (Exception e) { ReportLogger.SendLogMessage($"{GetType().Name}: {e.Message}\r\n{e.StackTrace}\r\n", MessageTypes.Warning); }
            }
        }

        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode Node = Xml.CreateNode(XmlNodeType.Element, "FileSystem", null);

            XmlAttribute Attribute = Xml.CreateAttribute("Tag");
            Attribute.InnerText = Tag;
            Node.Attributes.Append(Attribute);

            Attribute = Xml.CreateAttribute("SystemTime");
            // The window is written as display text. FromXml has to map that text back to a
            // number.
            Attribute.InnerText = Translation.GetSystemTime(SystemTime);
            Node.Attributes.Append(Attribute);

            // The timing child is added only when Report.GetTime is set. FromXml does not read it
            // back.
            if (Report.GetTime)
                Node.AppendChild(base.ToXml(Xml));

            foreach (var item in EventLogs)
            {
                Node.AppendChild(item.ToXml(Xml));
            }

            return Node;
        }

        public object FromXml(XmlNode Node)
        {
            var eventLogSystemInfo = new EventLogSystemInfo();

            // First throws if the Tag or SystemTime attribute is missing, so a node without them
            // cannot be read.
            var attributes = Node.Attributes.Cast<XmlAttribute>();
            eventLogSystemInfo.Tag = attributes.First(c => c.Name == "Tag").InnerText;
            var TimeString = attributes.First(c => c.Name == "SystemTime").InnerText;
            try
            {
                // Reverses Translation.GetSystemTime by finding the key whose text matches. If no
                // text matches, First throws and the catch parses the raw number instead; for
                // example, "90 сек." becomes 90.
                eventLogSystemInfo.SystemTime = Translation.SystemTime.First(v => v.Value == TimeString).Key;
            }
            catch
            {
                eventLogSystemInfo.SystemTime = long.Parse(TimeString.Replace(" сек.", ""));
            }

            eventLogSystemInfo.EventLogs = new List<EventLogInfo>();
            foreach (XmlNode child in Node.ChildNodes)
            {
                // Only "EventLog" children become logs. The timing child and any other elements
                // are skipped.
                if (child.Name == "EventLog")
                    eventLogSystemInfo.EventLogs.Add(new EventLogInfo().FromXml(child) as EventLogInfo);
            }

            return eventLogSystemInfo;
        }

        public override string ToString()
        {
            var st = new System.Text.StringBuilder();
            st.Append($"{Tag}, время = {SystemTime}:\n");
            foreach (var item in EventLogs)
                st.Append(item.ToString() + "\n");
            return st.ToString();
        }

        public WarningModel Validate()
        {
            // The returned Errors are this object's own errors followed by those of each log.
            base.ValidateAllProperties();

            // Copies this object's own errors before the per-log errors are added after them.
            List<ValidationResult> list = new List<ValidationResult>(base.GetErrors());
            foreach (var item in EventLogs)
                list.AddRange(item.Validate().Errors);

            base.ValidateAllProperties();
            return new WarningModel
            {
                SectionName = "Журналы событий",
                SectionParentName = null,
                Errors = list
            };
        }

        public static bool operator ==(EventLogSystemInfo e1, EventLogSystemInfo e2)
        {
            if ((object)e2 == null) return (object)e1 == null;
            if ((object)e1 == null) return false;

            // Lists are compared by count and then item by item in order. Two null lists count as
            // equal, while a null list and an empty list do not, because null != 0.
            if (e1.EventLogs?.Count != e2.EventLogs?.Count)
                return false;

            for (int i = 0; i < e1.EventLogs?.Count; i++)
                if (e1.EventLogs[i] != e2.EventLogs[i])
                    return false;

            return e1.Tag == e2.Tag && e1.SystemTime == e2.SystemTime;
        }

        public static bool operator !=(EventLogSystemInfo e1, EventLogSystemInfo e2)
        {
            // Gives the exact negation of ==, following the same null, count, item-by-item and
            // field checks.
            if ((object)e2 == null) return (object)e1 != null;
            if ((object)e1 == null) return true;

            if (e1.EventLogs?.Count != e2.EventLogs?.Count)
                return true;

            for (int i = 0; i < e1.EventLogs?.Count; i++)
                if (e1.EventLogs[i] != e2.EventLogs[i])
                    return true;

            return e1.Tag != e2.Tag || e1.SystemTime != e2.SystemTime;
        }
    }
}
