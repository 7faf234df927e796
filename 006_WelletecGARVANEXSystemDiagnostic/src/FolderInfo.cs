/*
 * Groups collected files under a named folder identified by path tags. GetFolderInfo must run
 * first to set the name, tags and an empty Files list. GetFiles then selects every file from a
 * shared list whose Path contains a tag and links each one back to this folder. ToXml writes a
 * Folder node with Name and Count attributes and a Files child. FromXml rebuilds the folder, looks
 * up its tags again in FileSystemInfo.FolderNamesTags and loads each file through
 * FileItemInfo.FromXml. Validate merges the errors of the folder and its files, and the equality
 * operators compare files in Path order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class FolderInfo : ObservableValidator, IConvertXml, IValidate
    {
        public string Name { get; private set; }
        public string[] Tag { get; private set; }
        public List<FileItemInfo> Files { get; private set; }

        public FolderInfo() : base()
        {

        }

        public FolderInfo GetFolderInfo(string Name, string[] Tag)
        {
            this.Name = Name;
            this.Tag = Tag;
            Files = new List<FileItemInfo>();
            return this;
        }

        /// <summary>
        /// Matching is a case-sensitive substring test, and each tag adds its own matches. A file
        /// whose Path contains two tags is therefore added twice, and a second call appends again.
        /// A null Tag makes the foreach throw.
        /// </summary>
        public void GetFiles(List<FileItemInfo> FileList)
        {
            foreach (var tag in Tag)
            {
                var matching = from file in FileList
                               where file.Path.Contains(tag)
                               select file;
                Files.AddRange(matching);
            }
            Files.ForEach(f => f.Folder = this);
        }


        /// <summary>
        /// Count is written even when there are no files, but the Files child appears only when at
        /// least one file exists. FromXml handles that absence by checking HasChildNodes.
        /// </summary>
        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode Folder = Xml.CreateNode(XmlNodeType.Element, "Folder", null);
            XmlAttribute attribute = Xml.CreateAttribute("Name");
            attribute.InnerText = this.Name;
            Folder.Attributes.Append(attribute);

            attribute = Xml.CreateAttribute("Count");
            attribute.InnerText = Files.Count.ToString();
            Folder.Attributes.Append(attribute);

            if (Files != null && Files.Count > 0)
            {
                XmlNode FilesNode = Xml.CreateNode(XmlNodeType.Element, "Files", null);
                foreach (var item in this.Files)
                {
                    FilesNode.AppendChild(item.ToXml(Xml));
                }
                Folder.AppendChild(FilesNode);
            }
            return Folder;
        }

        public object FromXml(XmlNode Node)
        {
            FolderInfo f = new FolderInfo();
            var Attributes = Node.Attributes.Cast<XmlAttribute>();
            f.Name = Attributes.First(c => c.Name == "Name").InnerText;
            string[] tag = new string[] { };
            // The stored name UniRefer is replaced by its Russian title before the lookup, so the
            // tag dictionary is consulted under that title.
            if (f.Name == "UniRefer")
            {
                f.Name = "Универсальный технологический справочник";
            }

            // On a missing key, TryGetValue sets tag to null, replacing the empty array. Tag is
            // then null, and a later GetFiles call would throw.
            FileSystemInfo.FolderNamesTags.TryGetValue(f.Name, out tag);
            f.Tag = tag;
            f.Files = new List<FileItemInfo>();
            if (Node.HasChildNodes)
            {
                // Only the first child is taken as the Files container. Each of its children goes
                // through FileItemInfo.FromXml, which can write saved content to disk.
                var files = Node.ChildNodes[0];
                if (files.HasChildNodes)
                {
                    foreach (XmlNode file in files.ChildNodes)
                    {
                        f.Files.Add(new FileItemInfo().FromXml(file) as FileItemInfo);
                    }
                }
            }
            return f;
        }

        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            str.Append(Name + ":\n");
            if (Files != null && Files.Count > 0)
            {
                foreach (FileItemInfo item in Files)
                {
                    str.Append(item.ToString() + "\n");
                }
            }

            return str.ToString();
        }

        /// <summary>
        /// Starts from the folder's own errors and appends every file's errors in list order, all
        /// under the file system section.
        /// </summary>
        public WarningModel Validate()
        {
            ValidateAllProperties();
            var errors = new List<ValidationResult>(GetErrors());
            foreach (var file in this.Files)
            {
                errors.AddRange(file.Validate().Errors);
            }
            return new WarningModel
            {
                SectionName = "Файловая система",
                SectionParentName = null,
                Errors = errors
            };
        }
        /// <summary>
        /// Order-insensitive. After a count check, both lists are sorted by Path and compared
        /// pairwise with FileItemInfo's !=, and then the names are compared. For example, two
        /// folders with the same name holding files a and b in either order are equal.
        /// </summary>
        public static bool operator ==(FolderInfo f1, FolderInfo f2)
        {
            if ((object)f2 == null)
                return (object)f1 == null;
            if ((object)f1 == null)
                return (object)f2 == null;
            //если количество файлов разное, то сразу false
            if (f1.Files?.Count != f2.Files?.Count)
                return false;
            var sorted1 = f1.Files?.OrderBy(c => c.Path).ToList();
            var sorted2 = f2.Files?.OrderBy(c => c.Path).ToList();
            //сравниваем по очереди все файлы
            for (int i = 0; i < f1.Files?.Count; i++)
            {
                if (sorted1[i] != sorted2[i])
                {
                    return false;
                }
            }

            return f1.Name == f2.Name;
        }
        /// <summary>
        /// Mirror of ==, returning true at the first difference in count, in a file or in the name.
        /// </summary>
        public static bool operator !=(FolderInfo f1, FolderInfo f2)
        {
            if ((object)f2 == null)
                return (object)f1 != null;
            if ((object)f1 == null)
                return (object)f2 != null;
            //если количество файлов разное, то сразу true
            if (f1.Files?.Count != f2.Files?.Count)
                return true;
            var sorted1 = f1.Files?.OrderBy(c => c.Path).ToList();
            var sorted2 = f2.Files?.OrderBy(c => c.Path).ToList();
            //сравниваем по очереди все файлы
            for (int i = 0; i < f1.Files?.Count; i++)
            {
                if (sorted1[i] != sorted2[i])
                {
                    return true;
                }
            }

            return f1.Name != f2.Name;
        }
    }
}
