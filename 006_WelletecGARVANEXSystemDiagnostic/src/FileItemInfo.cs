/*
 * Describes one file found by the diagnostic: its name, path, extension, optional version,
 * last-write date, MD5 and lazily read text content. GetFileItemInfo fills an instance from search
 * results; it detects the encoding and, when Report.GetMD5 is on, hashes the file at Path. Content
 * reads the file at LocalPath on first access, caches the text and masks credentials for two
 * specific ini files. ToXml writes the metadata as attributes with an optional Content child.
 * FromXml maps the recorded path under FileSystemInfo.LocalFilesFolderPath and can write the saved
 * content there for Content to read later. The equality operators also compare Content, so they
 * may read files from disk.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class FileItemInfo : ObservableValidator, IConvertXml, IValidate
    {
        public string Name { get; private set; }
        public string Path { get; private set; }
        /// <summary>
        /// The location Content reads from. For collected files it comes from GetFileItemInfo, and
        /// for files loaded by FromXml it points under FileSystemInfo.LocalFilesFolderPath.
        /// </summary>
        public string LocalPath { get; set; }
        public string Extension { get; private set; }
        public Encoding FileEncoding { get; private set; }
        /// <summary>
        /// Back-reference set by FolderInfo.GetFiles to the folder whose tag matched this file's
        /// Path.
        /// </summary>
        private FolderInfo folder;
        public FolderInfo Folder
        {
            get => folder;
            set => folder = value;
        }

        /// <summary>
        /// Cache for Content. An empty string counts as not loaded, so an empty file is read again
        /// on every access.
        /// </summary>
        private string content = "";
        public string Content
        {
            // Reads from LocalPath, not Path. HashContent is updated on each uncached read and on
            // the no-content path, but not when an exception occurs.
            get
            {
                var str = String.Empty;
                try
                {
                    if (HasContent)
                    {
                        if (!String.IsNullOrEmpty(content))
                            return content;
                        // The encoding is detected again on every uncached read, replacing the
                        // value found in GetFileItemInfo.
                        FileEncoding = GetEncoding(this.LocalPath);

                        // FileShare.ReadWrite lets the read succeed while another process has the
                        // file open for writing.
                        using (var fstream = File.Open(LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (StreamReader reader = new StreamReader(fstream, FileEncoding))
                            {
                                // For this ini file, every line containing password= is kept, but
                                // the whole line is replaced by password=********, so the line
                                // count still matches the file. For example, a line password=x1
                                // becomes password=********.
                                if (LocalPath.Contains("LoodsmanPasswd.ini"))
                                {
                                    string text = "";
                                    while ((text = reader.ReadLine()) != null)
                                    {
                                        if (!text.Contains("password="))
                                        {
                                            // ReadLine strips line breaks, so each kept line gets
                                            // "\n" appended, whatever line endings the file used.
                                            str += text + "\n";
                                        }
                                        else
                                        {
                                            str += "password=********\n";
                                        }

                                    }

                                }
                                else if (LocalPath.Contains("hasplm.ini"))
                                {
                                    // For this ini file, lines mentioning proxy_username or
                                    // password are dropped entirely rather than masked.
                                    string text = "";
                                    while ((text = reader.ReadLine()) != null)
                                    {
                                        if (!text.Contains("proxy_username") && !text.Contains("password"))
                                        {
                                            str += text + "\n";
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other file is returned verbatim.
                                    str = reader.ReadToEnd();
                                }
                            }
                        }
                        // The cache is filled only after a complete read. A failure part-way
                        // leaves content empty, so the next access tries again.
                        content = str;
                        this.HashContent = str.GetHashCode();
                        return str;
                    }
                    else
                    {
                        // Without content, HashContent becomes the hash of an empty string and the
                        // getter returns null. ToXml and ToString use that null to omit the
                        // content.
                        this.HashContent = str.GetHashCode();
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and whatever text was collected so far is returned
                    // without being cached. For the filtered ini files this may be a partial
                    // result.
                    ReportLogger.SendLogMessage($"{this.GetType().Name}: Content.get error: {ex.Message}", MessageTypes.Error);
                    return str;
                }
            }
        }
        public int HashContent { get; private set; }
        /// <summary>
        /// When false, Content returns null without touching the disk. FromXml sets this to true
        /// after writing a local copy.
        /// </summary>
        public bool HasContent { get; set; }
        public string Version { get; private set; }
        public DateTime ChangeDate { get; private set; }
        public string MD5 { get; private set; }

        public FileItemInfo()
        {

        }

        /// <summary>
        /// Fills this instance and returns it, so it can be chained after the constructor.
        /// ChangeDate is parsed in the format and culture FileSystemInfo writes it in, and an
        /// unparsable string throws here.
        /// </summary>
        public FileItemInfo GetFileItemInfo(string Name, string Path, string Extension, bool HasContent, string LocalPath, string Version = null, string ChangeDate = null)
        {
            this.Name = Name;
            this.Path = Path;
            this.Extension = Extension;
            this.LocalPath = LocalPath;
            this.HasContent = HasContent;
            this.Version = Version;
            this.ChangeDate = ChangeDate != null ? DateTime.ParseExact(ChangeDate, "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : default(DateTime);
            try
            {
                // A failure to detect the encoding is ignored here, because Content detects it
                // again before reading.
                this.FileEncoding = GetEncoding(LocalPath);
            }
            catch { }
            // The hash is taken of the file at Path, whereas Content reads the file at LocalPath.
            if (Report.GetMD5)
            {
                MD5 = GetMD5HashFromFile(this.Path);
            }
            return this;
        }

        /// <summary>
        /// Returns 32 uppercase hex digits (16 hash bytes, with BitConverter's dashes removed). It
        /// returns null if the file cannot be opened or read.
        /// </summary>
        private static string GetMD5HashFromFile(string fileName)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                try
                {
                    using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                    }
                }
                catch
                {
                    return null;
                }
            }
        }

        private static Encoding GetEncoding(string filename)
        {
            return FileSystemInfo.GetEncoding(filename);
        }

        /// <summary>
        /// Path, Name and Extension are always written. Version and MD5 are written only when
        /// non-null, and FromXml treats them as optional.
        /// </summary>
        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode FileNode = Xml.CreateNode(XmlNodeType.Element, "File", null);

            XmlAttribute Attribute = Xml.CreateAttribute("Path");
            Attribute.InnerText = Path;
            FileNode.Attributes.Append(Attribute);
            Attribute = Xml.CreateAttribute("Name");
            Attribute.InnerText = Name;
            FileNode.Attributes.Append(Attribute);
            Attribute = Xml.CreateAttribute("Extension");
            Attribute.InnerText = Extension;
            FileNode.Attributes.Append(Attribute);
            if (Version != null)
            {
                Attribute = Xml.CreateAttribute("Version");
                Attribute.InnerText = Version;
                FileNode.Attributes.Append(Attribute);
            }
            if (ChangeDate != null)
            {
                Attribute = Xml.CreateAttribute("LastWriteDate");
                // Uses the same format FromXml parses, so the date round-trips to the second and
                // any fractional seconds are lost.
                Attribute.InnerText = ChangeDate.ToString("dd.MM.yyyy HH:mm:ss");
                FileNode.Attributes.Append(Attribute);
            }
            if (MD5 != null)
            {
                Attribute = Xml.CreateAttribute("MD5");
                Attribute.InnerText = MD5;
                FileNode.Attributes.Append(Attribute);
            }
            // Report.WriteContentIntoXml controls the Content child. The first access to Content
            // here may load the file, and the second access uses the cache unless the text is
            // empty.
            if (Report.WriteContentIntoXml)
            {
                if (Content != null)
                {
                    XmlNode Cont = Xml.CreateNode(XmlNodeType.Element, "Content", null);
                    Cont.InnerText = this.Content;
                    FileNode.AppendChild(Cont);
                }
            }
            return FileNode;
        }

        /// <summary>
        /// Builds a new instance from a File node. Path, Name and Extension must be present or
        /// First throws, while Version, MD5 and LastWriteDate are optional.
        /// </summary>
        public object FromXml(XmlNode Node)
        {
            FileItemInfo f = new FileItemInfo();
            var Attributes = Node.Attributes.Cast<XmlAttribute>();
            f.Path = Attributes.First(c => c.Name == "Path").InnerText;
            // A path containing a double backslash is treated as UNC: it is split on backslashes
            // and the first three parts are dropped. For example, \\host\share\a\b.ini splits into
            // "", "", host, share, a, b.ini, and LocalPath becomes LocalFilesFolderPath +
            // \share\a\b.ini. Any other path loses its root instead, so C:\Prog\x.ini becomes
            // Prog\x.ini combined with LocalFilesFolderPath.
            if (f.Path.Contains("\\\\"))
            {
                string localPath = "";
                string[] parts = f.Path.Split('\\');
                for (int i = 3; i < parts.Length; i++)
                    localPath += "\\" + parts[i];
                f.LocalPath = FileSystemInfo.LocalFilesFolderPath + localPath;
            }
            else
                f.LocalPath = System.IO.Path.Combine(FileSystemInfo.LocalFilesFolderPath, f.Path.Substring(System.IO.Path.GetPathRoot(f.Path).Length));
            f.Name = Attributes.First(c => c.Name == "Name").InnerText;
            f.Extension = Attributes.First(c => c.Name == "Extension").InnerText;
            if (Attributes.Count(c => c.Name == "Version") == 1)
                f.Version = Attributes.First(c => c.Name == "Version").InnerText;

            try
            {
                // A missing or malformed date is ignored, leaving ChangeDate at default(DateTime).
                f.ChangeDate = DateTime.ParseExact(Attributes.First(c => c.Name == "LastWriteDate").InnerText, "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { }
            if (Attributes.Count(c => c.Name == "MD5") == 1)
                f.MD5 = Attributes.First(c => c.Name == "MD5").InnerText;
            // Saved content is restored only when the node has a child and the resolved LocalPath
            // lies under LocalFilesFolderPath. Otherwise HasContent stays false and Content
            // returns null.
            if (Node.HasChildNodes && IsInsideFolder(f.LocalPath, FileSystemInfo.LocalFilesFolderPath))
            {
                f.HasContent = true;
                var dir = new DirectoryInfo(System.IO.Path.GetDirectoryName(f.LocalPath));
                if(!dir.Exists )
                {
                    dir.Create();
                }
                // Writes the first child's text, replacing any existing file at LocalPath. Content
                // later reads it back from this copy.
                File.WriteAllText(f.LocalPath, Node.ChildNodes[0].InnerText);
               
            }
            return f;
        }

        /// <summary>
        /// Both paths are expanded with GetFullPath, so ".." segments are resolved before the
        /// prefix check. The base gets a trailing separator, so a sibling such as D:\LocalX does
        /// not count as inside D:\Local. For example, folder D:\Local and path D:\Local\..\x.ini
        /// resolve to D:\x.ini, which does not start with D:\Local\, so the result is false. Case
        /// is ignored.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            string basePath = System.IO.Path.GetFullPath((folder ?? "").TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar);
            string fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The version line has no trailing newline, and each later part starts with one. Reading
        /// Content here may load the file.
        /// </summary>
        public override string ToString()
        {
            StringBuilder Str = new StringBuilder();
            Str.Append("Имя файла = " + Name + "\n");
            Str.Append("Путь к файлу = " + Path + "\n");
            Str.Append("Расширение файла = " + Extension + "\n");
            if (Version != null)
            {
                Str.Append("Версия файла = " + Version);
            }
            if (ChangeDate != null)
            {
                Str.Append("\nДата последнего изменения файла = " + ChangeDate.ToString("dd.MM.yyyy HH:mm:ss"));
            }
            if (MD5 != null)
            {
                Str.Append("\nMD5 = " + MD5);
            }
            if (Content != null)
            {
                Str.Append("\nСодержимое файла = " + Content);
            }

            return Str.ToString();
        }

        /// <summary>
        /// Returns this file's validation errors under the file system section, with no parent
        /// section. FolderInfo.Validate merges these into its own result.
        /// </summary>
        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel
            {
                SectionName = "Файловая система",
                SectionParentName = null,
                Errors = GetErrors()
            };
        }
        /// <summary>
        /// Two nulls are equal, and one null is not. Otherwise every listed value must match, and
        /// comparing Content can read both files from disk on first access.
        /// </summary>
        public static bool operator ==(FileItemInfo f1, FileItemInfo f2)
        {
            if ((object)f2 == null)
                return (object)f1 == null;
            if ((object)f1 == null)
                return (object)f2 == null;
            return (f1.Name == f2.Name &&
                        f1.Path == f2.Path &&
                        f1.Extension == f2.Extension &&
                        f1.Version == f2.Version &&
                        f1.ChangeDate == f2.ChangeDate &&
                        f1.MD5 == f2.MD5 &&
                        f1.Content == f2.Content);
        }
        /// <summary>
        /// Mirror of ==, returning true when any one of the compared values differs.
        /// </summary>
        public static bool operator !=(FileItemInfo f1, FileItemInfo f2)
        {
            if ((object)f2 == null)
                return (object)f1 != null;
            if ((object)f1 == null)
                return (object)f2 != null;
            return (f1.Name != f2.Name ||
                        f1.Path != f2.Path ||
                        f1.Extension != f2.Extension ||
                        f1.Version != f2.Version ||
                        f1.ChangeDate != f2.ChangeDate ||
                        f1.MD5 != f2.MD5 ||
                        f1.Content != f2.Content);
        }
    }
}
