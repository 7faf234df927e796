/*
 * Builds a tree of folders that mirrors an MSI package's Directory table under a folder on disk,
 * with change notifications for a WPF view. GetWelletecDirectoryInfo fills one node with its path,
 * name and the shared folder icon. It turns each file directly in that folder into a product, then
 * queries the child Directory rows and recurses into each child whose folder exists.
 * GetDirFromPackage works the other way, turning a Directory key into an absolute path.
 * HasVisibleChildren must be called after product visibility changes so that directory visibility
 * is worked out from the leaves up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Deployment.WindowsInstaller.Package;

namespace Welletec.AU.ProductDiagnostic
{
    public class WelletecDirectoryInfo : System.ComponentModel.INotifyPropertyChanged
    {
        private string _directoryPath;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		
        /// <summary>
        /// CallerMemberName fills in the caller's name when no argument is given; the setters here
        /// pass names explicitly. The event is raised on every set, even when the value did not
        /// change.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public string DirectoryPath
        {
            get { return this._directoryPath; }
            set 
			{   this._directoryPath = value;
				NotifyPropertyChanged("DirectoryPath");
			}
        }

        private string _directoryName;
        public string DirectoryName
        {
            get { return this._directoryName; }
            set
            {
                this._directoryName = value;
                NotifyPropertyChanged("DirectoryName");
            }
        }
		
        private System.Windows.Media.ImageSource _icon;
        public System.Windows.Media.ImageSource Icon
        {
            get { return this._icon; }
            set
            {
                this._icon = value;
                NotifyPropertyChanged("Icon");
            }
        }

        private ObservableCollection<WelletecDirectoryInfo> _directories;
        public ObservableCollection<WelletecDirectoryInfo> Directories
        {
            get { return this._directories; }
            set
            {
                _directories = value;
                NotifyPropertyChanged("Directories");
            }
        }

        private ObservableCollection<WelletecProductInfo> _products;
        public ObservableCollection<WelletecProductInfo> Products
        {
            get { return this._products; }
            set
            {
                _products = value;
                NotifyPropertyChanged("Products");
            }
        }

        /// <summary>
        /// Each get builds a new collection with the products first and the directories after, so a
        /// result read earlier does not reflect later changes. The foreach loops throw if Products
        /// or Directories is still null, as they are after the parameterless constructor until
        /// GetWelletecDirectoryInfo runs.
        /// </summary>
        public ObservableCollection<object> Items
        {
            get
            {
                ObservableCollection<object> list = new ObservableCollection<object>();

                foreach (var product in Products)
                {
                    list.Add(product);
                }
                foreach (var item in Directories)
                {
                    list.Add(item);
                }
                return list;
            }
        }
        /// <summary>
        /// Defaults to true, so a new node shows until HasVisibleChildren hides it.
        /// </summary>
        private bool isdirectoryvisible = true;
        public bool IsDirectoryVisible
        {
            get { return this.isdirectoryvisible; }
            set
            {
                this.isdirectoryvisible = value;
                this.NotifyPropertyChanged("IsDirectoryVisible");
            }
        }
        public Type Type
        {
            get { return this.GetType(); }
        }
        /// <summary>
        /// Works post-order: each child's IsDirectoryVisible is set from its own subtree before the
        /// Any checks read it. It never sets this node's own flag, so the caller does that for the
        /// root. Example: a child with no visible products and no visible subfolders becomes
        /// hidden, and if this node also has no visible products, the result is false.
        /// </summary>
        public bool HasVisibleChildren()
        {
            foreach (var item in Directories)
            {
                item.IsDirectoryVisible = item.HasVisibleChildren();
            }
            bool hasvisibleproducts = Products.Any(c => c.IsProductVisible);
            bool hasvisibledirectories = Directories.Any(c => c.IsDirectoryVisible);
            return hasvisibleproducts || hasvisibledirectories;
        }
        public WelletecDirectoryInfo() { }

        /// <summary>
        /// Fills this instance and returns it, so callers can chain it off new. Products and
        /// Directories are replaced with new collections, so calling it again rebuilds the node
        /// instead of appending to it.
        /// </summary>
        public WelletecDirectoryInfo GetWelletecDirectoryInfo(InstallPackage LocalPackage, string DirectoryKeyPath, string FolderPath, ObservableCollection<WelletecProductInfo> SourceProducts)
        {
            this.Products = new ObservableCollection<WelletecProductInfo>();
            this.Directories = new ObservableCollection<WelletecDirectoryInfo>();
            this.DirectoryPath = FolderPath;
            this.DirectoryName = Path.GetFileName(FolderPath);
            // Converts the shared GDI icon into a WPF ImageSource by way of a PNG in memory.
            // Position is reset to 0 because Save leaves the stream at its end, and BitmapFrame
            // reads from the current position.
            using (Bitmap bmap = FolderLarge.ToBitmap())
            {
                MemoryStream ms = new MemoryStream();
                bmap.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                this.Icon = BitmapFrame.Create(ms);
            }
            // Lists only the files at the top of this folder. Subfolders come from the package's
            // Directory table instead, so folders that are not in the table never appear in the
            // tree.
            List<string> ModuleList = SafeEnumerateFiles(FolderPath).ToList();
            foreach (var module in ModuleList)
            {
                // A null result means the file did not become a product, and it is left out.
                var product = new WelletecProductInfo().GetWelletecProductInfo(module, DirectoryKeyPath);
                if (product != null) { Products.Add(product); }
            }
            // Below the first level DirectoryKeyPath joins the parent keys as a path, which the product
            // type reads; the folder's own Directory key is its last part.
            System.Collections.IList ValuesList = LocalPackage.ExecuteQuery("SELECT `Directory`, `DefaultDir` FROM `Directory` WHERE `Directory_Parent`=?", Path.GetFileName(DirectoryKeyPath));
            // An empty result means the key has no child rows, and the node stays a leaf.
            if (ValuesList.Count > 0)
            {
                // The query returns one flat list with two values per row, Directory then
                // DefaultDir, so the index steps by 2 and i + 1 is the DefaultDir of the same
                // row.
                for (int i = 0; i < ValuesList.Count; i += 2)
                {
                    string subfolderName = ValuesList[i + 1].ToString().Split(':')[0];
                    // DefaultDir can hold "target:source" and "short|long" names; only the
                    // target's long name after the bar is used to build the path on disk.
                    if (subfolderName.Contains('|')) { subfolderName = subfolderName.Split('|')[1]; }
                    string subfolderPath = Path.Combine(FolderPath, subfolderName);
                    // Children listed in the table but missing on disk are skipped. Example: with
                    // DirectoryKeyPath "INSTALLDIR" and a child row ("BIN", "bin"), the child gets
                    // key path "INSTALLDIR\BIN" and folder FolderPath\bin, and its own query uses
                    // "BIN".
                    if (Directory.Exists(subfolderPath))
                    {
                        Directories.Add(new WelletecDirectoryInfo().GetWelletecDirectoryInfo(LocalPackage,
                            Path.Combine(DirectoryKeyPath, ValuesList[i].ToString()),
                            subfolderPath, SourceProducts));
                    }
                }
            }
            return this;
        }
        /// <summary>
        /// Any place that shows the node as text shows its full path.
        /// </summary>
        public override string ToString()
        {
            return DirectoryPath;
        }
        /// <summary>
        /// Well-known folder properties map to system folders; names ending in 64 map to the native
        /// folders, and the unsuffixed ones map to the X86 variants. INSTALLDIR maps to rootDir.
        /// Any other key is resolved recursively through its parent. Example: key "X" with parent
        /// INSTALLDIR and DefaultDir "bin" gives Path.Combine(rootDir, "bin").
        /// </summary>
        public static string GetDirFromPackage(InstallPackage package, string rootDir, string dir)
        {
            switch (dir)
            {
                case "INSTALLDIR":
                    return rootDir;
                case "AdminToolsFolder":
                    return Environment.SystemDirectory;
                case "AppDataFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                case "CommonAppDataFolder":
                    return Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                case "CommonFiles64Folder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                case "CommonFilesFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
                case "DesktopFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                case "FavoritesFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
                case "FontsFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                case "LocalAppDataFolder":
                    return Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                case "MyPicturesFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                case "NetHoodFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.NetworkShortcuts);
                case "PersonalFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                case "PrintHoodFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.PrinterShortcuts);
                case "ProgramFiles64Folder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                case "ProgramFilesFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                case "ProgramMenuFolder":
                    // The Windows Installer program menu is the Programs folder inside the Start
                    // menu.
                    return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
                case "RecentFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                case "SendToFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
                case "StartMenuFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                case "StartupFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                case "System16Folder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                case "System64Folder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.System);
                case "SystemFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                case "TempFolder":
                    return Path.GetTempPath();
                case "TemplateFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Templates);
                case "WindowsFolder":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                default:
                    // Index 0 is the parent key and index 1 is the DefaultDir. A key with no row
                    // gives an empty list, and reading index 1 then fails instead of returning a
                    // path. Recursion stops only when a parent key matches one of the mapped
                    // cases.
                    System.Collections.IList ValuesList = package.ExecuteQuery("SELECT `Directory_Parent`, `DefaultDir` FROM `Directory` WHERE `Directory` = ?", dir);
                    string tmpdir = "";
                    // DefaultDir can have the form "target:source". Only the target part is kept,
                    // and then its long name. Example: "a|aa:b|bb" gives "a|aa", which becomes
                    // "aa".
                    if (ValuesList[1].ToString().Contains(':')) { tmpdir = ValuesList[1].ToString().Split(':')[0]; }
                    else { tmpdir = ValuesList[1].ToString(); }
                    if (tmpdir.Contains('|')) { tmpdir = tmpdir.Split('|')[1]; }
                    return Path.Combine(GetDirFromPackage(package, rootDir, ValuesList[0].ToString()), tmpdir);
            }
        }

        public const int CSIDL_COMMON_STARTMENU = 0x0017;
        /// <summary>
        /// Mirrors the native structure filled by SHGetFileInfo. The field order and the inline
        /// fixed-length strings of 260 and 80 characters set the size that Marshal.SizeOf reports.
        /// </summary>
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        [DllImport("shell32.dll")]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        /// <summary>
        /// SHGFI_ICON makes the call fill hIcon. SHGFI_LARGEICON is 0, so OR-ing it in changes no
        /// bits and only names the size.
        /// </summary>
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_LARGEICON = 0x0;    // 'Large icon
        private const uint SHGFI_SMALLICON = 0x1;

        /// <summary>
        /// The thread-safe Lazy runs FetchIcon at most once, on the first read of FolderLarge, and
        /// every node then shares that icon.
        /// </summary>
        private static readonly Lazy<Icon> _lazyFolderIcon = new Lazy<Icon>(FetchIcon, isThreadSafe: true);
        public static Icon FolderLarge { get { return _lazyFolderIcon.Value; } }

        /// <summary>
        /// Creates an empty temp folder with a GUID name to get the shell icon of an ordinary
        /// folder, then removes it. The non-recursive Directory.Delete succeeds because nothing was
        /// put inside.
        /// </summary>
        private static Icon FetchIcon()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            Icon icon = ExtractFromPath(folder);
            Directory.Delete(folder);
            return icon;
        }

        /// <summary>
        /// Icon.FromHandle wraps the handle that SHGetFileInfo returned in hIcon.
        /// </summary>
        private static Icon ExtractFromPath(string path)
        {
            SHFILEINFO shinfo = new SHFILEINFO();
            SHGetFileInfo(path, 0, ref shinfo, (uint)Marshal.SizeOf(shinfo), SHGFI_ICON | SHGFI_LARGEICON);
            return System.Drawing.Icon.FromHandle(shinfo.hIcon);
        }

        /// <summary>
        /// Walks folders with an explicit stack instead of recursion. Because it uses yield,
        /// nothing runs until the result is enumerated; ToList in GetWelletecDirectoryInfo forces
        /// that. Folders that cannot be read or that no longer exist are skipped without an
        /// exception. With AllDirectories, a folder whose subfolders cannot be listed also loses
        /// its own files because of the continue. Subfolders come off the stack last-in first-out.
        /// </summary>
        public static IEnumerable<string> SafeEnumerateFiles(string path, string searchPattern = "*.*", SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            var pending = new Stack<string>();
            pending.Push(path);
            while (pending.Count > 0)
            {
                // The path parameter is reused as the current folder for each pass.
                path = pending.Pop();
                string[] next = null;
                if (searchOption == SearchOption.AllDirectories)
                {
                    try
                    {
                        var tmp = Directory.GetDirectories(path);
                        foreach (var subDir in tmp)
                            pending.Push(subDir);
                    }
                    catch (UnauthorizedAccessException) { continue; }
                    catch (DirectoryNotFoundException) { continue; }
                }
                try
                {
                    next = Directory.GetFiles(path, searchPattern);

                }
                catch (UnauthorizedAccessException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                // An empty or unset array yields nothing for this folder.
                if (next != null && next.Length != 0) foreach (var file in next) yield return file;
            }
        }
    }
}
