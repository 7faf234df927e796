/*
 * Finds patches for installed Windows Installer products. It matches server metadata from
 * HTTPCommands against each product's version, language, bitness and codes, and skips patches that
 * are already applied. Matching transforms become PatchTransformInformation items, with the file
 * name rewritten to a download URL under the server's patchstorage path. WelletecProducts, loaded
 * from an embedded XML resource, decides which products are considered. It also decides which
 * products keep the newest patch for each component, and which keep only one patch. InstallPatch
 * applies a downloaded patch with verbose logging, unless another Windows Installer operation is
 * running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Welletec.AU.PluginConnector;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Package;
using Newtonsoft.Json;
using NLog;

namespace Welletec.AU
{
	public static class MSIFunctions
	{
		/// <summary>
		/// Considers only installed products listed in WelletecProducts, and keeps transforms whose
		/// target version and language match exactly and whose patch is not applied. An exception
		/// for one product is logged, and the other products are still processed.
		/// </summary>
		public static ObservableCollection<PatchTransformInformation> GetPublished(string ServerAddress, string AgentID)
		{
			ObservableCollection<PatchTransformInformation> retval = new ObservableCollection<PatchTransformInformation>();
			WelletecProducts complexlist = new WelletecProducts();
			ProductInstallation.GetProducts(null, null, UserContexts.All).ToList().ForEach(p =>
			{
				try
				{
					if (complexlist.IsWelletec(new Guid(p.ProductCode)))
					{
						List<PatchInformation> Patches = HTTPCommands.GetMetadata(ServerAddress, AgentID, p.ProductCode);
						if (Patches.Count > 0)
						{
							Patches.ForEach(pch =>
							{
								pch.Transforms.ForEach(t =>
								{
									if (p.ProductVersion.Equals(new Version(t.TargetProductVersion)) && Convert.ToInt32(p.AdvertisedLanguage).Equals(t.TargetLanguage))
									{
										bool IsInstalled = false;
										PatchInstallation.GetPatches(pch.PatchCode, p.ProductCode, null, UserContexts.All, PatchStates.Applied).ToList().ForEach(pi =>
										{
											if (pi.IsInstalled)
												IsInstalled = true;
										});
										if (!IsInstalled)
										{
											// The name must be parsed before the next line
											// replaces Filename with a URL. For
											// "Dir\Name.1.2.3.msp" the parse gives NameId "Name"
											// and version 1.2.3, and the URL becomes
											// ServerAddress/patchstorage/Dir/Name.1.2.3.msp.
											ComplexPatchInfo cpi = new ComplexPatchInfo(t.Filename);
											t.Filename = (ServerAddress + "/patchstorage/" + t.Filename).Replace('\\', '/');
											PatchTransformInformation pti = new PatchTransformInformation()
											{
												PatchName = pch.Name,
												PatchCode = pch.PatchCode,
												NameId = cpi.NameId,
												Version = cpi.Version,
												Transform = t
											};
											pti.BytesDownloadedRefresh();
											retval.Add(pti);
										}
									}
								});
							});
						}
					}
				}
				catch (Exception ex)
				{
					Logger logger = LogManager.GetCurrentClassLogger();
					logger.Error(ex.Message + ex.StackTrace);
				}
			});
			return retval;
		}
		/// <summary>
		/// Starts from the server's published product codes and keeps only installed products. A
		/// transform qualifies when the installed version is below its upgrade version and the
		/// language, bitness, product code and upgrade code all match. After sizes are fetched, an
		/// empty collection is returned when the total size is 0, even if some patches matched.
		/// </summary>
		public static ObservableCollection<PatchTransformInformation> GetApplicable(string ServerAddress, string AgentID)
		{
			ObservableCollection<PatchTransformInformation> retval = new ObservableCollection<PatchTransformInformation>();
			WelletecProducts complexlist = new WelletecProducts();
			HTTPCommands.GetPublishProducts(ServerAddress, AgentID).ForEach(published =>
			{
				ProductInstallation pr = new ProductInstallation(published, null, UserContexts.All);
				if (pr.IsInstalled)
				{
					List<PatchTransformInformation> transforms = new List<PatchTransformInformation>();
					try
					{
						List<PatchInformation> Patches = HTTPCommands.GetMetadata(ServerAddress, AgentID, pr.ProductCode);
						if (Patches.Count > 0)
						{
							using InstallPackage installinfo = new InstallPackage(pr.LocalPackage, DatabaseOpenMode.ReadOnly);
							// The summary Template has the form "Platform;Language", for example
							// "x64;1033", so any platform containing "64" counts as 64-bit.
							bool isproductx64 = installinfo.SummaryInfo.Template.Contains("64");
							string upgradeCode = installinfo.Property["UpgradeCode"];
							Patches.ForEach(pch =>
							{
								pch.Transforms.ForEach(t =>
								{
									if (pr.ProductVersion < new Version(t.UpgradeProductVersion) &&
										Convert.ToInt32(pr.AdvertisedLanguage).Equals(t.TargetLanguage) &&
										isproductx64 == t.IsX64 &&
										pr.ProductCode == t.TargetProductCode &&
										upgradeCode == t.UpgradeCode)
									{
										bool IsInstalled = false;
										PatchInstallation.GetPatches(pch.PatchCode, pr.ProductCode, null, UserContexts.All, PatchStates.Applied).ToList().ForEach(pi =>
										{
											if (pi.IsInstalled)
												IsInstalled = true;
										});
										ComplexPatchInfo cpi = new ComplexPatchInfo(t.Filename);
										t.Filename = (ServerAddress + "/patchstorage/" + t.Filename).Replace('\\', '/');
										PatchTransformInformation pti = new PatchTransformInformation()
										{
											TargetProductName = pr.ProductName,
											PatchName = pch.Name,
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
							if (complexlist.IsWelletecComplex(new Guid(pr.ProductCode)))
							{
								if (transforms.Count > 0)
								{
									// The first pass keeps the first transform for each NameId,
									// because a duplicate Add throws and is ignored. The second
									// pass moves the entry to any later transform with a higher
									// version, and also overwrites the displaced item's Version.
									// Example: A 1.0.1, A 1.0.3, A 1.0.2 leaves A 1.0.3.
									Hashtable namestable = new Hashtable();
									transforms.ForEach(t =>
									{
										try
										{
											namestable.Add(t.NameId, t);
										}
										catch { }
									});
									transforms.ForEach(t =>
									{
										if (((PatchTransformInformation)namestable[t.NameId]).Version < t.Version)
										{
											((PatchTransformInformation)namestable[t.NameId]).Version = t.Version;
											namestable[t.NameId] = t;
										}
									});
									foreach (DictionaryEntry s in namestable)
									{
										// The installed check runs after the newest version is
										// chosen, so when the newest patch for a NameId is
										// applied, nothing is offered for that NameId.
										if (!((PatchTransformInformation)s.Value).IsInstalled)
										{
											retval.Add((PatchTransformInformation)s.Value);
										}
									}
								}
							}
							else
							{
								if (transforms.Count > 0)
								{
									// Keeps the transform with the highest UpgradeProductVersion;
									// a tie keeps the earlier one because the comparison is
									// strict.
									PatchTransformInformation finaltransform = transforms[0];
									transforms.ForEach(t =>
									{
										if (new Version(t.Transform.UpgradeProductVersion) > new Version(finaltransform.Transform.UpgradeProductVersion))
											finaltransform = t;
									});
									if (!finaltransform.IsInstalled)
										retval.Add(finaltransform);
								}
							}
						}
					}
					catch (Exception ex)
					{
						Logger logger = LogManager.GetCurrentClassLogger();
						logger.Error(ex.Message + ex.StackTrace);
					}
				}
			});
			long totalLength = 0;
			retval.ToList().ForEach(t =>
			{
				// A failed size request gives 0 for that item. Only a total of exactly 0 makes the
				// method discard the whole result.
				t.PatchLenght = HTTPCommands.GetPatchLength(t.Transform.Filename);
				totalLength += t.PatchLenght;
			});
			if (totalLength > 0)
			{
				// The cache is written two levels above the first item's LocalPath. For
				// C:\d\p\x\f.msp that is C:\d\p\metadata.cache.
				File.WriteAllText(Path.Combine(new DirectoryInfo(retval[0].LocalPath).Parent.Parent.FullName, "metadata.cache"), JsonConvert.SerializeObject(retval.ToList()));
				return retval;
			}
			return new ObservableCollection<PatchTransformInformation>();
		}
		public static void InstallPatch(PatchTransformInformation sender)
		{
			sender.OperationStatus = PathOperationStatus.InstallRunning;
			// The log goes to the parent of the patch's directory. Colons are removed from the
			// patch name, and the timestamp pattern puts the day before the month.
			string log_file_path = Path.Combine(new DirectoryInfo(Path.GetDirectoryName(sender.LocalPath)).Parent.FullName, sender.PatchName.Replace(':', ' ') + DateTime.Now.ToString("-yyyy-dd-MM-HH-mm-ss") + "_install.log");

			File.WriteAllText(log_file_path, "", System.Text.Encoding.Unicode);
			sender.InstallLogFileName = log_file_path;

			try
			{
				// OpenExisting succeeds only while the Windows Installer execution mutex exists,
				// that is, while another installation runs. The patch is then returned to the
				// downloaded state so it can be tried again. When the mutex is missing,
				// OpenExisting throws, the empty catch ignores it, and installation proceeds.
				using (Mutex.OpenExisting(@"Global\_MSIExecute"))
				{
					File.WriteAllLines(log_file_path, new String[] { " ", "Операция отменена. В данный момент запущен еще один процесс установки.", "" }, System.Text.Encoding.Unicode);
					sender.OperationErrorMessage = "В данный момент запущен еще один процесс установки.";
					sender.OperationStatus = PathOperationStatus.DownloadComplite;
					return;
				}
			}
			catch { }
			// The work mutex is held for the whole installation and released in the finally block
			// on every path.
			Mutex mut = PluginMutex.AddWorkMutex();

			try
			{
				sender.OperationErrorMessage = "";
				Installer.SetInternalUI(InstallUIOptions.Basic);
				Installer.EnableLog(InstallLogModes.Verbose | InstallLogModes.PropertyDump, sender.InstallLogFileName, appendToExisting: true, flush: false);
				// REBOOT=R suppresses any reboot that the patch would otherwise start.
				Installer.ApplyPatch(sender.LocalPath, $"REBOOT=R");
				sender.OperationStatus = PathOperationStatus.InstallComlite;
				try
				{
					// After a clean install the downloaded patch directory is removed; a failed
					// delete is ignored.
					DirectoryInfo dirdel = new DirectoryInfo(Path.GetDirectoryName(sender.LocalPath));
					dirdel.Delete(true);
				}
				catch { }
			}
			catch (InstallerException ex)
			{
				sender.OperationErrorMessage = ex.Message;
				// Windows Installer codes 3010 and 1641 mean success with a reboot required or
				// started. They count as installed, but the download directory is kept.
				if (ex.ErrorCode == 3010 || ex.ErrorCode == 1641)
				{
					sender.OperationStatus = PathOperationStatus.InstallComlite;
				}
				else
				{
					// Prepends an error banner to the log by reading all its lines, rewriting the
					// file with the banner, and appending the original lines after it.
					string[] orilines = File.ReadAllLines(log_file_path);
					File.WriteAllLines(log_file_path, new String[] { "Ошибка установки ========", ex.Message, "=========================", " " }, System.Text.Encoding.Unicode);
					File.AppendAllLines(log_file_path, orilines, System.Text.Encoding.Unicode);
					sender.OperationStatus = PathOperationStatus.InstallFailed;
				}
			}
			catch (Exception ex)
			{
				sender.OperationErrorMessage = ex.Message;
				string[] orilines = File.ReadAllLines(log_file_path);
				File.WriteAllLines(log_file_path, new String[] { "Ошибка установки ========", ex.Message, "=========================", " " }, System.Text.Encoding.Unicode);
				File.AppendAllLines(log_file_path, orilines, System.Text.Encoding.Unicode);
				sender.OperationStatus = PathOperationStatus.InstallFailed;
			}
			finally
			{
				// Installer logging and UI settings are process-wide, so they are reset on every
				// path.
				Installer.EnableLog(InstallLogModes.None, null);
				Installer.SetInternalUI(InstallUIOptions.Default);
				PluginMutex.RemoveWorkMutex(mut);
			}
		}
	}
	/// <summary>
	/// Parses a component name and version from a file name of the form "Dir\Name.A.B.C.ext". A
	/// name with fewer than five dot-separated parts, or with non-numeric version parts, keeps
	/// NameId "" and version 0.0.
	/// </summary>
	internal class ComplexPatchInfo
	{
		internal string NameId = "";

		internal Version Version = new Version();

		internal ComplexPatchInfo(string FileName)
		{
			try
			{
				string[] splitted = FileName.Split(new char[] { '.' });
				string[] resultname = splitted[splitted.Length - 5].Split(new char[] { '\\' });
				NameId = resultname[resultname.Length - 1];
				Version = new Version(splitted[splitted.Length - 4] + "." + splitted[splitted.Length - 3] + "." + splitted[splitted.Length - 2]);
			}
			catch { }
		}
	}

	internal class WelletecProducts
	{
		public HashSet<Guid> AllItems = new HashSet<Guid>();

		public HashSet<Guid> ComplexItems = new HashSet<Guid>();

		/// <summary>
		/// Reads the children of the document's second top-level node. A group element named "EIC"
		/// marks its products as complex, and every group adds to AllItems. The text after the
		/// "GUID" prefix of a child element's name is parsed as a Guid; a malformed value throws
		/// from the constructor.
		/// </summary>
		public WelletecProducts()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Properties.Resources.Complex_Install_Checker_Obsolete);
			foreach (XmlNode xmlnode in doc.ChildNodes[1].ChildNodes)
			{
				bool IsComplex = xmlnode.Name.Equals("EIC");
				foreach (XmlNode node in xmlnode.ChildNodes)
				{
					if (node.Name.StartsWith(@"GUID"))
					{
						AllItems.Add(new Guid(node.Name.Substring(4)));
						if (IsComplex)
							ComplexItems.Add(new Guid(node.Name.Substring(4)));
					}
				}
			}
		}
		public bool IsWelletec(Guid uid)
		{
			return AllItems.Contains(uid);
		}
		public bool IsWelletecComplex(Guid uid)
		{
			return ComplexItems.Contains(uid);
		}
	}
}
