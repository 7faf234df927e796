/*
 * Builds a catalogue of installed products from Windows Installer data and marks which of them are
 * favourites. The packages of installed products flagged IsWelletecProduct are queried for their
 * Start-menu folders. Folders that exist on disk become a deduplicated directory tree, which is
 * then flattened into one product list. Each product is then flagged as a default, a favourite or
 * both. The flags combine a built-in list of executable names with the user's favourites file,
 * which TryParseFavoriteXml reads and, if it is in the older single-list layout, rewrites in
 * place. CurrentType sets which products and directories are visible, and views bind to the
 * collections through PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using NLog;
using Welletec.GARVANEX.SystemDiagnostic;
using Microsoft.Deployment.WindowsInstaller.Package;
using Microsoft.Deployment.WindowsInstaller;

namespace Welletec.AU.ProductDiagnostic
{
    /// <summary>
    /// Класс для Header-а каталога
    /// </summary>
    public class WelletecProductsInfo: INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bound properties; the property setters below replace the whole
        /// collection and raise PropertyChanged, while later Add calls on the same collection only
        /// raise its own CollectionChanged.
        /// </summary>
        private ObservableCollection<WelletecDirectoryInfo> directories;
        private ObservableCollection<WelletecProductInfo> products;
        private ObservableCollection<WelletecProductInfo> favoriteproducts;
        private ProductTypes currenttype;
        /// <summary>
        /// Start-menu root read from the shell; GetDirectories joins package folder names onto it,
        /// so it must be filled before GetDirectories runs.
        /// </summary>
        private string RootDirectory;
        /// <summary>
        /// При первом открытии в каталог Избранное попадают следующие исполняемые файлы
        /// </summary>
        private static readonly string[] DefaultProducts = new string[] { "KOMPAS.exe", "kViewer.exe", "kHome.exe", "kStudy.exe", "kActivation.exe", "ProductLogo.ico", "Polynom.exe", "Loodsman.exe", "Vertical.exe" };
        /// <summary>
        /// Полный путь к файлу избранного
        /// </summary>
        public static readonly string FavoriteFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Welletec.AU.MetaData", "Start_Favorite.xml");

        /// <summary>
        /// Для чтения пути каталога ProgramData
        /// </summary>
        /// <param name="hwndOwner"></param>
        /// <param name="lpszPath"></param>
        /// <param name="nFolder"></param>
        /// <param name="fCreate"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        public static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [System.Runtime.InteropServices.Out] StringBuilder lpszPath, int nFolder, bool fCreate);
        /// <summary>
        /// Список установленных продуктов на ПК
        /// </summary>
        public ObservableCollection<WelletecProductInfo> Products
        {
            // Replacing the list notifies bindings of the new collection; GetDirectories also
            // passes this collection on when it builds subdirectories.
            get => products; set
            {
                products = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Список Избранных продуктов
        /// </summary>
        public ObservableCollection<WelletecProductInfo> FavoriteProducts
        {
            // Rebuilt as a Name-sorted list of the products whose IsFavorite flag is set, once all
            // flags are final.
            get => favoriteproducts; set
            {
                favoriteproducts = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Список Избранных продуктов, который обновляется при старте
        /// </summary>
        public static ObservableCollection<WelletecProductInfo> PreLoadFavoriteItems { get; }
        /// <summary>
        /// Список каталогов в каталоге OCE
        /// </summary>
        public ObservableCollection<WelletecDirectoryInfo> Directories { get => directories; set { directories = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// Переменная, отвечающая за выбранный вид каталога
        /// </summary>
        public ProductTypes CurrentType { get => currenttype; set { currenttype = value; foreach (var pr in Products) { pr.IsProductVisible = pr.ProductType == value; } foreach (var dr in Directories) { dr.IsDirectoryVisible = dr.HasVisibleChildren(); } NotifyPropertyChanged(); } }
        /// <summary>
        /// Событие изменения свойства
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Метод, отвечающий за поднятие флага о том, что свойство изменилось
        /// </summary>
        /// <param name="propertyName"></param>
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // The null-conditional call makes raising with no subscribers a no-op;
            // CallerMemberName fills in the calling setter's name, e.g. "Products".
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Конструктор, отвечающий за считывание элементов фаворитов при загрузке программы
        /// </summary>
        static WelletecProductsInfo()
        {
            // Runs once, before first use of the type; the parse can also rewrite an old-layout
            // favourites file on disk, so the migration happens before any instance loads.
            if (TryParseFavoriteXml(FavoriteFileName, out ObservableCollection<WelletecProductInfo> UserFavorite, out ObservableCollection<WelletecProductInfo> DefaultFavoriteExcluded))
            {
                // User favourites minus the removed defaults, compared with
                // WelletecProductComparer. The property is left null when the file is missing or
                // cannot be parsed, because TryParseFavoriteXml then returns false.
                PreLoadFavoriteItems = new ObservableCollection<WelletecProductInfo>(UserFavorite.Except(DefaultFavoriteExcluded, new WelletecProductComparer()));
            }
        }
        /// <summary>
        /// Метод собирает информацию об установленных продуктах, каталогах и Избранном
        /// </summary>
        /// <returns></returns>
        public async Task<WelletecProductsInfo> GetWelletecProductsInfo()
        {
            // The whole scan runs on a thread-pool thread; the awaiting caller gets the new
            // instance, or the rethrown exception after it has been logged.
            return await Task.Run(() =>
            {
                try
                {
                    // Creates the folder that holds the favourites file if it is missing;
                    // CreateDirectory also creates any missing parent folders.
                    var directoryPath = Path.GetDirectoryName(FavoriteFileName);

                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    // The result is a fresh instance, so the caller's own collections are
                    // untouched; the caller decides whether to use it.
                    WelletecProductsInfo loaded = new WelletecProductsInfo();

                    // Определение корня для поиска файлов
                    //ppszPath  - путь к папке
                    var sb = new StringBuilder(260);
                    // A 260-character buffer matches the MAX_PATH size the shell call expects; the
                    // folder id comes from WelletecDirectoryInfo.
                    SHGetSpecialFolderPath(IntPtr.Zero, sb, WelletecDirectoryInfo.CSIDL_COMMON_STARTMENU, false);
                    loaded.RootDirectory = sb.ToString();
                    // Инициализация объекта
                    loaded.Products = new ObservableCollection<WelletecProductInfo>();
                    // All three collections must exist before GetDirectories and GetProducts add
                    // to them, and the CurrentType setter iterates them too.
                    loaded.FavoriteProducts = new ObservableCollection<WelletecProductInfo>();
                    loaded.Directories = new ObservableCollection<WelletecDirectoryInfo>();
                    // Получение ответа от WI
                    var products = INSTALLED_PRODUCTS_External.GetInstalledProducts();
                    // Выбор собственных продуктов
                    var welletecProducts = products.Items.Where(c => c.IsWelletecProduct);
                    // Получение структуры каталогов                   
                    foreach (INSTALLED_PRODUCT prod in welletecProducts)
                    {
                        // Any exception escaping here, such as a package that cannot be opened,
                        // aborts the whole load and reaches the catch below; Refresh instead skips
                        // that package.
                        loaded.GetDirectories(prod.LocalPackage);
                    }
                    // Очистка каталогов от неиспользуемых
                    loaded.Directories = CleanDirectories(loaded.Directories);
                    // Получение списка продуктов
                    foreach (WelletecDirectoryInfo directory in loaded.Directories)
                    {
                        // Flattens each tree into loaded.Products in depth-first order.
                        loaded.GetProducts(directory);
                    }
                    //Получение элементов из Избранного, которые являются элементами "по умолчанию"
                    var DefaultFavorite = new ObservableCollection<WelletecProductInfo>(loaded.Products.Where(c => DefaultProducts.Any(x => c.TargetPath.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)));
                    // Defaults are matched by a case-insensitive substring test of each listed
                    // name against TargetPath. AllDefaultFavorite keeps the full default set for
                    // the IsDefault flag, while DefaultFavorite may lose items the user removed.
                    var AllDefaultFavorite = new ObservableCollection<WelletecProductInfo>(DefaultFavorite);
                    //Если нашли файл с пользовательскими настройками
                    if (TryParseFavoriteXml(FavoriteFileName, out ObservableCollection<WelletecProductInfo> UserFavorite, out ObservableCollection<WelletecProductInfo> DefFavoriteExcluded))
                    {
                        // Removed defaults are dropped from the defaults, and both the removed
                        // defaults and the remaining defaults are dropped from the user list, so
                        // each product ends up in only one source. Example: defaults {A,B},
                        // removed {B}, user {B,C} gives defaults {A} and user {C}. If parsing
                        // fails, both out lists are empty and no filtering is done.
                        if (DefFavoriteExcluded.Count > 0)
                        {
                            DefaultFavorite = new ObservableCollection<WelletecProductInfo>(DefaultFavorite.Except(DefFavoriteExcluded, new WelletecProductComparer()));
                            UserFavorite = new ObservableCollection<WelletecProductInfo>(UserFavorite.Except(DefFavoriteExcluded, new WelletecProductComparer()).Except(DefaultFavorite, new WelletecProductComparer()));
                        }
                    }

                    foreach (var item in loaded.Products)
                    {
                        //Если элемент входит в список "по умолчанию", то выставляем флаг и для Избранного (потом поменяем часть флагов)
                        if (AllDefaultFavorite.Any(c => c.Equals(item)))
                        {
                            // Continuing the example, A and B both get IsDefault, but only A,
                            // which is still in DefaultFavorite, becomes a favourite, so B stays
                            // listed as a removed default.
                            item.IsDefault = true;
                            if (DefaultFavorite.Any(c => c.Equals(item))) item.IsFavorite = true;
                        }
                        //Если существует пользовательский список, то ставим флаг на нужных элементах
                        if (UserFavorite.Count > 0)
                        {
                            // Membership here uses Equals, whereas the filtering above uses
                            // WelletecProductComparer; C from the example gets IsFavorite on this
                            // path.
                            if (UserFavorite.Any(c => c.Equals(item)))
                            {
                                item.IsFavorite = true;
                            }
                        }
                    }

                    // Built only after every flag is final, so it reflects both the defaults and
                    // the user sources, sorted by Name.
                    loaded.FavoriteProducts = new ObservableCollection<WelletecProductInfo>(loaded.Products.Where(c => c.IsFavorite).OrderBy(c => c.Name));
                    foreach (WelletecProductInfo pr in loaded.Products)
                    {
                        // Compares with the CurrentType of the instance this method was called on,
                        // so the returned object starts filtered to the caller's current tab.
                        pr.IsProductVisible = pr.ProductType == CurrentType;
                    }
                    foreach (WelletecDirectoryInfo dr in loaded.Directories)
                    {
                        // Evaluated after every product has its visibility flag, in the same order
                        // the CurrentType setter uses.
                        dr.IsDirectoryVisible = dr.HasVisibleChildren();
                    }

                    return loaded;
                }
                catch (Exception ex)
                {
                    // Message and stack trace are logged before the exception is rethrown to
                    // whoever awaits the task.
                    LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                    throw ex;
                }
            });
        }
        /// <summary>
        /// Метод для обновления данных без перезагрузки программы
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Refresh()
        {
            // Определение корня для поиска файлов
            //ppszPath  - путь к папке
            var sb = new StringBuilder(260);
            // Same root lookup as the full load; here it also updates this instance's
            // RootDirectory before the temporary instance is filled.
            SHGetSpecialFolderPath(IntPtr.Zero, sb, WelletecDirectoryInfo.CSIDL_COMMON_STARTMENU, false);
            RootDirectory = sb.ToString();

            // A scratch instance collects the new data, so this instance's lists are swapped only
            // once the rebuild completes.
            WelletecProductsInfo loaded = new WelletecProductsInfo();
            // Инициализация объекта
            loaded.Products = new ObservableCollection<WelletecProductInfo>();
            loaded.FavoriteProducts = new ObservableCollection<WelletecProductInfo>();
            loaded.Directories = new ObservableCollection<WelletecDirectoryInfo>();
            loaded.RootDirectory = sb.ToString();
            // Получение ответа от WI
            var products = await Task.FromResult(INSTALLED_PRODUCTS_External.GetInstalledProducts());
            // Выбор собственных продуктов
            var welletecProducts = products.Items.Where(c => c.IsWelletecProduct);
            // Получение структуры каталогов                   
            foreach (INSTALLED_PRODUCT prod in welletecProducts)
            {
                try
                {
                    // Errors from a single package are swallowed here, so one unreadable package
                    // only leaves out its own folders.
                    loaded.GetDirectories(prod.LocalPackage);
                }
                catch { }
            }
            // Очистка каталогов от неиспользуемых
            loaded.Directories = loaded.CleanDirectories(loaded.Directories);
            // Получение списка продуктов
            foreach (WelletecDirectoryInfo directory in loaded.Directories)
            {
                loaded.GetProducts(directory);
            }
            //Получение элементов из Избранного, которые являются элементами "по умолчанию"
            var DefaultFavorite = new ObservableCollection<WelletecProductInfo>(loaded.Products.Where(c => DefaultProducts.Any(x => c.TargetPath.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)));
            var AllDefaultFavorite = new ObservableCollection<WelletecProductInfo>(DefaultFavorite);
            //Если нашли файл с пользовательскими настройками
            if (TryParseFavoriteXml(FavoriteFileName, out ObservableCollection<WelletecProductInfo> UserFavorite, out ObservableCollection<WelletecProductInfo> DefFavoriteExcluded))
            {
                if (DefFavoriteExcluded.Count > 0)
                {
                    DefaultFavorite = new ObservableCollection<WelletecProductInfo>(DefaultFavorite.Except(DefFavoriteExcluded, new WelletecProductComparer()));
                    // Same favourites reconciliation as in GetWelletecProductsInfo; the two copies
                    // must be kept in step when the rules change.
                    UserFavorite = new ObservableCollection<WelletecProductInfo>(UserFavorite.Except(DefFavoriteExcluded, new WelletecProductComparer()).Except(DefaultFavorite, new WelletecProductComparer()));
                }
            }

            foreach (var item in loaded.Products)
            {
                //Если элемент входит в список "по умолчанию", то выставляем флаг и для Избранного (потом поменяем часть флагов)
                if (AllDefaultFavorite.Any(c => c.Equals(item)))
                {
                    item.IsDefault = true;
                    if (DefaultFavorite.Any(c => c.Equals(item))) item.IsFavorite = true;
                }
                //Если существует пользовательский список, то ставим флаг на нужных элементах
                if (UserFavorite.Count > 0)
                {
                    if (UserFavorite.Any(c => c.Equals(item)))
                    {
                        item.IsFavorite = true;
                    }
                }
            }
            loaded.FavoriteProducts = new ObservableCollection<WelletecProductInfo>(loaded.Products.Where(c => c.IsFavorite).OrderBy(c => c.Name));

            //update current tab
            foreach (var pr in loaded.Products)
            {
                // Visibility follows this instance's current tab, so a refresh keeps the tab the
                // user is on.
                pr.IsProductVisible = pr.ProductType == CurrentType;
            }
            foreach (var dr in loaded.Directories)
            {
                dr.IsDirectoryVisible = dr.HasVisibleChildren();
            }
            // Copies into new collections through the setters, so each of the three properties
            // raises PropertyChanged and bindings pick up the new lists.
            Products = new ObservableCollection<WelletecProductInfo>(loaded.Products);
            FavoriteProducts = new ObservableCollection<WelletecProductInfo>(loaded.FavoriteProducts);
            Directories = new ObservableCollection<WelletecDirectoryInfo>(loaded.Directories);
            // Returns true whenever it gets this far; an exception from the installer query or the
            // favourites flagging propagates to the awaiter instead.
            return true;
        }
        /// <summary>
        /// Метод заполняет информацию о каталогах
        /// </summary>
        /// <param name="LocalPackage"></param>
        private void GetDirectories(string LocalPackage)
        {
            // The package database is opened read-only and disposed once this package's folders
            // have been processed.
            using (var db = new InstallPackage(LocalPackage, DatabaseOpenMode.ReadOnly))
            {
                // Selects only folders whose parent is the Start-menu programs folder; the library
                // returns the fields of all rows as one flat list.
                var dt = db.ExecuteQuery("SELECT `Directory`, `DefaultDir` FROM `Directory` WHERE `Directory_Parent`='ProgramMenuFolder'");
                // Each row contributes two values, Directory then DefaultDir, so index i is the
                // key and i + 1 is the name, and the loop steps by 2.
                for (int i = 0; i < dt.Count; i = i + 2)
                {
                    var folderName = dt[i + 1].ToString().Split(':')[0];
                    // A Windows Installer DefaultDir may hold "target:source" and "short|long"
                    // names; only the target's long name matches the folder on disk, e.g.
                    // "PRODUC~1|Product Name" gives "Product Name".
                    if (folderName.Contains('|'))
                    {
                        folderName = folderName.Split('|')[1];
                    }
                    // A folder listed by the package but missing under the root is skipped
                    // silently.
                    var dir = System.IO.Path.Combine(RootDirectory, folderName);
                    if (Directory.Exists(dir))
                    {
                        try
                        {
                            // The first package to name a folder path builds the full directory
                            // entry with no parent product list.
                            if (Directories.Count(c => c.DirectoryPath == dir) == 0)
                            {
                                Directories.Add(
                                            new WelletecDirectoryInfo().GetWelletecDirectoryInfo(db,
                                                                                       dt[i].ToString(),
                                                                                       dir,
                                                                                       null)
                                                                                           );
                            }
                            else
                            {
                                // A later package naming the same folder does not replace the
                                // entry; its own subfolders are added under the existing one
                                // instead.
                                var existingDirectory = Directories.First(c => c.DirectoryPath == dir);
                                // The parameterised query takes this package's key for the folder
                                // and returns its child rows, again two values per row.
                                var ldt = db.ExecuteQuery("SELECT `Directory`, `DefaultDir` FROM `Directory` WHERE `Directory_Parent`=?", new Record(dt[i].ToString()));
                                if (ldt.Count > 0)
                                {
                                    for (int j = 0; j < ldt.Count; j = j + 2)
                                    {
                                        // Same DefaultDir parsing as for the top-level folder: the
                                        // target part first, then the long name after '|'.
                                        var subfolderName = ldt[j + 1].ToString().Split(':')[0];
                                        if (subfolderName.Contains('|'))
                                        {
                                            subfolderName = subfolderName.Split('|')[1];
                                        }
                                        var subfolderPath = System.IO.Path.Combine(dir, subfolderName);
                                        if (Directory.Exists(subfolderPath))
                                        {
                                            // The key passed down joins the parent and child
                                            // Directory ids with a path separator, and this
                                            // instance's Products list is handed in. Duplicate
                                            // subfolders added here are removed later by
                                            // CleanDirectories.
                                            existingDirectory.Directories.Add(
                                                    new WelletecDirectoryInfo().GetWelletecDirectoryInfo(db,
                                                                                           System.IO.Path.Combine(dt[i].ToString(), ldt[j].ToString()),
                                                                                           subfolderPath,
                                                                                           Products)
                                                                                               );
                                        }
                                    }

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure while building one folder is logged and the loop goes on
                            // to the next row, so a partial tree can result.
                            LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Метод заполняет информацию о продуктах
        /// </summary>
        /// <param name="directory"></param>
        private void GetProducts(WelletecDirectoryInfo directory)
        {
            // Products of a directory are added before those of its subdirectories; nothing here
            // removes duplicates, so they rely on CleanDirectories having run first.
            foreach (WelletecProductInfo pr in directory.Products)
            {
                Products.Add(pr);
            }
            foreach (WelletecDirectoryInfo subdirectory in directory.Directories)
            {
                // The recursion ends at directories with no children; it assumes every Directories
                // collection in the tree is non-null.
                GetProducts(subdirectory);
            }
        }
        /// <summary>
        /// Метод очищает дубликаты
        /// </summary>
        /// <param name="UncleanDirectories">Директории для очистки</param>
        /// <returns></returns>
        private ObservableCollection<WelletecDirectoryInfo> CleanDirectories(ObservableCollection<WelletecDirectoryInfo> UncleanDirectories)
        {
            // GroupBy keeps the first directory of each DirectoryPath in first-seen order, so
            // earlier packages win when paths repeat.
            var CleanDirectories = new ObservableCollection<WelletecDirectoryInfo>(UncleanDirectories.GroupBy(c => c.DirectoryPath).Select(c => c.First()));
            foreach (var CleanDir in CleanDirectories)
            {
                if (CleanDir.Directories != null)
                {
                    // Children are cleaned the same way at every depth; a null child list is left
                    // as it is.
                    CleanDir.Directories = this.CleanDirectories(CleanDir.Directories);
                }
            }
            return CleanDirectories;
        }
        /// <summary>
        /// Метод считывает список избранных
        /// </summary>
        /// <returns></returns>
        private ObservableCollection<WelletecProductInfo> ReadFavoriteFromXml()
        {
            // Returns an empty list when the file does not exist; nodes for which FromXml returns
            // null are skipped.
            var ListOfInstalledProductsinFavorite = new ObservableCollection<WelletecProductInfo>();
            if (File.Exists(FavoriteFileName))
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(FavoriteFileName);
                var root = xDoc.DocumentElement;
                var nodes = root.ChildNodes.Cast<XmlNode>().ToList();
                foreach (XmlNode node in nodes)
                {
                    var product = new WelletecProductInfo().FromXml(node);
                    if (product != null)
                    {
                        ListOfInstalledProductsinFavorite.Add(product);
                    }
                }
            }
            // The result is always sorted by Name.
            return new ObservableCollection<WelletecProductInfo>(ListOfInstalledProductsinFavorite.OrderBy(c => c.Name));
        }
        /// <summary>
        /// Метод считывает выбранные и отвергнутые элементы из Избранного
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="UserFavorite"></param>
        /// <param name="DefaultFavoriteExcluded"></param>
        /// <returns></returns>
        public static Boolean TryParseFavoriteXml(String FileName, out ObservableCollection<WelletecProductInfo> UserFavorite, out ObservableCollection<WelletecProductInfo> DefaultFavoriteExcluded)
        {
            // Both out lists are created before the try, so callers get empty, non-null lists even
            // when the method returns false.
            UserFavorite = new ObservableCollection<WelletecProductInfo>();
            DefaultFavoriteExcluded = new ObservableCollection<WelletecProductInfo>();
            try
            {
                XmlDocument FavoriteDocument = new XmlDocument();
                // A missing or malformed file throws here and ends in the catch, which logs the
                // error and returns false.
                FavoriteDocument.Load(FileName);
                //Если файл 1.0, то просто считываем элементы пользовательского списка
                if (FavoriteDocument.DocumentElement.Name == "Favorites")
                {
                    // Older layout: the root is Favorites and its children are the user's
                    // favourites; there are no removed defaults.
                    var root = FavoriteDocument.DocumentElement;
                    var nodes = root.ChildNodes.Cast<XmlNode>().ToList();
                    foreach (XmlNode node in nodes)
                    {
                        var product = new WelletecProductInfo().FromXml(node);
                        if (product != null)
                        {
                            UserFavorite.Add(product);
                        }
                    }
                    UserFavorite = new ObservableCollection<WelletecProductInfo>(UserFavorite.OrderBy(c => c.Name));
                    //А затем перезаписываем в файле для последующих запусков
                    FavoriteDocument.RemoveChild(root);
                    var startElement = FavoriteDocument.CreateElement("Start");
                    startElement.AppendChild(root);
                    var RemovedDefs = FavoriteDocument.CreateElement("RemovedDefaults");
                    startElement.AppendChild(RemovedDefs);
                    FavoriteDocument.AppendChild(startElement);
                    FavoriteDocument.Save(FileName);
                }
                //В файле со структурой 2.0
                else
                {
                    // Newer layout: the children of the root element are searched for the
                    // Favorites and RemovedDefaults sections.
                    var Start = FavoriteDocument.DocumentElement.ChildNodes.Cast<XmlNode>().ToList();

                    XmlNode Favorites = null;
                    XmlNode RemDefs = null;

                    // A section is read only if exactly one element has that name; a missing or
                    // repeated section leaves its list empty.
                    if (Start.Count(c => c.Name == "Favorites") == 1)
                    {
                        Favorites = Start.First(c => c.Name == "Favorites");
                        var nodes = Favorites.ChildNodes.Cast<XmlNode>().ToList();
                        foreach (XmlNode node in nodes)
                        {
                            var product = new WelletecProductInfo().FromXml(node);
                            if (product != null)
                            {
                                UserFavorite.Add(product);
                            }
                        }
                        UserFavorite = new ObservableCollection<WelletecProductInfo>(UserFavorite.OrderBy(c => c.Name));
                    }
                    if (Start.Count(c => c.Name == "RemovedDefaults") == 1)
                    {
                        RemDefs = Start.First(c => c.Name == "RemovedDefaults");
                        var nodes = RemDefs.ChildNodes.Cast<XmlNode>().ToList();
                        foreach (XmlNode node in nodes)
                        {
                            var product = new WelletecProductInfo().FromXml(node);
                            if (product != null)
                            {
                                DefaultFavoriteExcluded.Add(product);
                            }
                        }
                        // Removed defaults are sorted by Name, like the user list above.
                        DefaultFavoriteExcluded = new ObservableCollection<WelletecProductInfo>(DefaultFavoriteExcluded.OrderBy(c => c.Name));
                    }
                }
                // True means the file was loaded and parsed; either list can still be empty.
                return true;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex.Message + ex.StackTrace);
                return false;
            }
        }
    }
}
