/*
 * Writes a diagnostic Report to disk as a plain xml file or as a zip, 7z or sd3 archive, and reads
 * one back from any of these forms. Writing builds an XmlDocument from Report.ToXml and picks the
 * output by the file name's ending; for archives, the xml and the report's attached files are
 * first gathered in a fresh temp folder, which is then compressed and removed. Reading clears and
 * recreates the shared FileSystemInfo.LocalFilesFolderPath folder, finds the xml and rebuilds the
 * Report through GetReportFromXmlDocument; for archives it then loads the attached files and logs
 * from the extracted content. Each failure is logged through ReportLogger and thrown again to the
 * caller.
 */
using SevenZip;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public static class XmlReport
    {
        /// <summary>
        /// Создание отчета о диагностике системы в формате xml
        /// </summary>
        /// <param name="WelletecReport">Параметры диагностики</param>
        /// <param name="FileName">Путь до файла</param>
        /// <param name="Id">Добавлять секцию Id в отчет</param>
        /// <param name="OS">Добавлять секцию OS в отчет</param>
        /// <param name="Env">Добавлять секцию Env в отчет</param>
        /// <param name="Hard">Добавлять секцию Hard в отчет</param>
        /// <param name="User">Добавлять секцию User в отчет</param>
        /// <param name="File">Добавлять секцию File в отчет</param>

        public static void CreateReport(Report WelletecReport, string FileName = "SD_info.xml", bool Id = true, bool OS = true, bool Env = true, bool Hard = true, bool User = true, bool File = true, bool SystemLogs = true)
        {
            ReportLogger.SendLogMessage($"XmlReport.CreateReport. Запущена запись отчета в файл '{FileName}'\r\n", MessageTypes.Warning);

            XmlDocument XmlReport = new XmlDocument();

            // The declaration is appended first, so the report root becomes ChildNodes[1], which
            // GetReportFromXmlDocument relies on when reading back.
            XmlReport.AppendChild(XmlReport.CreateXmlDeclaration("1.0", "UTF-8", null));

            // Endings are matched with the case-sensitive rules of string.EndsWith, so a name like
            // REPORT.XML matches no branch; then nothing is written and only the final log line
            // runs.
            if (FileName.EndsWith(".xml"))
            {
                try
                {
                    // The static flag is shared by all Report instances, so it must be set before
                    // ToXml runs; the xml branch sets it true, while the archive branches set it
                    // false and copy the attached files beside the xml through SaveFiles.
                    Report.WriteContentIntoXml = true;
                    XmlReport.AppendChild(WelletecReport.ToXml(XmlReport, Id, OS, Env, Hard, User, File, SystemLogs));
                    XmlReport.Save(FileName);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage("Xmlreport: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Error);
                    throw ex;
                }
            }
            else if (FileName.EndsWith(".zip"))
            {
                try
                {
                    Report.WriteContentIntoXml = false;
                    XmlReport.AppendChild(WelletecReport.ToXml(XmlReport, Id, OS, Env, Hard, User, File, SystemLogs));
                    FileInfo fInfo = new FileInfo(FileName);
                    DirectoryInfo dirInfo;
                    // The folder name joins the temp path, which ends with a separator, the
                    // archive's file name and the local time to the second; two calls within the
                    // same second reuse one folder through the else branch.
                    string tempDir = Path.GetTempPath() + fInfo.Name + DateTime.Now.ToString("dd.MM.yyyy.HH.mm.ss");
                    if (!Directory.Exists(tempDir))
                        dirInfo = Directory.CreateDirectory(tempDir);
                    else
                        dirInfo = new DirectoryInfo(tempDir);
                    // The xml inside the archive takes the archive's base name, so out.zip holds
                    // out.xml; the readers below look for any .xml entry rather than this exact
                    // name.
                    XmlReport.Save(tempDir + "\\" + Path.GetFileNameWithoutExtension(FileName) + ".xml");
                    // Files are copied only when their section was requested and the report holds
                    // it, so a false flag or a null member leaves that section's files out of the
                    // archive.
                    if (File && WelletecReport.FileSystem != null)
                    {
                        WelletecReport.FileSystem.SaveFiles(tempDir);
                    }
                    if (SystemLogs && WelletecReport.FileSystemSystemLogs != null)
                    {
                        WelletecReport.FileSystemSystemLogs.SaveFiles(tempDir);
                    }
                    // ZipFile.CreateFromDirectory throws if the destination exists, so any earlier
                    // file at this path is removed first.
                    if (System.IO.File.Exists(FileName))
                    {
                        System.IO.File.Delete(FileName);
                    }
                    ZipFile.CreateFromDirectory(tempDir, FileName);
                    // The temp folder is removed only after the archive is written; an exception
                    // before this line leaves it in the temp path.
                    dirInfo.Delete(true);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage("XmlReport: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Error);
                    throw ex;
                }
            }
            else if (FileName.EndsWith(".7z") || FileName.EndsWith(".sd3"))
            {
                // The .7z and .sd3 endings both produce the same 7z-format archive; only the file
                // name differs.
                try
                {
                    ReportLogger.SendLogMessage("SevenZipCompressor.SetLibraryPath " + Assembly.GetExecutingAssembly().Location + "\r\n", MessageTypes.Warning);
                    // 7z.dll is looked up in the folder of the executing assembly, not the current
                    // directory, and the path is set before the compressor is created.
                    SevenZipCompressor.SetLibraryPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "7z.dll"));
                    SevenZipCompressor compressor = new SevenZipCompressor();

                    // These settings give a 7z-format archive using LZMA at the highest level;
                    // DirectoryStructure keeps the subfolders that SaveFiles creates.
                    compressor.ArchiveFormat = OutArchiveFormat.SevenZip;
                    compressor.CompressionLevel = SevenZip.CompressionLevel.Ultra;
                    compressor.CompressionMethod = CompressionMethod.Lzma;
                    compressor.CompressionMode = SevenZip.CompressionMode.Create;
                    compressor.DirectoryStructure = true;
                    compressor.FastCompression = false;

                    Report.WriteContentIntoXml = false;
                    XmlReport.AppendChild(WelletecReport.ToXml(XmlReport, Id, OS, Env, Hard, User, File, SystemLogs));

                    FileInfo fInfo = new FileInfo(FileName);
                    DirectoryInfo dirInfo;
                    string tempDir = Path.GetTempPath() + fInfo.Name + DateTime.Now.ToString("dd.MM.yyyy.HH.mm.ss");
                    if (!Directory.Exists(tempDir))
                        dirInfo = Directory.CreateDirectory(tempDir);
                    else
                        dirInfo = new DirectoryInfo(tempDir);

                    XmlReport.Save(tempDir + "\\" + Path.GetFileNameWithoutExtension(FileName) + ".xml");

                    ReportLogger.SendLogMessage("XmlReport.CreateReport. Файл сохранен(tempDir)\r\n", MessageTypes.Warning);

                    
                    if (File && WelletecReport.FileSystem != null)
                    {
                        WelletecReport.FileSystem.SaveFiles(tempDir);
                        ReportLogger.SendLogMessage("XmlReport.CreateReport. FileSystem сохранены(tempDir)\r\n", MessageTypes.Warning);
                    }

                    if (SystemLogs && WelletecReport.FileSystemSystemLogs != null)
                    {
                        WelletecReport.FileSystemSystemLogs.SaveFiles(tempDir);
                        ReportLogger.SendLogMessage("XmlReport.CreateReport. FileSystemSystemLogs сохранены(tempDir)\r\n", MessageTypes.Warning);
                    }
                    if (System.IO.File.Exists(FileName))
                    {
                        System.IO.File.Delete(FileName);
                        ReportLogger.SendLogMessage("XmlReport.CreateReport. Файл удален '" + FileName + "'\r\n", MessageTypes.Warning);
                    }
                    try
                    {
                        // Compresses every file in the temp folder and its subfolders into
                        // FileName; a failure here is logged by this inner handler and again by
                        // the outer one before it reaches the caller.
                        compressor.CompressDirectory(tempDir, FileName, "", "*", true);
                    }
                    catch (Exception ex)
                    {
                        ReportLogger.SendLogMessage("XmlReport: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n\r\n", MessageTypes.Error);
                        throw ex;
                    }
                    dirInfo.Delete(true);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage("XmlReport: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n\r\n", MessageTypes.Error);
                    throw ex;
                }
            }
            // Reached for every ending, including one that matches no branch, where nothing was
            // saved.
            ReportLogger.SendLogMessage($"Завершена запись отчета в файл '{FileName}'\r\n\r\n", MessageTypes.Debug);
        }

        /// <summary>
        /// Получение отчета из xml документа
        /// </summary>
        public static Report GetReportFromXmlDocument(XmlDocument XmlReport)
        {
            // Index 1 skips the XML declaration at index 0 that CreateReport writes; a document
            // saved without a declaration has its root at index 0 instead.
            XmlNode rootNode = XmlReport.ChildNodes[1];

            try
            {
                // FromXml returns object, so the as-cast yields null if it returns something other
                // than a Report.
                return new Report().FromXml(rootNode) as Report;
            }
            catch (Exception ex)
            {
                ReportLogger.SendLogMessage("XmlReport: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n\r\n", MessageTypes.Error);
                throw ex;
            }
        }

        /// <summary>
        /// Получение отчета из файла в формате xml, zip, 7z или sd3
        /// В архивах содержится xml с основными данными об отчете и папки с файлами
        /// </summary>
        /// <param name="FileName">Путь до файла</param>
        public static Report GetReportFromFile(string FileName)
        {
            ReportLogger.SendLogMessage("GetReportFromFile Start: FileName: " + FileName + "\r\n  LocalFilesFolderPath " + FileSystemInfo.LocalFilesFolderPath + "\r\n", MessageTypes.Warning);
            // The shared folder is wiped and recreated on every call, before the extension is
            // checked, so files from a previously loaded report are gone even when this call then
            // fails.
            if (Directory.Exists(FileSystemInfo.LocalFilesFolderPath))
            {
                Directory.Delete(FileSystemInfo.LocalFilesFolderPath, true);
            }
            Directory.CreateDirectory(FileSystemInfo.LocalFilesFolderPath);
            XmlDocument doc = new XmlDocument();
            FileInfo fInfo = new FileInfo(FileName);
            ReportLogger.SendLogMessage("GetReportFromFile FileExtension: " + fInfo.Extension + "\r\n  ", MessageTypes.Warning);
            Report report;
            // The extension is compared exactly, so .XML or .Zip falls to the final else and
            // throws.
            if (fInfo.Extension == ".xml")
            {
                try
                {
                    doc.Load(FileName);
                    report = GetReportFromXmlDocument(doc);
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage("XmlReport: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n\r\n", MessageTypes.Error);
                    throw ex;
                }
            }
            else if (fInfo.Extension == ".zip")
            {
                // The xml entry is extracted to the temp path under the archive's base name,
                // overwriting any file already there, and is deleted once loaded.
                string xmlFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(fInfo.Name) + ".xml");

                using (ZipArchive zip = ZipFile.OpenRead(FileName))
                {
                    try
                    {
                        List<ZipArchiveEntry> entries = new List<ZipArchiveEntry>(zip.Entries);
                        // First throws InvalidOperationException when no entry name ends with
                        // .xml; when there are several, the first in archive order is used.
                        var xmlFile = entries.First(c => c.Name.EndsWith(".xml"));
                        xmlFile.ExtractToFile(xmlFilePath, true);
                        doc.Load(xmlFilePath);
                        File.Delete(xmlFilePath);
                        Report result = GetReportFromXmlDocument(doc);
                        if (result.FileSystem != null)
                        {
                            result.Informator.CurrentInfo("Чтение информации о файловой системе");
                            // The whole archive, xml included, is unpacked into the folder emptied
                            // above; ExtractToDirectory throws on files that already exist, which
                            // the earlier wipe prevents.
                            ZipFileExtensions.ExtractToDirectory(zip, FileSystemInfo.LocalFilesFolderPath);
                            result.FileSystem.GetContent(FileSystemInfo.LocalFilesFolderPath);
                            // Progress steps are 15 for files and 18 for logs here, against 15 and
                            // 20 in the 7z branch.
                            result.Informator.AddPercent(15);
                        }

                        if (result.FileSystemSystemLogs != null)
                        {
                            result.Informator.CurrentInfo("Чтение информации журналов событий");
                            // Logs are read straight from the open archive, so this call must stay
                            // inside the using block.
                            result.FileSystemSystemLogs.GetArchiveLogs(zip);
                            result.Informator.AddPercent(18);
                        }

                        return result;
                    }
                    catch (Exception ex)
                    {
                        ReportLogger.SendLogMessage("XmlReport: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n\r\n", MessageTypes.Error);
                        throw ex;
                    }
                }
            }
            else if (fInfo.Extension == ".7z" || fInfo.Extension == ".sd3")
            {
                try
                {
                    // Uses the same 7z.dll lookup as CreateReport; it is set before the extractor
                    // is created.
                    SevenZipBase.SetLibraryPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "7z.dll"));

                    string tempDir = FileSystemInfo.LocalFilesFolderPath;
                    using (var extractor = new SevenZipExtractor(FileName))
                    {
                        // Every entry path is checked before anything is extracted, so an archive
                        // with even one entry resolving outside the folder leaves it empty.
                        EnsureEntriesInsideFolder(extractor, tempDir);
                        extractor.ExtractArchive(tempDir);
                    }
                    ReportLogger.SendLogMessage("GetReportFromFile:  Архив извлечен\r\n", MessageTypes.Warning);
                    // GetFiles searches only the top level and in no guaranteed order, so the xml
                    // must sit at the archive root; index 0 throws IndexOutOfRangeException when
                    // there is none.
                    string xmlFileName = Path.Combine(tempDir, Directory.GetFiles(tempDir, "*.xml")[0]);

                    doc.Load(xmlFileName);
                    Report result = GetReportFromXmlDocument(doc);
                    if (result.FileSystem != null)
                    {
                        result.Informator.CurrentInfo("Чтение информации о файловой системе");
                        result.FileSystem.GetContent(tempDir);
                        result.Informator.AddPercent(15);
                    }

                    if (result.FileSystemSystemLogs != null)
                    {
                        result.Informator.CurrentInfo("Чтение информации журналов событий");
                        // Unlike the zip branch, logs are read from the extracted folder, because
                        // the extractor has already been disposed by this point.
                        result.FileSystemSystemLogs.GetArchiveLogs(tempDir);
                        result.Informator.AddPercent(20);
                    }

                    ReportLogger.SendLogMessage("GetReportFromFile:  Отчет загружен\r\n", MessageTypes.Warning);
                    return result;
                }
                catch (Exception ex)
                {
                    ReportLogger.SendLogMessage("XmlReportъ: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n\r\n", MessageTypes.Error);
                    throw ex;
                }
            }
            else
                throw new Exception("Файл имел неправильное расширение: " + FileName);

            // Only the .xml branch reaches this line; the archive branches return from inside, and
            // other extensions throw.
            return report;
        }

        /// <summary>
        /// Throws IOException if any archive entry would resolve outside folder once its path is
        /// combined and normalized.
        /// </summary>
        private static void EnsureEntriesInsideFolder(SevenZipExtractor extractor, string folder)
        {
            string baseFull = Path.GetFullPath(folder);
            // The trailing separator stops a prefix match on a sibling folder: with the base
            // C:\out alone, C:\outside\a.txt would pass the StartsWith test.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            foreach (var entry in extractor.ArchiveFileData)
            {
                // GetFullPath collapses .. segments, so an entry named ..\x.txt resolves to the
                // parent of folder and fails the check; a rooted entry name replaces baseFull in
                // Combine and is caught the same way.
                string target = Path.GetFullPath(Path.Combine(baseFull, entry.FileName));
                // Case is ignored, matching Windows file name rules.
                if (!target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Элемент архива указывает за пределы папки извлечения: " + entry.FileName);
            }
        }
    }
}
