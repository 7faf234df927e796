/*
 * Converts an inventory to and from a "FileSystem" XML element. Tag is written as the first
 * attribute and the file count as the second, followed by an optional timing node and one child
 * per folder. FromXml reads Tag back by position and rebuilds Files from the folders.
 */
using System;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public partial class FileSystemInfo : IConvertXml
    {

        /// <summary>
        /// Возвращает XmlNode, содержащую в себе данные объекта
        /// </summary>
        /// <param name="Xml"></param>
        /// <returns></returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // The node is created by the document but not appended to it, so the caller must
            // attach it.
            XmlNode Node = Xml.CreateNode(XmlNodeType.Element, "FileSystem", null);

            XmlAttribute attribute = Xml.CreateAttribute("Tag"); attribute.InnerText = Tag;
            Node.Attributes.Append(attribute);

            // Files must be non-null here, because this line is outside any try.
            attribute = Xml.CreateAttribute("Count"); attribute.InnerText = Files.Count.ToString();
            Node.Attributes.Append(attribute);

            try
            {
                // The timing node is added only when the report requests it, and a failure only
                // logs a warning.
                if (Report.GetTime)
                {
                    Node.AppendChild(base.ToXml(Xml));
                }
            }
            catch (Exception e)
            {
                ReportLogger.SendLogMessage($"{this.GetType().Name}: {e.Message}\r\n{e.StackTrace}\r\n", MessageTypes.Warning);
            }

            // Each folder has its own try, so one failing folder is logged and left out while the
            // rest are still written.
            foreach (FolderInfo folderInfo in Folders)
            {
                try
                {
                    Node.AppendChild(folderInfo.ToXml(Xml));
                }
                catch (Exception e)
                {
                    ReportLogger.SendLogMessage($"{this.GetType().Name}: {e.Message}\r\n{e.StackTrace}\r\n", MessageTypes.Warning);
                }
            }
            return Node;
        }

        /// <summary>
        /// Читает и возвращает объект из XmlNode
        /// </summary>
        /// <param name="Node"></param>
        /// <returns></returns>
        public object FromXml(XmlNode Node)
        {
            FileSystemInfo fileSystem = new FileSystemInfo();

            // Reads by position, which relies on ToXml writing Tag before Count. The Count
            // attribute is not read back.
            fileSystem.Tag = Node.Attributes[0].InnerText;

            fileSystem.Folders = new System.Collections.Generic.List<FolderInfo>();
            fileSystem.Files = new System.Collections.Generic.List<FileItemInfo>();

            foreach (XmlNode childNode in Node.ChildNodes)
            {
                // Only children named "Folder" are read, so the timing node is skipped and
                // StartTime and EndTime are not restored.
                if (childNode.Name == "Folder")
                    fileSystem.Folders.Add(new FolderInfo().FromXml(childNode) as FolderInfo);
            }

            // Files is rebuilt by concatenating each folder's Files, so it holds only files that
            // some folder lists.
            foreach (var folder in fileSystem.Folders)
            {
                fileSystem.Files.AddRange(folder.Files);
            }

            return fileSystem;
        }
    }
}
