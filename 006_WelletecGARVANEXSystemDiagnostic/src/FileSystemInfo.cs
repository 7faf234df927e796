/*
 * Builds a diagnostic inventory of program, configuration, protection and log files on the local
 * machine and groups it into named sections. The static constructor fixes the section table and
 * the extension groups. PrepareFileSystemInfo resolves install folders from the 32-bit registry
 * view, falling back to default folders, and fills Search with folder and mask pairs.
 * GetFileSystemInfo runs each pair through GetFiles, which walks folders with SafeEnumerateFiles,
 * and then builds one FolderInfo per section from the collected Files. SaveFiles later copies
 * those files into a tree rooted at a given folder, and GetContent marks which files have a copy
 * under a local folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public partial class FileSystemInfo : TimeCollector, IConvertXml, IValidate
    {

        /// <summary>
        /// One entry per FolderNamesTags section. It stays null until collection starts, and both
        /// GetFileSystemInfo overloads use null as the sign that this instance has not been
        /// collected yet.
        /// </summary>
        [PropertyHeader("Список разделов")]
        public List<FolderInfo>                         Folders{ get; private set; }

        /// <summary>
        /// Keys are section names and values are the path fragments passed to
        /// FolderInfo.GetFolderInfo for that section. It is static, so every instance shares it,
        /// and it is assigned once in the static constructor.
        /// </summary>
        [PropertyHeader("Список названий разделов и тэгов для них")]
        public static Dictionary<string, string[]>      FolderNamesTags { get; private set; }

        /// <summary>
        /// The first entry, "Все файлы", is a label rather than an extension. Entries are compared
        /// case-sensitively by Except below, so ".dll" and ".DLL" are distinct members.
        /// </summary>
        [PropertyHeader("Список всех собираемых расширений")]
        public static List<string>                      Extensions { get; private set; }

        [PropertyHeader("Список расширений исполняемых файлов")]
        public static List<string>                      ExecExtensions { get; private set; }

        [PropertyHeader("Список расширений конфигурационных файлов")]
        public static List<string>                      ConfigExtensions { get; private set; }

        [PropertyHeader("Список расширений журналов приложений")]
        public static List<string>                      LogExtensions { get; private set; }

        /// <summary>
        /// Computed from the other four lists at the end of the static constructor, so any
        /// extension added to Extensions and to no other group lands here.
        /// </summary>
        [PropertyHeader("Список расширений, не вошедших в прошлые группы")]
        public static List<string>                      OtherExtensions { get; private set; }

        /// <summary>
        /// Holds the collected files in the order of the Search entries that found them. No
        /// duplicates are removed, so a file found by two entries or two masks appears twice.
        /// </summary>
        [PropertyHeader("Список ВСЕХ собираемых файлов")]
        public List<FileItemInfo>                       Files { get; private set; }

        /// <summary>
        /// Both GetFileSystemInfo overloads set the same fixed value. FromXml reads it back from
        /// the first attribute, and the equality operators compare it last.
        /// </summary>
        [PropertyHeader("Тэг файловой системы для совместимости с предыдущими версиями")]
        public string                                   Tag { get; private set; }

        /// <summary>
        /// Rebuilt on every PrepareFileSystemInfo call. Its order sets the order of Files, and
        /// GetFileSystemInfo applies the age filter to any entry whose path contains GARVANEXLogs.
        /// </summary>
        [PropertyHeader("Паттерн поиска файлов")]
        List<SearchPatternStorage>                      Search { get; set; }

        // Параметры фильтра файлов
        static FileSystemInfo()
        {
            // Filled locally and published in one assignment at the end, so FolderNamesTags is
            // never seen half built.
            Dictionary<string, string[]> temp = new Dictionary<string, string[]>();  // Название раздела, Пути раздела, Файлы  раздела
             
            temp.Add("Общее", new string[] {@"WELLETEC Shared\7za.dll",
                                            @"WELLETEC Shared\BOSimple.dll",
                                            @"WELLETEC Shared\BOSimple.tlb",
                                            @"WELLETEC Shared\BOSimple64.dll",
                                            @"WELLETEC Shared\C3DViewer",
                                            @"WELLETEC Shared\Profiles",
                                            @"MasterCache.ini", "capicom.dll",
                                            @"hasp_net_windows.dll",
                                            @"hasp_windows_46707.dll",
                                            @"hasp_windows_x64_46707.dll" ,
                                            @"apidsp_windows.dll",
                                            @"apidsp_windows_x64.dll"});
 
            temp.Add("Инсталлятор", new string[] {@"WELLETEC Shared\Welletec.ComplexService.WindowsForms.dll",
                                                    @"WELLETEC Shared\ComplexAbout.exe",
                                                    @"WELLETEC Shared\ComplexInstaller"});

            temp.Add("Системные файлы", new string[] {"midas.dll"
                                                ,"Welletec.Plm.ServerApi.dll"});

            temp.Add("HASP", new string[] {"SafeNet Sentinel",
                                            @"Aladdin Shared"});

            temp.Add("Каталог общего доступа", new string[] {"COD"});

            temp.Add("Расчет режимов резания", new string[] {"CuttingRates",
                                                                "CuttingModes"});

            temp.Add("Справочник Единицы измерения", new string[] {"Measurement"});

            temp.Add("ЛОЦМАН:PLM", new string[]  {   @"WELLETEC\Loodsman\Logs",
                                                     @"WELLETEC\Loodsman",
                                                     @"WELLETEC Shared\CMC",
                                                     @"WELLETEC Shared\Loodsman",    
                                                     @"WELLETEC Shared\Socket Proxy Server",
                                                     "CalculatedTreeColumns",
                                                     @"COD\Crypt",
                                                     @"COD\Etalons",
                                                     @"COD\EventTemplates",
                                                     @"COD\HTMLPropsTemplates",
                                                     @"COD\Layouts",
                                                     @"COD\PluginStore",
                                                     @"COD\ReportTemplates",
                                                     @"COD\Settings",
                                                     @"COD\SuprReports",
                                                     @"COD\Template.Chang",
                                                     @"COD\Шаблоны документов"});
                                                     
            temp.Add("Нормирование материалов", new string[] {"ModNorm",
                                                                @"Calculations\Logs"});

            temp.Add("ПОЛИНОМ:MDM", new string[] { "Polynom"});

            temp.Add("САПР ТП ВЕРТИКАЛЬ", new string[] {@"\Vertical\",
                                                        @"WELLETEC Shared\Extensions.dll",
                                                        "LogApp.log",
                                                        "URLogError.xml"});

            temp.Add("Нормирование трудозатрат", new string[] {"WorkNorm"});

            temp.Add("Универсальный технологический справочник", new string[] {"UniRefer"});

            temp.Add("Расчет режимов сварки", new string[] {"Welding"});

            // Matches the same folder that PathGARVANEXLogs builds under the Windows folder.
            temp.Add("Комплекс ЦОК 3.0", new string[] {@"\Temp\GARVANEXLogs"});

            FolderNamesTags = temp;

            Extensions = new List<string>() { "Все файлы", 
                                                ".A3D",
                                                ".aps",
                                                ".bmp",
                                                ".c",
                                                ".CDW",
                                                ".chm",
                                                ".CHM",
                                                ".config",
                                                ".cpp",
                                                ".cs",
                                                ".csproj",
                                                ".csv",
                                                ".dat",
                                                ".def",
                                                ".dll",
                                                ".DLL",
                                                ".exe",
                                                ".exe1",
                                                ".filters",
                                                ".gif",
                                                ".GIF",
                                                ".h",
                                                ".htm",
                                                ".idl",
                                                ".ini",
                                                ".LDF",
                                                ".log",
                                                ".lpl",
                                                ".m3d",
                                                ".M3D",
                                                ".MDF",
                                                ".ocx",
                                                ".otf",
                                                ".pdf",
                                                ".pfb",
                                                ".pgi",
                                                ".png",
                                                ".rc",
                                                ".rgs",
                                                ".rtw",
                                                ".sln",
                                                ".spc",
                                                ".spw",
                                                ".tlb",
                                                ".TLB",
                                                ".ttp",
                                                ".txt",
                                                ".user",
                                                ".v2c",
                                                ".vcxproj",
                                                ".vrp",
                                                ".vstt",
                                                ".vtp",
                                                ".vtpz",
                                                ".xaml",
                                                ".xls",
                                                ".xml",
                                                ".xsl",
                                                ".xslt",
                                                ".zip"};

            ExecExtensions = new List<string>() {   "Все файлы", 
                                                    ".dll",
                                                    ".exe", 
                                                    ".lpl",
                                                    ".ocx",
                                                    ".pgi", 
                                                    ".rtw",
                                                    ".v2c" };

            ConfigExtensions = new List<string>() { "Все файлы",
                                                    ".ini",
                                                    ".config"};

            LogExtensions = new List<string>() { "Все файлы",
                                                    ".log" ,
                                                    ".xml" ,
                                                    ".csv" ,
                                                    ".txt" };

            // The label is added first on its own because Except removes it: it is also present in
            // the three excluded lists.
            OtherExtensions = new List<string> { "Все файлы" };
            // Except is case-sensitive and returns distinct items. For example, ".dll", ".exe" and
            // ".ini" are dropped, but ".DLL", ".exe1" and ".TLB" remain, because no other group
            // spells them that way.
            OtherExtensions.AddRange(Extensions.Except(ExecExtensions.Union(ConfigExtensions.Union(LogExtensions))).ToList());
        }

        /// <summary>
        /// Only GARVANEXLogs files changed within this many days before today's midnight are kept; with
        /// 7, a run on the 15th keeps files from the 8th onward.
        /// </summary>
        int GARVANEXLogsPeriodDays = 7; // период что журнал сбора был меньше  - не меньше недели         

        /// <summary>
        /// Static, so it is computed once per process with a fresh GUID in "D" form (hyphenated).
        /// All instances in that process share the same cache folder under Temp\SD_Info3.
        /// </summary>
        public static string LocalFilesFolderPath =  Path.Combine(Path.Combine(Path.GetTempPath(), "SD_Info3"), $"{Guid.NewGuid():D}.Files_cache");

        /// <summary>
        /// Resets Search, Folders and Files, resolves every folder path, and queues the search
        /// entries. It must run before the Search loop in GetFileSystemInfo, and because Folders is
        /// set before any registry call can throw, a failure here still stops that instance from
        /// collecting again.
        /// </summary>
        private void PrepareFileSystemInfo()
        {
            Search = new List<SearchPatternStorage>();
            Folders = new List<FolderInfo>();
            Files = new List<FileItemInfo>();
                                    
            // Получение путей
            string PathProgramm;
            // One variable is reused for each registry lookup, so a value read from key always
            // belongs to the subkey opened most recently above it.
            RegistryKey key;

            string PathProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);    // Program Files (x86)
            string PathCommonProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86); // Program Files (x86)/Common Files
            string PathApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);      // C:/Users/ИМЯ_ПОЛЬЗОВАТЕЛЯ/AppData/Roaming
            string PathCommonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);  // C:/ProgramData
            string PathTemp = Path.GetTempPath();                                                                   // C:/Users/<user>/AppData/Local/Temp/
            string PathLocalApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);   // C:/Users/<user>/AppData/Local
            string PathSystem = Environment.GetFolderPath(Environment.SpecialFolder.System);                   // C:/Windows/System32
            string PathSystemX86 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);              // C:/Windows/SysWOW64
            string PathWindows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);                  // C:/Windows

            // Программные пути
            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            // Opened outside the try. A missing key leaves key null, and that null only fails
            // inside the try below, where it leads to the default folder.
            key = baseKey.OpenSubKey($@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
            try
            {
                // First throws when no subkey name contains the searched text, and a missing
                // InstallLocation value makes ToString throw. Both cases end in the catch.
                key = key.OpenSubKey(key.GetSubKeyNames().First(c => c.Contains("КОМПЛЕКС")));
                PathProgramm = key.GetValue("InstallLocation").ToString();
            }
            catch
            {
                // Fallback used for any failure above. Every product folder derived from
                // PathProgramm follows this default too.
                PathProgramm = PathProgramFilesX86 + @"\WELLETEC";
            }

            string PathProgrammLoodsman;
            try
            {
                key = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\WELLETEC\Loodsman");
                // TrimEnd drops trailing backslashes, so later suffixes such as "\Administrator"
                // do not produce a doubled separator.
                PathProgrammLoodsman = key.GetValue("Path").ToString().TrimEnd('\\');
            }
            catch
            {
                PathProgrammLoodsman = PathProgramm + @"\Loodsman";
            }

            string PathProgrammLoodsmanCOD;
            try
            {
                // This reads from the key opened for the Loodsman path two steps above, so it must
                // stay after that lookup. If that key was missing, key is null here and the shared
                // default folder is used.
                PathProgrammLoodsmanCOD = key.GetValue("CommonPath").ToString();// C:\Program Files (x86)\WELLETEC Shared\COD\
            }
            catch
            {
                PathProgrammLoodsmanCOD = PathCommonProgramFilesX86 + @"\WELLETEC Shared\COD";
            }

            string PathProgrammWelletecShared;
            try
            {
                PathProgrammWelletecShared = PathCommonProgramFilesX86 + @"\WELLETEC Shared";
            }
            catch
            {
                PathProgrammWelletecShared = "";
            }

            string PathProgrammWelletecSharedLoodsman;
            try
            {
                PathProgrammWelletecSharedLoodsman = PathCommonProgramFilesX86 + @"\WELLETEC Shared\Loodsman";
            }
            catch
            {
                PathProgrammWelletecSharedLoodsman = "";
            }

            string PathProgrammVertical;
            try
            {
                key = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\WELLETEC\Vertical");
                string[] verticalVersion = key.GetSubKeyNames();
                // Takes the install path from the first name returned by GetSubKeyNames. With no
                // version subkeys, indexing [0] throws and the catch builds the default folder.
                PathProgrammVertical = key.OpenSubKey(verticalVersion[0]).GetValue("InstallPath").ToString(); // C:\Program Files (x86)\WELLETEC\Vertical
                PathProgrammVertical = PathProgrammVertical.TrimEnd('\\');                                  // C:\Program Files (x86)\WELLETEC\Vertical
            }
            catch { PathProgrammVertical = PathProgramm + @"\Vertical"; PathProgrammVertical = PathProgrammVertical.Replace(@"\\", @"\"); }

            string PathProgrammUniRefer;    
            try
            {
                key = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\WELLETEC\UniRefer");
                string[] UniReferVersion = key.GetSubKeyNames();
                PathProgrammUniRefer = key.OpenSubKey(UniReferVersion[0]).GetValue("InstallPath").ToString(); // C:\Program Files (x86)\WELLETEC\UniRefer
                PathProgrammUniRefer = PathProgrammUniRefer.TrimEnd('\\');                                  // C:\Program Files (x86)\WELLETEC\UniRefer
            }
            catch { PathProgrammUniRefer = PathProgramm + @"\UniRefer"; PathProgrammUniRefer = PathProgrammUniRefer.Replace(@"\\", @"\"); }

            string PathProgrammMeasurement;
            try
            {
                key = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\WELLETEC\Measurement");
                string[] MeasurementVersion = key.GetSubKeyNames();
                PathProgrammMeasurement = key.OpenSubKey(MeasurementVersion[0]).GetValue("InstallPath").ToString(); // C:\Program Files (x86)\WELLETEC\Measurement
                PathProgrammMeasurement = PathProgrammMeasurement.TrimEnd('\\');                             // C:\Program Files (x86)\WELLETEC\Measurement
            }
            catch { PathProgrammMeasurement = PathProgramm + @"\Measurement"; PathProgrammMeasurement = PathProgrammMeasurement.Replace(@"\\", @"\"); }

            string PathProgrammModNorm;
            try
            {
                key = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\WELLETEC\Modnorm");
                string[] ModNormVersion = key.GetSubKeyNames();
                PathProgrammModNorm = key.OpenSubKey(ModNormVersion[0]).GetValue("InstallPath").ToString(); // C:\Program Files (x86)\WELLETEC\ModNorm
                PathProgrammModNorm = PathProgrammModNorm.TrimEnd('\\');                             // C:\Program Files (x86)\WELLETEC\ModNorm
            }
            catch { PathProgrammModNorm = PathProgramm + @"\ModNorm"; PathProgrammModNorm = PathProgrammModNorm.Replace(@"\\", @"\"); }

            string PathProgrammCuttingRates;
            try
            {
                PathProgrammCuttingRates = PathProgramm + @"\CuttingRates";   // C:\Program Files (x86)\WELLETEC\CuttingRates
                // Collapses a doubled separator when InstallLocation ends with a backslash:
                // "C:\P\WELLETEC\" + "\CuttingRates" gives "C:\P\WELLETEC\\CuttingRates", which
                // becomes "C:\P\WELLETEC\CuttingRates".
                PathProgrammCuttingRates = PathProgrammCuttingRates.Replace(@"\\", @"\");
            }
            catch { PathProgrammCuttingRates = ""; }

            string PathProgrammCuttingModes;
            try
            {
                PathProgrammCuttingModes = PathProgramm + @"\CuttingModes";   // C:\Program Files (x86)\WELLETEC\CuttingModes
                PathProgrammCuttingModes = PathProgrammCuttingModes.Replace(@"\\", @"\");
            }
            catch { PathProgrammCuttingModes = ""; }

            string PathProgrammWelding;
            try
            {
                PathProgrammWelding = PathProgramm + @"\Welding";   // C:\Program Files (x86)\WELLETEC\Welding
                PathProgrammWelding = PathProgrammWelding.Replace(@"\\", @"\");
            }
            catch { PathProgrammWelding = ""; }

            string PathProgrammPolynom;
            try
            {
                key = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\WELLETEC\Polynom");
                // Unlike the version-keyed lookups above, InstallPath is read directly from the
                // product key, with no version subkey.
                PathProgrammPolynom = key.GetValue("InstallPath").ToString(); // C:\Program Files (x86)\WELLETEC\Polynom
                PathProgrammPolynom = PathProgrammPolynom.TrimEnd('\\');                             // C:\Program Files (x86)\WELLETEC\Polynom
            }
            catch { PathProgrammPolynom = PathProgramm + @"\Polynom"; PathProgrammPolynom = PathProgrammPolynom.Replace(@"\\", @"\"); }


            // Данные пользователя
            string PathLoodsmanAppDataRoaming;
            try
            {
                PathLoodsmanAppDataRoaming = PathApplicationData + @"\WELLETEC\Loodsman"; // C:\Users\<user>\AppData\Roaming\WELLETEC\Loodsman
            }
            catch
            {
                PathLoodsmanAppDataRoaming = "";
            }

            string PathLoodsmanAppDataTemp;
            try
            {
                PathLoodsmanAppDataTemp = PathCommonApplicationData + @"\WELLETEC\Loodsman";
            }
            catch
            {
                PathLoodsmanAppDataTemp = "";
            }


            string PathLoodsmanAdministratorAppData;  // ЛОЦМАН от имени Администратора
            try
            {
                // Built from PathProgrammLoodsman, so it follows either the registry path or its
                // fallback.
                PathLoodsmanAdministratorAppData = PathProgrammLoodsman + @"\Administrator";  // C:\Program Files (x86)\WELLETEC\Loodsman\Administrator
            }
            catch
            {
                PathLoodsmanAdministratorAppData = "";
            }

            string PathLoodsmanAppDataVerticalLogs;
            try
            {
                // GetTempPath returns a path ending in a separator, so these Temp-based suffixes
                // have no leading backslash. For example, "...\Local\Temp\" + "Vertical\Logs".
                PathLoodsmanAppDataVerticalLogs = PathTemp + @"Vertical\Logs";
            }
            catch
            {
                PathLoodsmanAppDataVerticalLogs = "";
            }

            string PathCalculationLogs;
            try
            {
                PathCalculationLogs = PathTemp + @"Calculations\Logs";
            }
            catch
            {
                PathCalculationLogs = "";
            }

            string PathPolynomAppDataTemp;
            try
            {
                PathPolynomAppDataTemp = PathTemp + @"Polynom\Logs";
            }
            catch
            {
                PathPolynomAppDataTemp = "";
            }

            string PathCuttingModesLogs;
            try
            {
                PathCuttingModesLogs = PathTemp + @"CuttingModes\Logs";
            }
            catch
            {
                PathCuttingModesLogs = "";
            }

            string PathWeldingLogs;
            try
            {
                PathWeldingLogs = PathTemp + @"Welding\Logs";
            }
            catch
            {
                PathWeldingLogs = "";
            }

            // Общие файлы
            string PathC3DViewer;
            try
            {
                PathC3DViewer = PathProgrammWelletecShared + @"\C3DViewer";
            }
            catch
            {
                PathC3DViewer = "";
            }

            string PathProfiles;
            try
            {
                PathProfiles = PathProgrammWelletecShared + @"\Profiles";
            }
            catch
            {
                PathProfiles = "";
            }

            string PathComplexInstaller;
            try
            {
                PathComplexInstaller = PathProgrammWelletecShared + @"\ComplexInstaller";
            }
            catch
            {
                PathComplexInstaller = "";
            }

            // Общедоступные файлы программ
            string PathProgrammCommons;
            try
            {
                // The same double-separator cleanup as above, applied to the installation root
                // from the registry.
                PathProgrammCommons = (PathProgramm + @"\Commons").Replace(@"\\", @"\");
            }
            catch
            {
                PathProgrammCommons = PathProgramFilesX86 + @"\WELLETEC\Commons";
            }

            string PathPlmServerApi;
            try
            {
                // A fixed assembly folder under the Windows directory. If it does not exist,
                // GetFiles returns null for its entry and nothing is added.
                PathPlmServerApi = PathWindows + @"\Microsoft.NET\assembly\GAC_MSIL\Welletec.Plm.ServerApi\v4.0_18.0.0.1__1a8d91619ba17a0e";
            }
            catch
            {
                PathPlmServerApi = "";
            }

            string PathGARVANEXLogs;
            try
            {
                PathGARVANEXLogs = PathWindows + @"\Temp\GARVANEXLogs";
            }
            catch
            {
                PathGARVANEXLogs = "";
            }

            // Освобождаю реестры
            key?.Close();
            baseKey?.Close();

            // Шаблоны файлов
            string[] maskExec               = { "*.dll" , "*.exe", "*.lpl", "*.ocx", "*.pgi", "*.rtw"};
            // "*.*" matches every file name in the folder.
            string[] maskAll                = { "*.*" };
            // Wildcards and exact file names can be mixed in one mask array, because GetFiles
            // searches each element separately.
            string[] maskExe                = { "*.exe", "Nlog.config", "Nlog.dll" };
            string[] maskAllUsersProfile        = { "Welletec.Profiles.dat" };
            string[] mask7za                = { "midas.dll" };
            string[] maskIni                = { "*.ini" };
            string[] maskReportIni          = { "ReportManager.ini" };
            string[] maskPatchLog           = { "patch*.log" };
            string[] maskLog                = { "*.log" };
            string[] maskCSV                = { "*.csv" };
            string[] maskLogVerticalLogs    = { "LogApp.log", "VerticalLog.xml", "URLogError.xml" };
            string[] maskLogLocationLog     = { "LocationLog.txt" };

            string[] maskWeldingFiles       = {   "Welletec.Welding.dll"
                                                    , "Welletec.Welding.UI.dll"
                                                    , "Welletec.Welding.Vertical.dll"
                                                    , "WeldingConfig.exe"
                                                    , "NLog.config"
                                                    , "WeldingConfig.exe.config"
                                                    , "ReadMe.pdf"
                                                    , "RelNotes.pdf"};

            // ЗАЩИТА
            string[] maskAladdin = { "hasp_46707.ini" };
            string[] maskHASPLM = { "hasplm.ini" };
            string[] maskhaspvlib = { "haspvlib_46707.dll" };
            string[] maskHaspLibs = { "hasp_windows_x64_46707.dll", "hasp_windows_46707.dll", "capicom.dll"};
            string[] maskDrivers = { "hasp_net_windows.dll", "hasp_windows_46707.dll", "hasp_windows_x64_46707.dll", "apidsp_windows.dll", "apidsp_windows_x64.dll" };

            // Фильтры папок и шаблонов файлов
            
            // Программные файлы
            Search.Add(new SearchPatternStorage(maskExec , PathProgrammLoodsman, true));
            // Entries run in the order added, and their results are appended to Files in that
            // order. A folder can appear in several entries with different masks, as
            // PathProgrammLoodsman does here and in the configuration group.
            Search.Add(new SearchPatternStorage(maskExec , PathProgrammLoodsmanCOD, true));
            Search.Add(new SearchPatternStorage(maskExec, PathProgrammWelletecSharedLoodsman, true));
            Search.Add(new SearchPatternStorage(maskAll , PathProgrammWelletecShared));
            Search.Add(new SearchPatternStorage(maskAll , PathC3DViewer, true));
            Search.Add(new SearchPatternStorage(maskAll , PathProfiles, true));
            Search.Add(new SearchPatternStorage(maskAll, PathComplexInstaller, true));
            Search.Add(new SearchPatternStorage(maskAll , PathProgrammVertical, true));
            Search.Add(new SearchPatternStorage(maskAll , PathProgrammUniRefer, true));
            Search.Add(new SearchPatternStorage(maskAll , PathProgrammMeasurement,true));
            Search.Add(new SearchPatternStorage(maskAll , PathProgrammModNorm, true));
            Search.Add(new SearchPatternStorage(maskAll , PathProgrammCuttingRates));
            Search.Add(new SearchPatternStorage(maskAll , PathProgrammCuttingModes));
            Search.Add(new SearchPatternStorage(maskWeldingFiles, PathProgrammWelding,true));
            Search.Add(new SearchPatternStorage(maskExe, PathProgrammPolynom, true));
            Search.Add(new SearchPatternStorage(mask7za, PathSystem));
            Search.Add(new SearchPatternStorage(mask7za, PathSystemX86));
            Search.Add(new SearchPatternStorage(maskAllUsersProfile, PathProgrammLoodsmanCOD, true, true));

            // Файлы конфигурации
            Search.Add(new SearchPatternStorage(maskIni, PathProgrammLoodsman, true, true));
            Search.Add(new SearchPatternStorage(maskIni, PathProgrammLoodsmanCOD, true, true));
            Search.Add(new SearchPatternStorage(maskIni, PathProgrammWelletecSharedLoodsman, true, true));
            Search.Add(new SearchPatternStorage(maskIni, PathLoodsmanAppDataRoaming, true, true));
            Search.Add(new SearchPatternStorage(maskIni, PathLoodsmanAppDataTemp, true, true));
            // The subfolder is derived from PathProgrammVertical, so it follows the registry value
            // or its default.
            Search.Add(new SearchPatternStorage(maskReportIni, PathProgrammVertical + @"\Charts2", true, true));
            Search.Add(new SearchPatternStorage(maskDrivers, PathProgrammCommons, true, true));
            Search.Add(new SearchPatternStorage(maskExec, PathPlmServerApi, true, true));

            // Файлы журналов регистрации
            Search.Add(new SearchPatternStorage(maskLog, PathGARVANEXLogs, true, true, false, true));

            // Application log folders are searched only when the report asks for them; the GARVANEXLogs
            // search above always runs.
            if (Report.GetApplicationLogs)
            {
                Search.Add(new SearchPatternStorage(maskLog, PathLoodsmanAppDataRoaming, true, true));
                Search.Add(new SearchPatternStorage(maskLog, PathLoodsmanAppDataTemp, true, true));
                Search.Add(new SearchPatternStorage(maskPatchLog, PathLoodsmanAdministratorAppData, true, true));
                Search.Add(new SearchPatternStorage(maskCSV, PathLoodsmanAppDataVerticalLogs, true, true));
                Search.Add(new SearchPatternStorage(maskCSV, PathCalculationLogs, true, true));
                // Searches the Temp root itself for three exact file names rather than a single
                // product subfolder.
                Search.Add(new SearchPatternStorage(maskLogVerticalLogs, PathTemp, true, true));
                Search.Add(new SearchPatternStorage(maskLogLocationLog, PathProgrammPolynom, true, true));
                Search.Add(new SearchPatternStorage(maskLog, PathPolynomAppDataTemp, true, true));
                Search.Add(new SearchPatternStorage(maskCSV, PathCuttingModesLogs, true, true));
                Search.Add(new SearchPatternStorage(maskCSV, PathWeldingLogs, true, true));
            }
            
            // Файлы HASP
            Search.Add(new SearchPatternStorage(maskAladdin, PathLocalApplicationData + @"\SafeNet Sentinel\Sentinel LDK", false, true));
            // Unlike the GARVANEXLogs search, this one also reads the file version.
            Search.Add(new SearchPatternStorage(maskHASPLM , PathProgramFilesX86 + @"\Common Files\Aladdin Shared\HASP", false, true, true, true));
            Search.Add(new SearchPatternStorage(maskhaspvlib , PathProgramFilesX86 + @"\Common Files\Aladdin Shared\HASP"));
            Search.Add(new SearchPatternStorage(maskAll , PathProgramFilesX86 + @"\Common Files\Aladdin Shared\HASP\detached", true));
            Search.Add(new SearchPatternStorage(maskAll , PathProgramFilesX86 + @"\Common Files\Aladdin Shared\HASP\attached", true));
            Search.Add(new SearchPatternStorage(maskAll , PathProgramFilesX86 + @"\Common Files\Aladdin Shared\HASP\rehosted", true, false, false));
            Search.Add(new SearchPatternStorage(maskAll , PathProgramFilesX86 + @"\Common Files\SafeNet Sentinel\Sentinel LDK\installed\46707", true));
        }
        
        /// <summary>
        /// Читает информацию о файловой системе
        /// </summary>
        /// <returns></returns>
        public FileSystemInfo GetFileSystemInfo()
        {
            // Collection runs at most once per instance. Later calls return the same object with
            // its existing Files and Folders.
            if (Folders == null)
            {
                // Set before PrepareFileSystemInfo, so the logged time includes the registry
                // lookups as well as the disk walk.
                StartTime = DateTime.Now;

                try
                {
                    Tag = "Файловая система";
                    PrepareFileSystemInfo();

                    List<FileItemInfo> TempFileInfo;

                    foreach (SearchPatternStorage Storage in Search)
                    {
                        // GetFiles returns null for a missing folder and a possibly empty list for
                        // an existing one.
                        TempFileInfo = GetFiles(Storage);
                        // A null result means the folder does not exist. Because this is a
                        // substring test, any path containing GARVANEXLogs gets the age filter.
                        if ((TempFileInfo != null) && (Storage.Path.Contains(@"GARVANEXLogs")))
                        {
                            DateTime Date = new DateTime();
                            Date = DateTime.Now;
                            Date = Date.Date;
                            Date = Date.AddDays(-GARVANEXLogsPeriodDays);

                            // ChangeDate is compared against midnight of today minus
                            // GARVANEXLogsPeriodDays.
                            TempFileInfo = TempFileInfo.Where(file => file.ChangeDate >= Date).ToList();
                        }
                        // Missing folders contribute nothing. Any exception inside the loop skips
                        // the remaining entries but keeps the files already added.
                        if (TempFileInfo != null) Files.AddRange(TempFileInfo);
                    }

                    // Разделы собираются лишь для хранения межфайловых взаимосвязей
                    foreach (KeyValuePair<string, string[]> NameTag in FolderNamesTags)
                    {
                        // A new FolderInfo is built per section, and Last() below is the one just
                        // added, so each section gets its own pass over the full Files list.
                        Folders.Add(new FolderInfo().GetFolderInfo(NameTag.Key, NameTag.Value));

                        Folders.Last().GetFiles(Files);
                    }

                    EndTime = DateTime.Now;
                }
                catch (Exception e)
                {
                    ReportLogger.SendLogMessage($"{this.GetType().Name}: {e.Message}\r\n{e.StackTrace}\r\n", MessageTypes.Warning);

                    // EndTime is set on the failure path too, so the duration logged below is
                    // always computed from both timestamps.
                    EndTime = DateTime.Now;
                }
                
                ReportLogger.SendLogMessage($"Собрано: файлы, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            }
            
            return this;
        }

        /// <summary>
        /// Читает информацию о файловой системе по имеющемуся набору файлов
        /// </summary>
        /// <param name="NewFiles"></param>
        /// <returns></returns>
        public FileSystemInfo GetFileSystemInfo(List<FileItemInfo> NewFiles)
        {
            // Same flow as the parameterless overload, but the disk search is replaced by the
            // caller's file list.
            if (Folders == null)
            {
                StartTime = DateTime.Now;

                try
                {
                    Tag = "Файловая система";
                    // This still runs the registry lookups and fills Search, although only Folders
                    // and Files are used afterwards.
                    PrepareFileSystemInfo();

                    // Assigns the caller's list itself, so later changes through either reference
                    // affect both.
                    Files = NewFiles;

                    // Разделы собираются лишь для хранения межфайловых взаимосвязей
                    foreach (KeyValuePair<string, string[]> NameTag in FolderNamesTags)
                    {
                        Folders.Add(new FolderInfo().GetFolderInfo(NameTag.Key, NameTag.Value));

                        Folders.Last().GetFiles(Files);
                    }

                    EndTime = DateTime.Now;
                }
                catch (Exception e)
                {
                    ReportLogger.SendLogMessage($"{this.GetType().Name}: {e.Message}\r\n{e.StackTrace}\r\n", MessageTypes.Warning);

                    EndTime = DateTime.Now;
                }

                ReportLogger.SendLogMessage($"Собрано: файлы, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            }

            return this;
        }

        /// <summary>
        /// Сохраняет файлы бинарно по пути ZIPPath с сохранением иерархии файловой системы 
        /// </summary>
        /// <param name="ZIPPath"></param>
        public void SaveFiles(string ZIPPath)
        {
            // Each collected file is copied under ZIPPath at its original path minus the root. An
            // existing target is never overwritten, so the first file in Files that maps to a
            // given target wins.
            if (Files != null)
            {
                foreach (FileItemInfo file in Files)
                {
                    string dest = "";
                    // A network path keeps everything after the server name: "\\srv\share\a\b.log"
                    // splits into "", "", "srv", "share", "a", "b.log", and from index 3 this
                    // gives "\share\a\b.log". A local path drops its root: "C:\Dir\f.ini" becomes
                    // "\Dir\f.ini", so files on different drives with the same relative path map
                    // to one target.
                    if (file.Path.Contains(@"\\"))
                    {
                        string[] sep = file.Path.Split('\\');
                        for (int i = 3; i < sep.Length; i++) dest += @"\" + sep[i];
                    }
                    else
                        dest = @"\" + file.Path.Substring(Path.GetPathRoot(file.Path).Length);

                    dest = ZIPPath + dest;

                    // All three conditions must hold: the source still exists, the target is not
                    // yet written, and the item is marked as having content.
                    if (File.Exists(file.Path) && !File.Exists(dest) && (file.HasContent))
                    {
                        // Creates the whole missing directory chain for the target, and does
                        // nothing if it already exists.
                        Directory.CreateDirectory(new FileInfo(dest).DirectoryName);

                        // These two names are matched as substrings of the full path. Their target
                        // is written from the item's Content text and encoding instead of the
                        // bytes on disk.
                        if (file.Path.Contains("LoodsmanPasswd.ini") || file.Path.Contains("hasplm.ini"))
                        {
                            File.WriteAllText(dest, file.Content, file.FileEncoding);
                        }
                        else
                        {
                            // FileShare.ReadWrite lets the copy open files that another process
                            // still has open for writing, such as active logs. The whole file is
                            // buffered in memory before it is written.
                            using (var reader = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                using (var outputStream = new MemoryStream())
                                {
                                    reader.CopyTo(outputStream);
                                    File.WriteAllBytes(dest, outputStream.ToArray());
                                }
                            }  
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Извлекает кодировку файла
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static System.Text.Encoding GetEncoding(string filename)
        {
            // Reads up to the first four bytes and compares them with byte-order marks. A file
            // shorter than four bytes leaves the unread bytes at zero, and a file with no known
            // mark gets the code page 1251 encoding.
            byte[] bom = new byte[4];
            using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.Read(bom, 0, 4);
            }

            // Order matters: the four-byte little-endian UTF-32 mark begins with the two-byte
            // UTF-16 mark, so it has to be tested first.
            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return Encoding.UTF7;
            else if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return Encoding.UTF8;
            else if (bom[0] == 0xff && bom[1] == 0xfe && bom[2] == 0 && bom[3] == 0) return Encoding.UTF32; //UTF-32LE
            else if (bom[0] == 0xff && bom[1] == 0xfe) return Encoding.Unicode; //UTF-16LE
            else if (bom[0] == 0xfe && bom[1] == 0xff) return Encoding.BigEndianUnicode; //UTF-16BE
            else if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return new UTF32Encoding(true, true);
            else return Encoding.GetEncoding(1251);
        }

        /// <summary>
        /// Searches Storage.Path once per mask, recursively if the storage asks for it. Version and
        /// change date are read only when requested, and each hit becomes a FileItemInfo.
        /// </summary>
        List<FileItemInfo> GetFiles(SearchPatternStorage Storage)
        {
            List<FileItemInfo> result = new List<FileItemInfo>();

            string[] patterns = Storage.Mask;
            SearchOption searchOption = Storage.IsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            
            // A missing folder returns null rather than an empty list, and callers use that to
            // skip the entry.
            if (Directory.Exists(Storage.Path))
            {
                foreach (string pattern in patterns)
                {
                    try
                    {
                        // Each mask is searched separately, so a file that matches two masks of
                        // the same storage is added twice.
                        // An unreadable subfolder is skipped and the files found elsewhere kept.
                        IEnumerable<string> filePaths = SafeEnumerateFiles(Storage.Path, pattern, searchOption);

                        // Items are staged per mask and added to result only after the whole mask
                        // finishes, so an exception while listing one mask drops that mask's items
                        // but keeps those from earlier masks.
                        List<FileItemInfo> FileItems = new List<FileItemInfo>();

                        foreach (string filePath in filePaths)
                        {
                            // Параметры файла
                            string fileVersion = "";
                            string fileFormat = Path.GetExtension(filePath);
                            // Contains is a substring test, so ".exe1" files also get a version
                            // read even when the storage does not ask for versions.
                            if (Storage.GetVersion || fileFormat.Contains("exe"))
                            {
                                try
                                {
                                    FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
                                    fileVersion = $"{fileVersionInfo.FileMajorPart}.{fileVersionInfo.FileMinorPart}.{fileVersionInfo.FileBuildPart}.{fileVersionInfo.FilePrivatePart}";
                                }
                                catch
                                {
                                    fileVersion = null;
                                }
                            }
                            else
                            {
                                fileVersion = null;
                            }

                            string fileName = Path.GetFileName(filePath);

                            string fileDate = "";
                            if (Storage.GetChangeDate)
                            {
                                try
                                {
                                    // Formatted with the invariant culture as day.month.year and
                                    // 24-hour time. If reading the last write time throws, the
                                    // creation time is used instead, and a failure there falls
                                    // through to the per-mask catch.
                                    fileDate = File.GetLastWriteTime(filePath).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                }
                                catch
                                {
                                    fileDate = File.GetCreationTime(filePath).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                }
                            }
                            else
                            {
                                fileDate = null;
                            }

                            FileItemInfo item = new FileItemInfo().GetFileItemInfo(fileName, filePath, fileFormat, Storage.GetContent, filePath, fileVersion, fileDate);

                            FileItems.Add(item);
                        }

                        result.AddRange(FileItems);
                    }
                    catch(Exception e)
                    {
                        // Игнорируем ошибки, чтобы не потерять другие файлы при работе с ними
                        ReportLogger.SendLogMessage($"{this.GetType().Name}: {e.Message}\r\n{e.StackTrace}\r\n", MessageTypes.Error);
                    }
                }
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Depth-first walk with an explicit stack. Folders that cannot be read or that have
        /// disappeared are skipped, and any other exception goes to the caller. As an iterator it
        /// does no work until enumerated, and every new enumeration walks the disk again.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string path, string searchPattern = "*.*", SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            Stack<string> dirs = new Stack<string>();
            dirs.Push(path);

            while (dirs.Count > 0)
            {
                string currentDirPath = dirs.Pop();
                // In recursive mode, a failure to list subfolders makes continue skip that
                // folder's own files as well, not just its children.
                if (searchOption == SearchOption.AllDirectories)
                {
                    try
                    {
                        string[] subDirs = Directory.GetDirectories(currentDirPath);
                        foreach (string subDirPath in subDirs)
                        {
                            dirs.Push(subDirPath);
                        }
                    }
                    // Игнорируем то, что нет прав на чтение, и все
                    catch (UnauthorizedAccessException) { continue; }
                    catch (DirectoryNotFoundException) { continue; }
                }
                string[] files;
                try
                {
                    // In non-recursive mode only the starting folder is listed, because nothing
                    // else is pushed onto the stack.
                    files = Directory.GetFiles(currentDirPath, searchPattern);
                }
                catch (UnauthorizedAccessException) { continue; }
                catch (DirectoryNotFoundException) { continue; }

                foreach (string filePath in files)
                {
                    yield return filePath;
                }
            }
        }

        /// <summary>
        /// Учитывая местоположения файлов по локальному пути DirectoryName, выставляет для них флаги наличия контента
        /// </summary>
        /// <param name="DirectoryName"></param>
        public void GetContent(string DirectoryName)
        {
            // For each collected file, looks for a local copy under DirectoryName: first by
            // LocalPath as a substring of a local path, then by Name. A match by name replaces
            // LocalPath with the matched path, and no match sets it to null.
            try
            {
                // The walk is lazy, so each FirstOrDefault or First below walks the directory tree
                // again, up to three times per file.
                IEnumerable<string> LocalFilesPaths = SafeEnumerateFiles(DirectoryName, "*.*", SearchOption.AllDirectories);

                foreach (FileItemInfo fii in Files)
                {
                    fii.HasContent = !string.IsNullOrEmpty(LocalFilesPaths.FirstOrDefault(s => s.Contains(fii.LocalPath)));

                    if (!fii.HasContent)
                    {
                        // A name match is a substring test, so "a.log" also matches
                        // "...\data.log", and the first such path found is taken.
                        fii.HasContent = !string.IsNullOrEmpty(LocalFilesPaths.FirstOrDefault(s => s.Contains(fii.Name)));
                        if (!fii.HasContent)
                            fii.LocalPath = null;
                        else
                            fii.LocalPath = LocalFilesPaths.First(s => s.Contains(fii.Name));
                    }
                        
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop. Files already processed keep their new flags, and
                // the rest keep their old values.
                ReportLogger.SendLogMessage($"{this.GetType().Name}: {e.Message}\r\n{e.StackTrace}\r\n", MessageTypes.Warning);
            }
        }
    }
}
