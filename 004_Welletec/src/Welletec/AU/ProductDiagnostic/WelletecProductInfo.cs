/*
 * Describes one launchable item, taken from a .lnk or .url file or from a saved XML node, as a
 * bindable object. It also stores the item's favorite and hidden-default state in a shared XML
 * file. GetWelletecProductInfo fills the current instance from a shortcut on disk. It resolves the
 * target, file version and icon through the Windows Script Host and System.Drawing, then returns
 * the instance or null. FromXml builds a new instance from a saved node. ToXml loads, edits and
 * saves the file named by WelletecProductsInfo.FavoriteFileName. Every IsFavorite assignment calls
 * ToXml at once with the current IsDefault, so IsDefault must already hold its final value.
 * WelletecProductComparer lets collections deduplicate items by shortcut path, directory,
 * arguments, name and type.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Welletec.AU.ProductDiagnostic
{
    /// <summary>
    /// Each public property raises PropertyChanged from its setter, so a bound view refreshes on
    /// every assignment, even when the value does not change.
    /// </summary>
    public class WelletecProductInfo : IEquatable<WelletecProductInfo>, INotifyPropertyChanged
    {
        private string shortcutpath;
        /// <summary>
        /// Path of the .lnk or .url file. Together with Arguments, it is the key that ToXml uses to
        /// find this item's saved node.
        /// </summary>
        public string ShortcutPath { get => shortcutpath; set { shortcutpath = value; NotifyPropertyChanged(); } }

        private string directorypath;
        public string DirectoryPath { get => directorypath; set { directorypath = value; NotifyPropertyChanged(); } }

        private string targetpath;
        /// <summary>
        /// Holds the shortcut path itself when the resolved target is not an existing file, so it
        /// is never left empty after a successful load.
        /// </summary>
        public string TargetPath { get => targetpath; set { targetpath = value; NotifyPropertyChanged(); } }

        private string arguments;
        public string Arguments { get => arguments; set { arguments = value; NotifyPropertyChanged(); } }

        private string name;
        public string Name { get => name; set { name = value; NotifyPropertyChanged(); } }

        private string version;
        public string Version { get => version; set { version = value; NotifyPropertyChanged(); } }

        private System.Windows.Media.ImageSource icon;
        public System.Windows.Media.ImageSource Icon { get => icon; set { icon = value; NotifyPropertyChanged(); } }

        private ProductTypes producttype;
        public ProductTypes ProductType { get => producttype; set { producttype = value; NotifyPropertyChanged(); } }

        private bool isfavorite;
        /// <summary>
        /// Assigning this property rewrites the XML file, using whatever IsDefault holds at that
        /// moment. The write happens only if ShortcutPath is already set, because ToXml does
        /// nothing while shortcutpath is null.
        /// </summary>
        public bool IsFavorite { get => isfavorite; set { isfavorite = value; ToXml(value, this.IsDefault); NotifyPropertyChanged(); } }

        /// <summary>
        /// Starts true, so a new item is visible until something hides it.
        /// </summary>
        private bool isproductvisible = true;
        public bool IsProductVisible { get => isproductvisible; set { isproductvisible = value; NotifyPropertyChanged(); } }

        private bool isdefault;
        public bool IsDefault { get => isdefault; set { isdefault = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Returns the runtime type, so an instance of a derived class reports that class rather
        /// than WelletecProductInfo.
        /// </summary>
        public Type Type => this.GetType();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a call from the Name setter
        /// raises the event for "Name".
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public WelletecProductInfo()
        {
        }

        /// <summary>
        /// Fills this instance rather than a new one and returns this, or null when the file cannot
        /// be used. Properties assigned before a failure stay set on the instance.
        /// ShortcutDirectory only feeds the product-type guess.
        /// </summary>
        public WelletecProductInfo GetWelletecProductInfo(string LinkPath, string ShortcutDirectory)
        {
            // EndsWith here is case-sensitive, so "App.LNK" does not take this branch or the .url
            // branch, and the method returns null.
            if (LinkPath.EndsWith(".lnk"))
            {
                Name = Path.GetFileNameWithoutExtension(LinkPath);

                var DirInfo = new DirectoryInfo(Path.GetDirectoryName(LinkPath));


                IWshRuntimeLibrary.WshShell wsh = new IWshRuntimeLibrary.WshShell();
                // CreateShortcut on an existing .lnk path loads that shortcut's stored target and
                // arguments without writing anything.
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(LinkPath);

                if (shortcut != null)
                {
                    this.ShortcutPath = shortcut.FullName;
                    this.Arguments = shortcut.Arguments;
                    // The type is decided before the target is checked, so it is set even if a
                    // later step returns null.
                    this.ProductType = GetProductType(ShortcutDirectory, shortcut.TargetPath);

                    // Case 1: the target is a real file. The version comes from the target and the
                    // icon from the shortcut.
                    if (File.Exists(shortcut.TargetPath))
                    {
                        try
                        {
                            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(shortcut.TargetPath);

                            string version = versionInfo.FileVersion;
                            // The icon is taken from the .lnk path, so Windows supplies the
                            // shortcut's own associated icon rather than the target's.
                            var ico = System.Drawing.Icon.ExtractAssociatedIcon(ShortcutPath);
                            System.Windows.Media.ImageSource icoSrc;
                            using (var bitmap = ico.ToBitmap())
                            {
                                // Converts the GDI+ icon into a WPF image: PNG bytes go into
                                // memory, and the stream is rewound so the decoder reads from byte
                                // 0. The stream is left open because BitmapFrame.Create with
                                // default options may read from it later.
                                var memory = new MemoryStream();
                                bitmap.Save(memory, ImageFormat.Png);
                                memory.Position = 0;
                                icoSrc = BitmapFrame.Create(memory);
                            }

                            // These four properties are set only after the icon step succeeds. If
                            // the icon step throws, they keep their earlier values.
                            Icon = icoSrc;
                            TargetPath = shortcut.TargetPath;
                            DirectoryPath = Path.GetDirectoryName(shortcut.TargetPath);
                            Version = version ?? "";

                        }
                        catch (Exception ex)
                        {
                            NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                            // Any failure in version or icon reading drops the whole item, which
                            // is reported to the caller as null.
                            return null;
                        }

                    }
                    else if (File.Exists(LinkPath))
                    {
                        // Case 2: the target is not an existing file, for example a non-file
                        // target, but the .lnk itself exists. The shortcut path then stands in for
                        // the target.
                        ShortcutPath = LinkPath;
                        TargetPath = ShortcutPath;
                        try
                        {
                            var ico = System.Drawing.Icon.ExtractAssociatedIcon(ShortcutPath);
                            System.Windows.Media.ImageSource icoSrc;
                            using (var bitmap = ico.ToBitmap())
                            {
                                var memory = new MemoryStream();
                                bitmap.Save(memory, ImageFormat.Png);
                                memory.Position = 0;
                                icoSrc = BitmapFrame.Create(memory);
                            }

                            Icon = icoSrc;
                        }
                        catch
                        {
                            // If the icon cannot be read, the default browser's icon is used
                            // instead, which can be null when no browser is registered.
                            Icon = WelletecProductInfo.GetDefaultBrowserIcon();
                        }

                        // In this case DirectoryPath holds the full shortcut file path, not a
                        // folder.
                        DirectoryPath = ShortcutPath;
                        Arguments = shortcut.Arguments;
                        try
                        {
                            // The version is read from the target named in the shortcut, and any
                            // failure leaves Version empty instead of rejecting the item.
                            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(shortcut.TargetPath);
                            string version = versionInfo.FileVersion;
                            Version = version ?? "";
                        }
                        catch
                        {
                            Version = "";
                        }

                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
                // Only the two successful .lnk cases reach this line, and both return the filled
                // instance.
                return this;
            }
            else if (LinkPath.EndsWith(".url"))
            {
                // A .url file is plain INI-style text, so it is read line by line rather than
                // through the Script Host.
                if (File.Exists(LinkPath))
                {
                    Name = Path.GetFileNameWithoutExtension(LinkPath);
                    ShortcutPath = LinkPath;
                    TargetPath = ShortcutPath;
                    try
                    {
                        string[] lines = File.ReadAllLines(ShortcutPath);
                        for (int i = 0; i < lines.Length; i++)
                        {
                            // Any line containing "IconFile", in any letter case, is treated as an
                            // icon entry. Its value is everything after the first '=' sign, with
                            // environment variables expanded and surrounding quotes removed.
                            if (lines[i].IndexOf("IconFile", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Example: IconFile="%ProgramFiles%\App\app.ico" expands the
                                // variable, strips the quotes, and then ParseURLShortcutPath
                                // resolves any "\.." segments.
                                string iconPath = ParseURLShortcutPath(Environment.ExpandEnvironmentVariables(lines[i].Split('=')[1]).Trim('\"'));
                                var ico = new System.Drawing.Icon(iconPath);
                                System.Windows.Media.ImageSource icoSrc;
                                using (var bitmap = ico.ToBitmap())
                                {
                                    var memory = new MemoryStream();
                                    bitmap.Save(memory, ImageFormat.Png);
                                    memory.Position = 0;
                                    icoSrc = BitmapFrame.Create(memory);
                                }

                                // Every matching line replaces Icon, so the last IconFile entry
                                // wins. A file with no such line leaves Icon unchanged.
                                Icon = icoSrc;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An unreadable file or a bad icon path falls back to the browser icon and
                        // logs only a warning, so the item is still returned.
                        Icon = WelletecProductInfo.GetDefaultBrowserIcon();
                        NLog.LogManager.GetCurrentClassLogger().Warn(ex);
                    }
                    // A .url item has no directory, arguments or version of its own, so the
                    // shortcut path and empty strings are stored.
                    DirectoryPath = ShortcutPath;
                    Arguments = "";
                    Version = "";
                    return this;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Declares the shell32 function that returns an icon handle for a path given as a pointer
        /// to UTF-16 characters, with the icon index passed by reference.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern unsafe IntPtr ExtractAssociatedIcon(HandleRef hInst, char* iconPath, ref int index);

        /// <summary>
        /// Passes the quoted shortcut path to explorer.exe, so the shell opens it the same way as a
        /// double-click, arguments and working folder included. The Process object is not kept.
        /// </summary>
        public void ShellExecute()
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + this.ShortcutPath + "\""
            };
            Process proc = new Process
            {
                StartInfo = psi
            };
            proc.Start();
        }

        /// <summary>
        /// Resolves the first "\.." in the path recursively. It takes the text before it minus one
        /// more character, moves up with Directory.GetParent, and joins that with the resolved text
        /// that follows the 4-character "\..\" sequence. A path without "\.." is returned
        /// unchanged.
        /// </summary>
        private string ParseURLShortcutPath(string InputPath)
        {
            int navIndex = InputPath.IndexOf(@"\..");
            if (navIndex >= 0)
            {
                string parentPath = InputPath.Substring(0, navIndex - 1);
                string greatparentPath = Directory.GetParent(parentPath).FullName;
                return Path.Combine(greatparentPath, ParseURLShortcutPath(InputPath.Substring(navIndex + 4)));
            }
            else
            {
                return InputPath;
            }
        }

        /// <summary>
        /// Builds a separate instance from a saved Favorite node and does not change this one. Any
        /// error, including a missing required attribute, is logged and results in null.
        /// </summary>
        public WelletecProductInfo FromXml(XmlNode Node)
        {
            try
            {
                WelletecProductInfo info = new WelletecProductInfo();
                // The attributes Arguments, DirectoryPath, Name, Path, Version and ProductType are
                // required. A missing one makes Attributes[...] null, and the exception sends the
                // method to the catch block.
                info.Arguments = Node.Attributes["Arguments"].InnerText;
                info.DirectoryPath = Node.Attributes["DirectoryPath"].InnerText;
                // Assigned before ShortcutPath, so the IsFavorite setter's call to ToXml finds no
                // path yet and writes nothing while the node is being read.
                info.IsFavorite = true;
                info.Name = Node.Attributes["Name"].InnerText;
                info.ShortcutPath = Node.Attributes["Path"].InnerText;
                info.Version = Node.Attributes["Version"].InnerText;
                // Enum.Parse is case-sensitive here, so the saved text must match a ProductTypes
                // name exactly, as ProductType.ToString() writes it.
                info.ProductType = (ProductTypes)Enum.Parse(typeof(ProductTypes), Node.Attributes["ProductType"].InnerText);
                // TargetPath is optional, which keeps older nodes without it loadable. When it is
                // missing, it is recomputed from the shortcut.
                if (Node.Attributes["TargetPath"] != null)
                {
                    info.TargetPath = Node.Attributes["TargetPath"].InnerText;
                }
                else
                {
                    // Mirrors GetWelletecProductInfo: an existing target file is used, and
                    // anything else, including a Script Host failure, falls back to the shortcut
                    // path.
                    try
                    {
                        IWshRuntimeLibrary.WshShell wsh = new IWshRuntimeLibrary.WshShell();
                        IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(info.ShortcutPath);
                        if (shortcut != null)
                        {
                            if (File.Exists(shortcut.TargetPath))
                            {
                                info.TargetPath = shortcut.TargetPath;
                            }
                            else
                            {
                                info.TargetPath = info.ShortcutPath;
                            }

                        }
                        else
                        {
                            throw new Exception("Не удалось прочитать файл ярлыка");
                        }
                    }
                    catch
                    {
                        info.TargetPath = info.ShortcutPath;
                    }

                }

                // The saved item is kept only if its shortcut file still exists or its path is an
                // http or https address. Other items return null, so deleted shortcuts drop out.
                if (File.Exists(info.ShortcutPath))
                {

                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(info.ShortcutPath);
                    string version = versionInfo.FileVersion;

                    var ico = System.Drawing.Icon.ExtractAssociatedIcon(info.ShortcutPath);
                    System.Windows.Media.ImageSource icoSrc;
                    using (var bitmap = ico.ToBitmap())
                    {
                        var memory = new MemoryStream();
                        bitmap.Save(memory, ImageFormat.Png);
                        memory.Position = 0;
                        icoSrc = BitmapFrame.Create(memory);
                    }

                    info.Icon = icoSrc;

                }
                else if (IsURI(info.ShortcutPath))
                {
                    // A web address has no file to take an icon from, so the default browser's
                    // icon stands in.
                    info.Icon = WelletecProductInfo.GetDefaultBrowserIcon();
                }
                else
                {
                    return null;
                }
                return info;
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Updates the shared XML file for this item. Favorites holds items the user pinned, and
        /// RemovedDefaults holds default items the user hid. Entries match on both Path and
        /// Arguments. Errors, including an entry that lacks one of these attributes, are logged and
        /// leave the file unsaved.
        /// </summary>
        public void ToXml(bool isfavorite, bool isdefault)
        {
            try
            {
                // Nothing is written until a shortcut path is known, which keeps property setters
                // from writing entries while an item is still being built.
                if (this.shortcutpath != null)
                {
                    XmlDocument doc = new XmlDocument();
                    // An existing file is edited in place. A missing file starts as a Start root
                    // with empty Favorites and RemovedDefaults sections.
                    if (File.Exists(WelletecProductsInfo.FavoriteFileName))
                    {
                        doc.Load(WelletecProductsInfo.FavoriteFileName);
                    }
                    else
                    {
                        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
                        doc.AppendChild(doc.CreateElement("Start"));
                        doc.DocumentElement.AppendChild(doc.CreateElement("Favorites"));
                        doc.DocumentElement.AppendChild(doc.CreateElement("RemovedDefaults"));
                    }
                    // A loaded file that lacks either section has it appended, so both favnode and
                    // rmdefaults always resolve below.
                    var nodes = doc.DocumentElement.ChildNodes.Cast<XmlNode>().ToList();
                    XmlNode favnode = null;
                    XmlNode rmdefaults = null;
                    if (nodes.Count(c => c.Name == "Favorites") == 0)
                    {
                        nodes.Add(doc.DocumentElement.AppendChild(doc.CreateElement("Favorites")));
                    }
                    favnode = nodes.First(c => c.Name == "Favorites");

                    if (nodes.Count(c => c.Name == "RemovedDefaults") == 0)
                    {
                        nodes.Add(doc.DocumentElement.AppendChild(doc.CreateElement("RemovedDefaults")));
                    }
                    rmdefaults = nodes.First(c => c.Name == "RemovedDefaults");

                    if (favnode != null)
                    {
                        var childnodes = favnode.ChildNodes.Cast<XmlNode>().ToList();
                        // The four flag combinations are handled as follows. Favorite and not
                        // default means add or update under Favorites. Neither means remove from
                        // Favorites. Default and favorite means remove from RemovedDefaults, which
                        // shows the item again. Default and not favorite means add or update under
                        // RemovedDefaults.
                        if (isfavorite && !isdefault)
                        {
                            // If the entry already exists, its attributes are rewritten in place
                            // rather than duplicated. TargetPath is set through SetAttribute
                            // because older entries may not have it.
                            if (childnodes.Count(c => c.Attributes["Path"].InnerText == ShortcutPath && c.Attributes["Arguments"].InnerText == Arguments) > 0)
                            {
                                var selectednode = childnodes.First(c => c.Attributes["Path"].InnerText == ShortcutPath && c.Attributes["Arguments"].InnerText == Arguments);
                                if (selectednode != null)
                                {
                                    selectednode.Attributes["Path"].InnerText = ShortcutPath;
                                    ((XmlElement)selectednode).SetAttribute("TargetPath", TargetPath);
                                    selectednode.Attributes["DirectoryPath"].InnerText = DirectoryPath;
                                    selectednode.Attributes["Arguments"].InnerText = Arguments;
                                    selectednode.Attributes["Name"].InnerText = Name;
                                    selectednode.Attributes["Version"].InnerText = Version;
                                    selectednode.Attributes["ProductType"].InnerText = ProductType.ToString();
                                }
                            }
                            else
                            {
                                // A new entry stores every persisted field, and FromXml later
                                // reads these attribute names back.
                                var xmlelem = doc.CreateElement("Favorite");
                                var xmlatribut = doc.CreateAttribute("Path");
                                xmlatribut.InnerText = ShortcutPath;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("TargetPath");
                                xmlatribut.InnerText = TargetPath;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("DirectoryPath");
                                xmlatribut.InnerText = DirectoryPath;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("Arguments");
                                xmlatribut.InnerText = Arguments;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("Name");
                                xmlatribut.InnerText = Name;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("Version");
                                xmlatribut.InnerText = Version;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("ProductType");
                                xmlatribut.InnerText = ProductType.ToString();
                                xmlelem.Attributes.Append(xmlatribut);
                                favnode.AppendChild(xmlelem);
                            }
                        }
                        else if (!isfavorite && !isdefault)
                        {
                            // When no matching favorite exists, un-favoriting changes nothing in
                            // this section.
                            if (childnodes.Count(c => c.Attributes["Path"].InnerText == ShortcutPath && c.Attributes["Arguments"].InnerText == Arguments) > 0)
                            {
                                var selectednode = childnodes.First(c => c.Attributes["Path"].InnerText == ShortcutPath && c.Attributes["Arguments"].InnerText == Arguments);
                                favnode.RemoveChild(selectednode);
                            }
                        }
                    }

                    if (rmdefaults != null)
                    {
                        var childnodes = rmdefaults.ChildNodes.Cast<XmlNode>().ToList();
                        // Here a default item marked favorite is taken out of the hidden list, so
                        // it shows again.
                        if (isdefault & isfavorite)
                        {
                            if (childnodes.Count(c => c.Attributes["Path"].InnerText == ShortcutPath && c.Attributes["Arguments"].InnerText == Arguments) > 0)
                            {
                                var selectednode = childnodes.First(c => c.Attributes["Path"].InnerText == ShortcutPath && c.Attributes["Arguments"].InnerText == Arguments);
                                rmdefaults.RemoveChild(selectednode);
                            }
                        }
                        else if (isdefault && !isfavorite)
                        {
                            // A default item that is not favorite is recorded as hidden. An
                            // existing record is refreshed and a new one is created otherwise.
                            if (childnodes.Count(c => c.Attributes["Path"].InnerText == ShortcutPath && c.Attributes["Arguments"].InnerText == Arguments) > 0)
                            {
                                var selectednode = childnodes.First(c => c.Attributes["Path"].InnerText == ShortcutPath && c.Attributes["Arguments"].InnerText == Arguments);
                                if (selectednode != null)
                                {
                                    selectednode.Attributes["Path"].InnerText = ShortcutPath;
                                    ((XmlElement)selectednode).SetAttribute("TargetPath", TargetPath);
                                    selectednode.Attributes["DirectoryPath"].InnerText = DirectoryPath;
                                    selectednode.Attributes["Arguments"].InnerText = Arguments;
                                    selectednode.Attributes["Name"].InnerText = Name;
                                    selectednode.Attributes["Version"].InnerText = Version;
                                    selectednode.Attributes["ProductType"].InnerText = ProductType.ToString();
                                }
                            }
                            else
                            {//добавление в список скрытых
                                // Uses the same attribute layout as a Favorite entry, under a
                                // different element name.
                                var xmlelem = doc.CreateElement("RemovedDefault");
                                var xmlatribut = doc.CreateAttribute("Path");
                                xmlatribut.InnerText = ShortcutPath;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("TargetPath");
                                xmlatribut.InnerText = TargetPath;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("DirectoryPath");
                                xmlatribut.InnerText = DirectoryPath;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("Arguments");
                                xmlatribut.InnerText = Arguments;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("Name");
                                xmlatribut.InnerText = Name;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("Version");
                                xmlatribut.InnerText = Version;
                                xmlelem.Attributes.Append(xmlatribut);
                                xmlatribut = doc.CreateAttribute("ProductType");
                                xmlatribut.InnerText = ProductType.ToString();
                                xmlelem.Attributes.Append(xmlatribut);
                                rmdefaults.AppendChild(xmlelem);
                            }
                        }
                    }
                    // Saved once, after both sections are edited, so a failure earlier in the
                    // method leaves the file on disk unchanged.
                    doc.Save(WelletecProductsInfo.FavoriteFileName);
                }
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
            }
        }

        public string ShowPath()
        {
            // Targets under the Windows "Installer" folder are shown by their shortcut path
            // instead. A null TargetPath makes the comparison false, so null is returned.
            if (TargetPath?.IndexOf(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer"), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ShortcutPath;
            }
            else
            {
                return TargetPath;
            }
        }

        /// <summary>
        /// Identity covers shortcut path, directory, arguments, name and type. TargetPath, Version,
        /// Icon and the flags are left out, so two loads of the same shortcut compare equal.
        /// </summary>
        public bool Equals(WelletecProductInfo other)
        {
            // No == operator is declared on this class, so this is a plain reference check for
            // null.
            if (other == null) return false;

            if (ReferenceEquals(this, other)) return true;

            return ShortcutPath == other.ShortcutPath &&
                DirectoryPath == other.DirectoryPath &&
                Arguments == other.Arguments &&
                Name == other.Name &&
                ProductType == other.ProductType;
        }

        /// <summary>
        /// Combines the same five fields that Equals compares, so equal items give equal hashes. A
        /// null string counts as 0.
        /// </summary>
        public int GetHashCodeWelletecProduct()
        {
            int hash = ShortcutPath == null ? 0 : ShortcutPath.GetHashCode();
            int hash1 = DirectoryPath == null ? 0 : DirectoryPath.GetHashCode();
            int hash2 = Arguments == null ? 0 : Arguments.GetHashCode();
            int hash3 = Name == null ? 0 : Name.GetHashCode();
            int hash4 = ProductType.GetHashCode();

            // Multiply-and-add chain. With all five parts equal to 0, the result is 17·23^5 =
            // 109417831. In the default unchecked context, large values wrap around instead of
            // throwing.
            int p = 17;
            p = (p * 23) + hash;
            p = (p * 23) + hash1;
            p = (p * 23) + hash2;
            p = (p * 23) + hash3;
            p = (p * 23) + hash4;

            return p;
        }

        /// <summary>
        /// Returns the shortcut path, which is null for an instance that has not been loaded.
        /// </summary>
        public override string ToString()
        {
            return this.ShortcutPath;
        }

        /// <summary>
        /// Определение иконки браузера по умолчнанию
        /// </summary>
        /// <returns></returns>
        public static System.Windows.Media.ImageSource GetDefaultBrowserIcon()
        {
            // Reads the ProgId that the current user chose for http links. A missing key or value
            // gives null instead of an exception.
            using (Microsoft.Win32.RegistryKey userChoiceKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                string browserName;
                if (userChoiceKey == null)
                {
                    return null;
                }

                object progIdValue = userChoiceKey.GetValue("Progid");
                if (progIdValue == null)
                {
                    return null;
                }
                browserName = progIdValue.ToString();

                // The ProgId names a class under HKEY_CLASSES_ROOT whose shell\open\command
                // default value holds the launch command line.
                string browserPathKey = browserName + @"\shell\open\command";
                using (Microsoft.Win32.RegistryKey pathKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(browserPathKey))
                {
                    if (pathKey == null)
                    {
                        return null;
                    }
                    try
                    {
                        // Trim parameters.
                        browserPathKey = pathKey.GetValue(null).ToString().ToLower().Replace("\"", "");
                        // Quotes are removed and the text is lowercased, then everything after the
                        // last ".exe" is cut. For example, "C:\App\browser.exe" -- "%1" becomes
                        // c:\app\browser.exe.
                        if (!browserPathKey.EndsWith(".exe"))
                        {
                            browserPathKey = browserPathKey.Substring(0, browserPathKey.LastIndexOf(".exe", StringComparison.Ordinal) + 4);

                            FileInfo fileInfo = new FileInfo(browserPathKey);

                            var ico = System.Drawing.Icon.ExtractAssociatedIcon(fileInfo.FullName);
                            System.Windows.Media.ImageSource icoSrc;
                            using (var bitmap = ico.ToBitmap())
                            {
                                var memory = new MemoryStream();
                                bitmap.Save(memory, ImageFormat.Png);
                                memory.Position = 0;
                                icoSrc = BitmapFrame.Create(memory);
                            }

                            // Uses the same PNG-to-BitmapFrame conversion as the instance methods,
                            // so every icon reaches the view as a WPF ImageSource.
                            return icoSrc;
                        }
                        return null;
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Only absolute http and https addresses count. File paths and other schemes such as ftp
        /// return false.
        /// </summary>
        public static bool IsURI(string Path)
        {
            Uri uriResult;
            return Uri.TryCreate(Path, UriKind.Absolute, out uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The checks run in order and the first match wins. Keywords in the shortcut folder come
        /// before anything about the target, so a shortcut in a "Documentation" folder that points
        /// to an .exe is Documentation.
        /// </summary>
        public static ProductTypes GetProductType(string ShortcutDir, string Target)
        {
            //Определение типа продукта - запутсный файл/приложение или web-ссылка
            if (ShortcutDir.IndexOf("Programms", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ProductTypes.Application;
            }
            if (ShortcutDir.IndexOf("Administration", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ProductTypes.Administration;
            }
            if (ShortcutDir.IndexOf("Documentation", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ProductTypes.Documentation;
            }
            // A web address target counts as documentation.
            if (IsURI(Target))
            {
                return ProductTypes.Documentation;
            }
            // These are substring tests, not extension tests, so "tool.exe.config" also counts as
            // an application.
            if (Target.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ProductTypes.Application;
            }
            if (Target.IndexOf(".pdf", StringComparison.OrdinalIgnoreCase) >= 0 ||
                Target.IndexOf(".chm", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ProductTypes.Documentation;
            }
            // Anything not recognised is treated as an application.
            return ProductTypes.Application;
        }
    }

    /// <summary>
    /// Equality comparer for sets and Distinct, built from the product's Equals and
    /// GetHashCodeWelletecProduct.
    /// </summary>
    public class WelletecProductComparer : System.Collections.Generic.IEqualityComparer<WelletecProductInfo>
    {
        public bool Equals(WelletecProductInfo x, WelletecProductInfo y)
        {
            // x must not be null, because the call is made on it. A null y is handled by the
            // product's Equals and gives false.
            return x.Equals(y);
        }

        public int GetHashCode(WelletecProductInfo obj)
        {
            // Uses the same five fields as Equals, which keeps the hash consistent with equality
            // for this comparer.
            return obj.GetHashCodeWelletecProduct();
        }
    }
}
