/*
 * Finds the patch transforms on a server that fit the Windows Installer products installed here,
 * and installs a downloaded patch. GetPublished and GetApplicable ask HTTPCommands for each
 * product's patch metadata and match each transform against the installed product's version,
 * language and codes. Each match is wrapped in a PatchTransformInformation, with its Filename
 * rewritten into a server download URL. GetApplicable then narrows the matches to one per product,
 * or one per NameId for complex products, and writes them to metadata.cache in the local update
 * cache. InstallPatch applies the file at a patch's LocalPath and reports back through the
 * object's status, error message and log file.
 */
using Welletec.AU.Models.HTTP;
using Welletec.AU.Models.PatchInformationCollection;
using Welletec.AU.ViewModels;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Package;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Windows.Documents;
using Newtonsoft.Json;
using Welletec.AU.PluginConnector;

namespace Welletec.AU.Models.MSI
{
    public static class MSIFunctions
    {
        /// <summary>
        /// Lists transforms for products installed in any user context whose version equals the
        /// transform's TargetProductVersion and whose language matches, leaving out patches already
        /// applied. A failure on one product is logged and the loop goes on to the next product.
        /// </summary>
        public static ObservableCollection<PatchTransformInformation> GetPublished(string ServerAddress, string AgentID)
        {
            ObservableCollection<PatchTransformInformation> transforms = new ObservableCollection<PatchTransformInformation>();
                WelletecProducts welletecProducts = new WelletecProducts();
                // Enumerates every installed product (no product or user filter), so the Welletec
                // check below decides which products get a metadata request.
                ProductInstallation.GetProducts(null, null, UserContexts.All).ToList().ForEach(p =>
                {
                    try
                    {
                        if (welletecProducts.IsWelletec(new Guid(p.ProductCode)))
                        {
                            List<PatchInformation> patches = HTTPCommands.GetMetadata(ServerAddress, AgentID, p.ProductCode);
                            if (patches.Count > 0)
                            {
                                patches.ForEach(pch =>
                                {
                                    pch.Transforms.ForEach(t =>
                                    {
                                        if (p.ProductVersion.Equals(new Version(t.TargetProductVersion)) && Convert.ToInt32(p.AdvertisedLanguage).Equals(t.TargetLanguage))
                                        {
                                            bool IsInstalled = false;
                                            // A patch counts as installed if any applied
                                            // registration of it for this product reports
                                            // IsInstalled.
                                            PatchInstallation.GetPatches(pch.PatchCode, p.ProductCode, null, UserContexts.All, PatchStates.Applied).ToList().ForEach(pi =>
                                            {
                                                if (pi.IsInstalled) IsInstalled = true;
                                            });
                                            if (!IsInstalled)
                                            {
                                                // Parsed from the bare file name, which must happen
                                                // before the next line turns Filename into a URL.
                                                ComplexPatchInfo cpi = new ComplexPatchInfo(t.Filename);
                                                t.Filename = (ServerAddress + "/patchstorage/" + t.Filename).Replace('\\', '/');
                                                // PatchCode is assigned before Transform in the
                                                // initializer because the Transform setter builds
                                                // LocalPath from PatchCode.
                                                PatchTransformInformation pti = new PatchTransformInformation()
                                                {
                                                    PatchName = t.UpgradeProductVersion,
                                                    PatchCode = pch.PatchCode,
                                                    NameId = cpi.NameId,
                                                    Version = cpi.Version,
                                                    Transform = t,
                                                };
                                                // Reads the size of any file already in the cache,
                                                // so the status shows an earlier download as
                                                // complete or partial.
                                                pti.BytesDownloadedRefresh();
                                                transforms.Add(pti);
                                            }
                                        }
                                    });
                                });
                            }
                        }
                    }
                    catch (Exception e) 
                    {
                        LogManager.GetCurrentClassLogger().Error(e.Message + e.StackTrace);
                    }
                });

            return transforms;
        }
        
        /// <summary>
        /// For each product the server publishes and this machine has installed, picks the newest
        /// transform that upgrades it and keeps it only if it is not yet applied. Patch lengths are
        /// then fetched and the list is written to metadata.cache.
        /// </summary>
        public static ObservableCollection<PatchTransformInformation> GetApplicable(string ServerAddress, string AgentID)
        {
            ObservableCollection<PatchTransformInformation> Result = new ObservableCollection<PatchTransformInformation>();
            WelletecProducts welletecProducts = new WelletecProducts();
            List<string> publishedProducts = HTTPCommands.GetPublishProducts(ServerAddress, AgentID);
            publishedProducts.ForEach(published =>
            {
                // Opens the product by its published product code; codes not installed here are
                // skipped by the IsInstalled check.
                ProductInstallation p = new ProductInstallation(published);
                if (p.IsInstalled)
                {
                    List<PatchTransformInformation> transforms = new List<PatchTransformInformation>();
                    try
                    {
                        List<PatchInformation> patches = HTTPCommands.GetMetadata(ServerAddress, AgentID, p.ProductCode);
                        if (patches.Count > 0)
                        {
                            using InstallPackage ip = new InstallPackage(p.LocalPackage, DatabaseOpenMode.ReadOnly);
                            // The summary Template names the platform, so a value such as
                            // "x64;1033" marks a 64-bit product.
                            bool isproductx64 = ip.SummaryInfo.Template.Contains("64");
                            string upgradeCode = ip.Property["UpgradeCode"];
                            patches.ForEach(pch =>
                            {
                                pch.Transforms.ForEach(t =>
                                {
                                    // A transform qualifies when it upgrades to a version higher
                                    // than the installed one and its language, bitness, product
                                    // code and upgrade code all match. For example, installed 1.2
                                    // with a transform to 1.3 passes.
                                    if (p.ProductVersion < new Version(t.UpgradeProductVersion) && Convert.ToInt32(p.AdvertisedLanguage).Equals(t.TargetLanguage) && isproductx64 == t.IsX64 && p.ProductCode == t.TargetProductCode && upgradeCode == t.UpgradeCode)
                                    {
                                        bool IsInstalled = false;
                                        // Unlike GetPublished, this keeps applied patches and only
                                        // flags them, so the selection below can see that the
                                        // newest one is already in place and add nothing.
                                        PatchInstallation.GetPatches(pch.PatchCode, p.ProductCode, null, UserContexts.All, PatchStates.Applied).ToList().ForEach(pi =>
                                        {
                                            if (pi.IsInstalled) IsInstalled = true;
                                        });
                                        ComplexPatchInfo cpi = new ComplexPatchInfo(t.Filename);
                                        t.Filename = (ServerAddress + "/patchstorage/" + t.Filename).Replace('\\', '/');  
                                
                                        PatchTransformInformation pti = new PatchTransformInformation()
                                        {
                                            TargetProductName = p.ProductName,
                                            PatchName = t.UpgradeProductVersion,
                                            PatchCode = pch.PatchCode,
                                            NameId = cpi.NameId,
                                            Version = cpi.Version,
                                            Transform = t,
                                            IsInstalled = IsInstalled
                                        };
                                        transforms.Add(pti);
                                    }
                                });
                            });
                            // Complex products keep one transform per NameId; other products keep
                            // a single transform for the whole product.
                            if (welletecProducts.IsWelletecComplex(new Guid(p.ProductCode)))
                            {
                                if (transforms.Count > 0)
                                {
                                    Hashtable namestable = new Hashtable();
                                    transforms.ForEach(t =>
                                    {
                                        // Add throws on a repeated NameId and the throw is
                                        // swallowed, so the first transform of each NameId seeds
                                        // the table and later ones are only compared below.
                                        try { namestable.Add(t.NameId, t); } catch {}
                                        
                                    });
                                    transforms.ForEach(t =>
                                    {
                                        // The table entry is replaced whenever a later transform
                                        // with the same NameId has a greater Version, so each
                                        // NameId ends with its highest Version.
                                        if (((PatchTransformInformation)namestable[t.NameId]).Version < t.Version)
                                        {
                                            ((PatchTransformInformation)(namestable[t.NameId])).Version = t.Version;
                                            namestable[t.NameId] = t;
                                        }
                                    });
                                    foreach(DictionaryEntry value in namestable)
                                    {
                                        // If the highest version of a NameId is already applied,
                                        // that NameId adds nothing, even when its older transforms
                                        // are not applied.
                                        if (!((PatchTransformInformation)value.Value).IsInstalled)
                                        {
                                            Result.Add((PatchTransformInformation)value.Value);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (transforms.Count > 0)
                                {
                                    // Ties keep the earlier transform because the comparison is
                                    // strict; upgrades to 2.1, 2.3 and 2.2 leave 2.3.
                                    PatchTransformInformation finaltransform = transforms[0];
                                    transforms.ForEach(t =>
                                    {
                                        if (new Version(t.Transform.UpgradeProductVersion) > new Version(finaltransform.Transform.UpgradeProductVersion)) finaltransform = t ;
                                    });
                                    // Nothing is added when the newest upgrade is already applied.
                                    if (!finaltransform.IsInstalled)  Result.Add(finaltransform);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogManager.GetCurrentClassLogger().Error(e.Message + e.StackTrace);
                    }
                }
            });

            // Setting PatchLenght also re-reads the cached file size, so each result's download
            // status is set here against its real length.
            long totalLength = 0;
            Result.ToList().ForEach(t =>
            {
                t.PatchLenght = HTTPCommands.GetPatchLength(t.Transform.Filename);
                totalLength += t.PatchLenght;
            });
            // Result[0] is only read when the total is positive, which needs at least one result.
            // A total of zero returns an empty list and writes no cache.
            if (totalLength > 0)
            {
                // LocalPath is cache\PatchCode\file, so two Parent steps from it reach the update
                // cache folder, where the list is written as JSON.
                File.WriteAllText(Path.Combine(new DirectoryInfo(Result[0].LocalPath).Parent.Parent.FullName, "metadata.cache"), JsonConvert.SerializeObject(Result.ToList()));
                return Result;
            }
            else
            {
                return new ObservableCollection<PatchTransformInformation>();
            }
        }

        /// <summary>
        /// Applies the patch file at sender.LocalPath with Windows Installer and writes a verbose
        /// log. It leaves sender's OperationStatus as InstallComplete or InstallFailed, or as
        /// DownloadComplete when another installation is already running.
        /// </summary>
        public static void InstallPatch(PatchTransformInformation sender)
        {

            sender.OperationStatus = PatchOperationStatus.InstallRunning;

            // The log goes in the update cache folder. Its name is PatchName with colons turned
            // into spaces, plus a timestamp ordered year, day, month, hour, minute, second.
            string InstallLogFileName = Path.Combine(new DirectoryInfo(Path.GetDirectoryName(sender.LocalPath)).Parent.FullName, sender.PatchName.Replace(':', ' ') + DateTime.Now.ToString("-yyyy-dd-MM-HH-mm-ss") + "_install.log");
            // Creates the file empty in UTF-16, so the later writes and the installer's appended
            // log go to a file that already exists.
            File.WriteAllText(InstallLogFileName, "", Encoding.Unicode);
            sender.InstallLogFileName = InstallLogFileName;
            try
            {
                // Windows Installer holds this global mutex while an installation runs, so opening
                // it means another install is in progress. When the mutex does not exist,
                // OpenExisting throws and the empty catch lets installation go ahead.
                using (Mutex.OpenExisting(@"Global\_MSIExecute"))
                {
                    // Writes a Russian notice that the operation was cancelled because another
                    // installation is running.
                    File.WriteAllLines(InstallLogFileName, new string[] { 
                        " ",
                        "Операция отменена. В данный момент запущен еще один процесс установки.", 
                        ""}, Encoding.Unicode);
                    sender.OperationErrorMessage = "В данный момент запущен еще один процесс установки.";
                    // Returning to DownloadComplete leaves the patch ready to be installed again
                    // later.
                    sender.OperationStatus = PatchOperationStatus.DownloadComplete;
                    return;
                }
            }
            catch { }
            // Taken before any installer call and handed back in finally, whatever the outcome.
            Mutex MsiMutex = PluginMutex.AddWorkMutex();
            try
            {
                sender.OperationErrorMessage = "";
                // Basic UI shows progress only. The log is verbose with a property dump, appended
                // to the file just created, without flushing each line.
                Installer.SetInternalUI(InstallUIOptions.Basic);
                Installer.EnableLog(InstallLogModes.Verbose | InstallLogModes.PropertyDump, sender.InstallLogFileName, true, false);
                // REBOOT=R stops the installer from restarting the machine after the patch.
                Installer.ApplyPatch(sender.LocalPath, "REBOOT=R");
                sender.OperationStatus = PatchOperationStatus.InstallComplete;
                try
                {
                    DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(sender.LocalPath));
                    // On success, removes the patch's PatchCode folder together with the
                    // downloaded file; a failed delete is ignored because the patch is already
                    // applied.
                    di.Delete(true);
                }
                catch
                {}
                
            }
            catch (InstallerException ie)
            {
                sender.OperationErrorMessage = ie.Message;
                // 3010 and 1641 are Windows Installer success codes that ask for or start a
                // restart, so both count as installed.
                if (ie.ErrorCode == 3010 || ie.ErrorCode == 1641)
                    sender.OperationStatus = PatchOperationStatus.InstallComplete;
                else
                {
                    // Reads the existing log so the error banner can be written first and the old
                    // lines appended after it.
                    string[] oldLog = File.ReadAllLines(InstallLogFileName);
                    File.WriteAllLines(InstallLogFileName, new string[] {
                        "Ошибка установки ========",
                        ie.Message,
                        "=========================",
                        " "}, Encoding.Unicode);
                    File.AppendAllLines(InstallLogFileName, oldLog, Encoding.Unicode);
                    sender.OperationStatus = PatchOperationStatus.InstallFailed;
                }
            }
            catch (Exception e)
            {
                sender.OperationErrorMessage = e.Message;
                string[] oldLog = File.ReadAllLines(InstallLogFileName);
                File.WriteAllLines(InstallLogFileName, new string[] {
                        "Ошибка установки ========",
                        e.Message,
                        "=========================",
                        " "}, Encoding.Unicode);
                File.AppendAllLines(InstallLogFileName, oldLog, Encoding.Unicode);
                sender.OperationStatus = PatchOperationStatus.InstallFailed;
            }
            finally
            {
                // Turns logging off and restores the default UI, which are process-wide installer
                // settings, then releases the work mutex.
                Installer.EnableLog(InstallLogModes.None, null);
                Installer.SetInternalUI(InstallUIOptions.Default);
                PluginMutex.RemoveWorkMutex(MsiMutex);
            }
            
            
        }
    }
}
