/*
 * Collects details of one Windows Installer product on the local machine and round-trips them
 * through XML snapshots. GetProductInfo reads the installer session data, the product's cached
 * local MSI package and, for bundle-type products, the Uninstall registry key. From these it fills
 * the properties, a sorted patch list and a feature tree that ReorganizeFeatures builds. ToXml
 * writes a "Programm" element that FromXml parses back into a new instance, so the InstallDate
 * text format is shared between the two. Validate merges this object's validation errors with
 * those of its patches and features, and the equality operators compare the stored fields.
 */
using Welletec.GARVANEX.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Package;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic {
	public class INSTALLED_PRODUCT : ObservableValidator, IConvertXml, IValidate {
		/// <summary>
		/// PRODUCTCODE в терминах ОС Windows 
		/// </summary>
		public Guid ProductCode { get; set; }

		/// <summary>
		/// UPGRADECODE в терминах ОС WINDOWS 
		/// </summary>
		[IsSecretNet]
		public Guid UpgradeCode { get; set; }

		/// <summary>
		/// PACKAGECODE в терминах ОС Windows 
		/// </summary>
		public Guid PackageCode { get; set; }

		/// <summary>
		/// Название приложение 
		/// </summary>
		public string ProductName { get; set; }
		/// <summary>
		/// Выерия приложения 
		/// </summary>
		public VersionInfo ProductVersion { get; set; }
		/// <summary>
		/// Признак разрядности приложения
		/// </summary>
		public bool IsX64 { get; set; }
		/// <summary>
		/// Дата установки
		/// </summary>
		public DateTime InstallDate { get; set; }
		/// <summary>
		/// ID (LCID) языка
		/// </summary>
		public int Language { get; set; }
		/// <summary>
		/// Место установки 
		/// </summary>
		public string InstallLocation { get; set; }
		/// <summary>
		/// Источник установки 
		/// </summary>
		public string InstallSource { get; set; }
		/// <summary>
		/// Локальный пакет установки 
		/// </summary>
		public string LocalPackage { get; set; }

		/// <summary>
		/// Признак продукта SELTERIA
		/// </summary>
		public bool IsWelletecProduct { get; set; }

		/// <summary>
		/// Признак комплект SELTERIA
		/// </summary>
		public bool IsWelletecComplexProduct { get; set; }

		/// <summary>
		/// Account name resolved from the installing user's SID, or empty when the installation has
		/// no SID; if resolution throws, the value is left as it was.
		/// </summary>
		public string ManagedBy { get; set; }

		/// <summary>
		/// Список патчей для продукта
		/// </summary>
		public INSTALLED_PATCHES Patches { get; set; }

		/// <summary>
		/// Список компонентов для продукта 
		/// </summary>
		public INSTALLED_FEATURES Features { get; set; }

		/// <summary>
		/// Инициализация свойств объекта
		/// </summary>
		/// <param name="product">Объект продукта, установленного на локальной машине</param>
		/// <param name="welletecProducts">Собъект, содержащий в себе список продуктов SELTERIA</param>
		/// <returns>Сам объект</returns>
		public INSTALLED_PRODUCT GetProductInfo(ProductInstallation product, WelletecProducts welletecProducts, WelletecUpgradeProducts upgradeProducts) {
			// Each Guid is parsed in its own try, so a malformed code blanks only that field to
			// Guid.Empty and logs a warning instead of stopping the read.
			try {
				ProductCode = string.IsNullOrEmpty(product.ProductCode) ? Guid.Empty : new Guid(product.ProductCode);
			} catch (Exception ex) {
				ProductCode = Guid.Empty;
				ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
			}

			// Without a cached local package neither the MSI tables nor the summary info can be
			// read, so the caller gets null; ProductCode, already set on this instance, stays
			// there.
			if (string.IsNullOrEmpty(product.LocalPackage)) {
				return null; //MSI database was unavailable
			}

			var isWelletec = false;
			var isWelletecComplex = false;
			// The cached package is opened read-only and disposed at the end of the block; a
			// second read-only handle is opened later for the Feature table.
			using (var pkg = new InstallPackage(product.LocalPackage, DatabaseOpenMode.ReadOnly)) {
				try {
					UpgradeCode = string.IsNullOrEmpty(pkg.Property["UpgradeCode"]) ? Guid.Empty : new Guid(pkg.Property["UpgradeCode"]);
					// The vendor flag is true when the summary Author contains either marker
					// anywhere, compared case-insensitively, while the bundle flag tests the
					// product name instead. If this try throws, any flag not yet assigned keeps
					// false and UpgradeCode is reset.
					isWelletec = pkg.SummaryInfo.Author.IndexOf("SELTERIA", StringComparison.InvariantCultureIgnoreCase) >= 0
						|| pkg.SummaryInfo.Author.IndexOf("WELLETEC", StringComparison.InvariantCultureIgnoreCase) >= 0;
					isWelletecComplex = product.ProductName.IndexOf("КОМПЛЕКС РЕШЕНИЙ SELTERIA", StringComparison.InvariantCultureIgnoreCase) >= 0;
				} catch (Exception ex) {
					UpgradeCode = Guid.Empty;
					ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
				}
				// The summary Template starts with the platform, so "x64;1033" gives true and
				// "Intel;1033" gives false, since only the substring "64" is tested.
				IsX64 = pkg.SummaryInfo.Template.Contains("64");
			}

			try {
				PackageCode = string.IsNullOrEmpty(product.AdvertisedPackageCode) ? Guid.Empty : new Guid(product.AdvertisedPackageCode);
			} catch (Exception ex) {
				PackageCode = Guid.Empty;
				ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
			}

			try {
				// Translating a SID to an NTAccount throws when the account can't be resolved; the
				// empty catch keeps that from stopping the scan.
				ManagedBy = !string.IsNullOrEmpty(product.UserSid) ? new System.Security.Principal.SecurityIdentifier(product.UserSid).Translate(typeof(System.Security.Principal.NTAccount)).ToString() : "";
			} catch {
			}

			// A missing name becomes a fixed placeholder; the registry lookups below match subkeys
			// against this ProductName.
			ProductName = string.IsNullOrEmpty(product.ProductName) ? "Без имени" : product.ProductName;
			ProductVersion = product.ProductVersion == null ? new VersionInfo(0, 0, 0, 0) : new VersionInfo(product.ProductVersion.ToString());
			InstallDate = product.InstallDate;
			InstallDate = InstallDate.JustDateTime();

			// An empty AdvertisedLanguage gives 0; any other text goes through Convert.ToInt32
			// outside a try, so non-numeric text throws out of GetProductInfo.
			Language = string.IsNullOrEmpty(product.AdvertisedLanguage) ? 0 : Convert.ToInt32(product.AdvertisedLanguage);
			InstallLocation = product.InstallLocation;
			InstallSource = product.InstallSource;
			LocalPackage = product.LocalPackage;
			IsWelletecProduct = isWelletec;
			IsWelletecComplexProduct = isWelletecComplex;
			Patches = new INSTALLED_PATCHES();
			// For bundle-type products, service packs are found as Uninstall entries in HKLM under
			// the same 32- or 64-bit registry view as the product. Example: for a product named
			// "P", a subkey "P.SP1" whose ParentKeyName value is exactly "P" produces one patch
			// entry.
			if (welletecProducts.IsWelletecComplex(ProductCode)) {
				using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, IsX64 ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32))
				//Make Registry keyUninstall 
				using (var hk = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
				//For all SubKeys  
				foreach (string sbKeyName in hk.GetSubKeyNames()) {
					if (sbKeyName.StartsWith(ProductName + ".SP")) {
						object parentKeyName;
						using (var sbKey = hk.OpenSubKey(sbKeyName)) parentKeyName = sbKey.GetValue("ParentKeyName");
						if (parentKeyName != null) {
							if (ProductName.Equals(parentKeyName.ToString())) {
								// Only the first matching subkey becomes an entry. It takes the
								// product's install date and local package, an empty PatchCode and
								// the Applied state, since the registry entry carries none of the
								// MSI patch data.
								using (var rkey = hk.OpenSubKey(sbKeyName))
									Patches.Items.Add(new INSTALLED_PATCH { DisplayName = rkey.GetValue("DisplayName").ToString(), InstallDate = InstallDate.JustDateTime(), IsObsoleted = false, IsSuperseded = false, LocalPackage = LocalPackage, PatchCode = Guid.Empty, State = PatchStates.Applied });
								break;
							}
						}
					}
				}
			}
			//Search patches for current product
			foreach (var patch in PatchInstallation.GetPatches(null, product.ProductCode, "s-1-1-0", UserContexts.All, PatchStates.All)) {
				// Decides whether the current MSI patch is added to Patches.
				var isParentWelletec = false;
				// The registry test doesn't depend on the current patch. For a bundle product it
				// passes for every patch when some Uninstall subkey starting with ProductName plus
				// a dot names ProductName as its ParentKeyName, and fails for every patch
				// otherwise.
				if (welletecProducts.IsWelletecComplex(ProductCode)) {
					using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, IsX64 ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32))
					//Make Registry keyUninstall 
					using (var hk = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
					//For all SubKeys 
					foreach (string sbKeyName in hk.GetSubKeyNames()) {
						if (sbKeyName.StartsWith(ProductName + ".")) {
							object parentKeyName;
							using (var sbKey = hk.OpenSubKey(sbKeyName)) parentKeyName = sbKey.GetValue("ParentKeyName");
							if (parentKeyName != null) {
								if (ProductName.Equals(parentKeyName.ToString())) {
									isParentWelletec = true;
									break;
								}
							}
						}
					}
				} else {
					// Products outside the bundle list keep every patch the installer reports.
					isParentWelletec = true;
				}
				if (isParentWelletec) {
					Guid patchGuid;

					try {
						// An unparsable PatchCode is logged and stored as Guid.Empty, the same
						// value the registry-derived entries carry.
						patchGuid = new Guid(patch.PatchCode);
					} catch (Exception ex) {
						patchGuid = Guid.Empty;
						ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
					}

					Patches.Items.Add(new INSTALLED_PATCH {
						DisplayName = patch.DisplayName,
						InstallDate = patch.InstallDate.JustDateTime(),
						IsObsoleted = patch.IsObsoleted,
						IsSuperseded = patch.IsSuperseded,
						LocalPackage = patch.LocalPackage,
						PatchCode = patchGuid,
						State = patch.State
					});
				}
			}

			// Registry-derived and MSI patches are sorted together by DisplayName, so repeated
			// scans of the same patches give the same order.
			Patches.Items = Patches.Items.OrderBy(c => c.DisplayName).ToList();

			Features = new INSTALLED_FEATURES();
			using (var pkgFeatures = new InstallPackage(product.LocalPackage, DatabaseOpenMode.ReadOnly)) {
				// Only features with a positive Display column are read, in the package's own
				// display order, so hidden features never reach Features.
				var sql = "SELECT `Title`,`Feature`,`Feature_Parent` FROM `Feature` WHERE `Display` > 0 ORDER BY `Display`";
				var view = pkgFeatures.OpenView(sql);
				view.Execute();
				var rec = view.Fetch();
				while (rec != null) {
					// Record fields are 1-based in SELECT order: 1 is Title, 2 is Feature, 3 is
					// Feature_Parent. A feature without a title shows its Feature key instead.
					INSTALLED_FEATURE f = new() {
						Name = rec.GetString(2),
						ParentName = string.IsNullOrEmpty(rec.GetString(3)) ? "" : rec.GetString(3),
						Parent = string.IsNullOrEmpty(rec.GetString(3)) ? this : null,
						Display = string.IsNullOrEmpty(rec.GetString(1)) ? rec.GetString(2) : rec.GetString(1)
					};

					// State comes from the installed feature with the same name. If none matches,
					// the default State stays; if several match, the last one wins.
					foreach (var feature in product.Features) {
						if (feature.FeatureName.Equals(f.Name)) f.State = feature.State;
					}

					// For bundle products the top level is trimmed: COMPLEX_ROOT is kept and
					// relabelled, COMMON is kept, and any other feature is kept only when it has a
					// parent. Example: a parentless "X" is dropped, while "Y" under COMPLEX_ROOT
					// stays.
					if (IsWelletecComplexProduct) {
						if (f.Name.Equals("COMPLEX_ROOT")) {
							f.Display = "Компоненты";
							Features.Items.Add(f);
						} else {
							if (f.Name.Equals("COMMON"))
								Features.Items.Add(f);
							else {
								if (!string.IsNullOrEmpty(rec.GetString(3))) Features.Items.Add(f);
							}
						}
					} else Features.Items.Add(f);
					// Each record is closed before the next Fetch; Fetch returns null after the
					// last row, which ends the loop.
					rec.Close();
					rec = view.Fetch();
				}
				view.Close();

				// Runs after every row is collected, because nesting needs each parent and its
				// children present in Features.Items.
				ReorganizeFeatures();
			}
			return this;
		}

		/// <summary>
		/// Turns the flat, display-sorted list into a tree. Each feature takes the features whose
		/// ParentName matches its Name, ignoring case, and those children then leave the top level.
		/// The foreach walks the sorted list captured at its start even though Features.Items is
		/// replaced inside, so deeper levels are still reached. Example: A (root), B (parent A), C
		/// (parent B). A takes B, and B leaves the top list; B is still visited, takes C, and C
		/// leaves too. The result is A &gt; B &gt; C with only A on top.
		/// </summary>
		private void ReorganizeFeatures() {
			try {
				Features.Items = new List<INSTALLED_FEATURE>(Features.Items.OrderBy(c => c.Display));
				foreach (INSTALLED_FEATURE feature in Features.Items) {
					// Children are searched in the current top-level list, so a feature already
					// moved under a parent can't be taken a second time.
					var children = new List<INSTALLED_FEATURE>(Features.Items.Where(c => c.ParentName.Equals(feature.Name, StringComparison.OrdinalIgnoreCase)));
					feature.Children.AddRange(children);
					if (children.Count > 0) {
						string parentName = children.FirstOrDefault().ParentName;
						// Removes by the children's ParentName, which equals the current feature's
						// Name ignoring case, rather than by object identity.
						Features.Items = new List<INSTALLED_FEATURE>(Features.Items.Where(c => !c.ParentName.Equals(parentName, StringComparison.OrdinalIgnoreCase)));
					}
				}
			} catch (Exception ex) {
				// A failure is logged as an error and leaves Features.Items as far as the nesting
				// got.
				ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Error);
			}
		}

		public System.Xml.XmlNode ToXml(System.Xml.XmlDocument Xml) {
			// Element and attribute names written here must match the names FromXml looks up,
			// since it finds every field by name.
			System.Xml.XmlNode node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "Programm", null);

			System.Xml.XmlNode _node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "ProductCode", null);
			_node.InnerText = ProductCode.ToString();
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "UpgradeCode", null);
			_node.InnerText = UpgradeCode.ToString();
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "PackageCode", null);
			_node.InnerText = PackageCode.ToString();
			node.AppendChild(_node);

			// Name and Version are attributes rather than child elements, and FromXml reads them
			// from Node.Attributes.
			System.Xml.XmlAttribute attr = Xml.CreateAttribute("Name"); attr.InnerText = ProductName; node.Attributes.Append(attr);
			attr = Xml.CreateAttribute("Version"); attr.InnerText = ProductVersion.ToString(); node.Attributes.Append(attr);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "IsX64", null);
			_node.InnerText = IsX64.ToString();
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "InstallDate", null);
			// FromXml splits this day-month-year text on the space, dots and colons, so the two
			// must change together.
			_node.InnerText = InstallDate.ToString("dd.MM.yyyy HH:mm:ss");
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "Language", null);
			_node.InnerText = Language.ToString();
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "InstallLocation", null);
			_node.InnerText = InstallLocation;
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "InstallSource", null);
			_node.InnerText = InstallSource;
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "IsWelletecProduct", null);
			_node.InnerText = IsWelletecProduct.ToString();
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "IsWelletecComplexProduct", null);
			_node.InnerText = IsWelletecComplexProduct.ToString();
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "LocalPackage", null);
			_node.InnerText = LocalPackage;
			node.AppendChild(_node);

			_node = Xml.CreateNode(System.Xml.XmlNodeType.Element, "ManagedBy", null);
			_node.InnerText = ManagedBy;
			// Empty patch and feature lists are left out, and FromXml treats a missing Patches or
			// Features element as empty. ManagedBy is appended after them, and because FromXml
			// looks children up by name, the order doesn't affect reading.
			if (Patches.Items.Count > 0) {
				node.AppendChild(Patches.ToXml(Xml));
			}
			if (Features.Items.Count > 0) {
				node.AppendChild(Features.ToXml(Xml));
			}

			node.AppendChild(_node);

			return node;
		}

		public object FromXml(System.Xml.XmlNode Node) {
			// Builds and returns a new instance; the instance FromXml is called on is left
			// unchanged.
			INSTALLED_PRODUCT uniqueProgramm = new() {
				Patches = new INSTALLED_PATCHES(),
				Features = new INSTALLED_FEATURES()
			};

			// Both queries are lazy and enumerate the node's children again on every First or
			// Count call.
			var xmlNodeList = from XmlNode xmlNode in Node.ChildNodes select xmlNode;
			var xmlAttributes = from XmlAttribute xmlAttribute in Node.Attributes select xmlAttribute;
			// Used only by the vendor-flag fallbacks below.
			WelletecProducts welletecProducts = new();

			//ProductCode
			try {
				// Only the three Guid reads fall back to Guid.Empty with a warning. The later
				// lookups for Name, Version, IsX64, InstallDate, Language, InstallLocation,
				// InstallSource, LocalPackage and ManagedBy use First and parse directly, so a
				// missing or malformed entry throws out of FromXml.
				uniqueProgramm.ProductCode = new Guid(xmlNodeList.First(c => c.Name == "ProductCode").InnerText);
			} catch (Exception ex) {
				ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
				uniqueProgramm.ProductCode = Guid.Empty;
			}

			//UpgradeCode
			try {
				uniqueProgramm.UpgradeCode = new Guid(xmlNodeList.First(c => c.Name == "UpgradeCode").InnerText);
			} catch (Exception ex) {
				ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
				uniqueProgramm.UpgradeCode = Guid.Empty;
			}

			//PackageCode
			try {
				uniqueProgramm.PackageCode = new Guid(xmlNodeList.First(c => c.Name == "PackageCode").InnerText);
			} catch (Exception ex) {
				ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
				uniqueProgramm.PackageCode = Guid.Empty;
			}

			//ProductName
			uniqueProgramm.ProductName = xmlAttributes.First(c => c.Name == "Name").InnerText;
			//Version
			uniqueProgramm.ProductVersion = new VersionInfo(xmlAttributes.First(c => c.Name == "Version").InnerText);
			//IsX64
			uniqueProgramm.IsX64 = bool.Parse(xmlNodeList.First(c => c.Name == "IsX64").InnerText);

			//InstallDate
			var InstallDate = xmlNodeList.First(c => c.Name == "InstallDate").InnerText.Split(new char[] { ' ' });
			// The part before the space holds day, month and year split by dots, and the part
			// after holds hours, minutes and seconds split by colons. The DateTime constructor
			// takes year first, so index 2 of the date part is the year and index 0 the day.
			var InstallDateOnly = InstallDate[0].Split(new char[] { '.' });
			var InstallTimeOnly = InstallDate[1].Split(new char[] { ':' });
			uniqueProgramm.InstallDate = new DateTime(int.Parse(InstallDateOnly[2]), int.Parse(InstallDateOnly[1]), int.Parse(InstallDateOnly[0]), int.Parse(InstallTimeOnly[0]), int.Parse(InstallTimeOnly[1]), int.Parse(InstallTimeOnly[2]));
			//Language
			uniqueProgramm.Language = int.Parse(xmlNodeList.First(c => c.Name == "Language").InnerText);
			//InstallLocation
			uniqueProgramm.InstallLocation = xmlNodeList.First(c => c.Name == "InstallLocation").InnerText;
			//InstallSource
			uniqueProgramm.InstallSource = xmlNodeList.First(c => c.Name == "InstallSource").InnerText;
			//LocalPackage
			uniqueProgramm.LocalPackage = xmlNodeList.First(c => c.Name == "LocalPackage").InnerText;
			//ManagedBy
			uniqueProgramm.ManagedBy = xmlNodeList.First(c => c.Name == "ManagedBy").InnerText;
			// Snapshots without the vendor flags are filled in from the WelletecProducts list by
			// ProductCode instead of the package author.
			if (xmlNodeList.Count(c => c.Name == "IsWelletecProduct") != 0) {
				uniqueProgramm.IsWelletecProduct = bool.Parse(xmlNodeList.First(c => c.Name == "IsWelletecProduct").InnerText);
			} else {
				uniqueProgramm.IsWelletecProduct = welletecProducts.IsWelletec(uniqueProgramm.ProductCode);
			}
			if (xmlNodeList.Count(c => c.Name == "IsWelletecComplexProduct") != 0) {
				uniqueProgramm.IsWelletecComplexProduct = bool.Parse(xmlNodeList.First(c => c.Name == "IsWelletecComplexProduct").InnerText);
			} else {
				uniqueProgramm.IsWelletecComplexProduct = welletecProducts.IsWelletecComplex(uniqueProgramm.ProductCode);
			}
			// Each patch node is parsed on its own, so one bad entry is logged and skipped while
			// the rest still load.
			if (xmlNodeList.Count(c => c.Name == "Patches") != 0) {
				foreach (XmlNode pNode in xmlNodeList.First(c => c.Name == "Patches").ChildNodes) {
					try {
						uniqueProgramm.Patches.Items.Add(new INSTALLED_PATCH().FromXml(pNode) as INSTALLED_PATCH);
					} catch (Exception ex) {
						ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
					}
				}
			}
			// Features are added in stored order; ReorganizeFeatures isn't run on this path.
			if (xmlNodeList.Count(c => c.Name == "Features") != 0) {
				foreach (XmlNode fNode in xmlNodeList.First(c => c.Name == "Features").ChildNodes) {
					try {
						uniqueProgramm.Features.Items.Add(new INSTALLED_FEATURE().FromXml(fNode) as INSTALLED_FEATURE);
					} catch (Exception ex) {
						ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
					}
				}
			}
			return uniqueProgramm;
		}

		public override string ToString() {
			// Gives the name, then the product code in parentheses, then ProductVersion.Version
			// after a dash.
			return string.Format("{0} ({1}) - {2}", ProductName, ProductCode, ProductVersion.Version);
		}

		public WarningModel Validate() {
			// ValidateAllProperties runs first so that GetErrors returns current results; Patches
			// and Features must be non-null, which GetProductInfo and FromXml both ensure.
			ValidateAllProperties();

			var errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>(GetErrors());

			errors.AddRange(Patches.Validate().Errors);
			errors.AddRange(Features.Validate().Errors);

			return new WarningModel() {
				SectionName = "Программы",
				SectionParentName = "Окружение",
				Errors = errors
			};
		}



		/// <summary>
		/// Two nulls are equal, and a null never equals an instance. Otherwise every stored field
		/// must match, with Patches and Features compared through their own == operators.
		/// </summary>
		public static bool operator ==(INSTALLED_PRODUCT p1, INSTALLED_PRODUCT p2) {
			if ((object)p2 == null)
				return (object)p1 == null;
			else if ((object)p1 == null)
				return (object)p2 == null;

			// eqv feeds only the debug output; the returned value is computed again below.
			bool eqv = p1.ProductCode == p2.ProductCode
				&& p1.UpgradeCode == p2.UpgradeCode
				&& p1.PackageCode == p2.PackageCode
				&& p1.ProductName == p2.ProductName
				&& p1.ProductVersion.IsEquals(p2.ProductVersion)
				&& p1.IsX64 == p2.IsX64
				&& p1.InstallDate == p2.InstallDate
				&& p1.Language == p2.Language
				&& p1.InstallLocation == p2.InstallLocation
				&& p1.InstallSource == p2.InstallSource
				&& p1.LocalPackage == p2.LocalPackage
				&& p1.ManagedBy == p2.ManagedBy
				&& p1.IsWelletecProduct == p2.IsWelletecProduct
				&& p1.Patches == p2.Patches
				&& p1.Features == p2.Features;

			// The eqv check omits IsWelletecComplexProduct, so the debug message can stay silent
			// while the result is false.
			if (!eqv)
				Debug.WriteLine("no eqv");


			// The result also requires IsWelletecComplexProduct to match, and && stops at the
			// first field that differs.
			return p1.ProductCode == p2.ProductCode
					&& p1.UpgradeCode == p2.UpgradeCode
					&& p1.PackageCode == p2.PackageCode
					&& p1.ProductName == p2.ProductName
					&& p1.ProductVersion.IsEquals(p2.ProductVersion)
					&& p1.IsX64 == p2.IsX64
					&& p1.InstallDate == p2.InstallDate
					&& p1.Language == p2.Language
					&& p1.InstallLocation == p2.InstallLocation
					&& p1.InstallSource == p2.InstallSource
					&& p1.LocalPackage == p2.LocalPackage
					&& p1.ManagedBy == p2.ManagedBy
					&& p1.IsWelletecProduct == p2.IsWelletecProduct
					&& p1.IsWelletecComplexProduct == p2.IsWelletecComplexProduct
					&& p1.Patches == p2.Patches
					&& p1.Features == p2.Features;
		}

		/// <summary>
		/// Mirrors ==: two nulls aren't different, null against an instance is, and otherwise any
		/// differing field, IsWelletecComplexProduct included, makes the result true.
		/// </summary>
		public static bool operator !=(INSTALLED_PRODUCT p1, INSTALLED_PRODUCT p2) {
			if ((object)p2 == null)
				return (object)p1 != null;
			else if ((object)p1 == null)
				return (object)p2 != null;

			bool eqv = p1.ProductCode == p2.ProductCode
				&& p1.UpgradeCode == p2.UpgradeCode
				&& p1.PackageCode == p2.PackageCode
				&& p1.ProductName == p2.ProductName
				&& p1.ProductVersion.IsEquals(p2.ProductVersion)
				&& p1.IsX64 == p2.IsX64
				&& p1.InstallDate == p2.InstallDate
				&& p1.Language == p2.Language
				&& p1.InstallLocation == p2.InstallLocation
				&& p1.InstallSource == p2.InstallSource
				&& p1.LocalPackage == p2.LocalPackage
				&& p1.ManagedBy == p2.ManagedBy
				&& p1.IsWelletecProduct == p2.IsWelletecProduct
				&& p1.Patches == p2.Patches
				&& p1.Features == p2.Features;

			// As in ==, eqv leaves out IsWelletecComplexProduct, so the debug line reflects only
			// the other fields.
			if (!eqv)
				Debug.WriteLine("no eqv");

			return p1.ProductCode != p2.ProductCode
					|| p1.UpgradeCode != p2.UpgradeCode
					|| p1.PackageCode != p2.PackageCode
					|| p1.ProductName != p2.ProductName
					|| !p1.ProductVersion.IsEquals(p2.ProductVersion)
					|| p1.IsX64 != p2.IsX64
					|| p1.InstallDate != p2.InstallDate
					|| p1.Language != p2.Language
					|| p1.InstallLocation != p2.InstallLocation
					|| p1.InstallSource != p2.InstallSource
					|| p1.LocalPackage != p2.LocalPackage
					|| p1.ManagedBy != p2.ManagedBy
					|| p1.IsWelletecProduct != p2.IsWelletecProduct
					|| p1.IsWelletecComplexProduct != p2.IsWelletecComplexProduct
					|| p1.Patches != p2.Patches
					|| p1.Features != p2.Features;
		}
	}
}
