/*
 * Collects a fixed set of WELLETEC-related registry branches into RegistryKeyInfo entries and
 * groups them into per-application WelletecAppRegistry sections. It can also serialize, print,
 * validate and compare the result. GetRegistryInfo reads the registry once per instance and then
 * rebuilds the sections. FromXml takes the keys from a saved report instead and also rebuilds the
 * sections, so both paths end with RegistryKeys and WelletecAppRegistrySections set. Sections are
 * built from this instance's keys, so the key list must be filled before GetWelletecAppRegistry
 * runs; the read is timed through TimeCollector and logged through ReportLogger.
 */
using Welletec.GARVANEX.SystemDiagnostic;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Реестр.
    /// В конструкторе происходит получение информации по ветвям реестра.
    /// </summary>
    public class RegistryInfo : TimeCollector, IConvertXml, IValidate
    {
        /// <summary>
        /// Список компонентов реестра (Для однотипного отчета по классу CSystemInfo)
        /// </summary>
        public static Dictionary<string,string> RegistryComponents = new Dictionary<string, string>() { {"Все продукты","\\" }, { "Расчет режимов резания", "Cutting" }, { "Справочник Единицы измерения", "Measurement" }, { "ЛОЦМАН:PLM", "Loodsman" }, { "Нормирование материалов", "ModNorm" }, { "ПОЛИНОМ:MDM", "Polynom" }, { "САПР ТП ВЕРТИКАЛЬ", "Vertical" }, { "Нормирование трудозатрат", "WorkNorm" }, { "Универсальный технологический справочник", "UniRefer" }, { "Расчет режимов сварки", "Welding" }, { "Комплекс ЦОК 3.0", "GARVANEX3.0" } };
        /// <summary>
        /// Filled by GetRegistryInfo or FromXml and null on a bare constructed instance; ToXml,
        /// ToString, ToStringKeysOnly and Validate enumerate it, so one of the filling methods must
        /// run first.
        /// </summary>
        public List<RegistryKeyInfo> RegistryKeys { get; private set; }
        /// <summary>
        /// Replaced by a new list on every GetWelletecAppRegistry call; Validate enumerates it, so
        /// it must be set before validation.
        /// </summary>
        public List<WelletecAppRegistry> WelletecAppRegistrySections { get; set; }

        public RegistryInfo() { }

        /// <summary>
        /// Метод заполняет список ключей реестра 
        /// </summary>
        public RegistryInfo GetRegistryInfo()
        {
            // The registry is read only while RegistryKeys is null, so repeated calls reuse the
            // first result; if an exception stops the loop, the partly filled list is kept and is
            // not read again on later calls.
            if (RegistryKeys == null)
            {
                StartTime = DateTime.Now;
                try
                {
                    // Each branch becomes one entry in this order; the equality operators compare
                    // keys by index, so reordering branches changes which reports compare equal.
                    string[] RegistryBranch = new string[] {
                "HKEY_CURRENT_USER\\Software\\WELLETEC",
                "HKEY_CURRENT_USER\\Software\\Wow6432Node\\WELLETEC",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELLETEC",
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\WELLETEC",
                "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\lanmanworkstation\\parameters",
                "HKEY_CURRENT_USER\\Software\\WELLETEC\\PartLibInv\\Server\\Options"
                };

                    RegistryKeys = new List<RegistryKeyInfo>();
                    foreach (string BranchName in RegistryBranch)
                    {
                        // RegistryView.Default follows the bitness of the running process, which
                        // is why the Wow6432Node paths are listed as separate branches.
                        RegistryKeys.Add(new RegistryKeyInfo().GetRegistryKeyInfo(BranchName,
                            RegistryView.Default));
                    }
                    EndTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    // A failure is logged as a warning and ends collection, but EndTime is still
                    // set so the duration message below has both times.
                    ReportLogger.SendLogMessage(GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n",
                  MessageTypes.Warning);
                    EndTime = DateTime.Now;
                }
                // Logged at Debug level in seconds; for example, a read taking one and a half
                // seconds prints 1.5.
                ReportLogger.SendLogMessage(string.Format("Собрано: реестр, время: {0} сек.\r\n",
                                ((EndTime - StartTime).TotalSeconds)), MessageTypes.Debug);
            }
            // Runs on every call, including when cached keys were reused, so the sections are
            // always recreated from the current RegistryKeys.
            GetWelletecAppRegistry();
            return this;
        }

        /// <summary>
        /// Метод, который получает информацию по приложениям
        /// </summary>
        public void GetWelletecAppRegistry()
        {
            // Each entry pairs a display name with the registry paths that make up that
            // application; these names and paths are kept separately from RegistryComponents, so a
            // new application is added here.
            List<WelletecAppRegistry> registry = new List<WelletecAppRegistry>();
            registry.Add(new WelletecAppRegistry("Комплекс",
                                              new[] { "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELLETEC\\Complex",
                                            "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELLETEC\\ComplexServiceProfile",
                                            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\WELLETEC\\Complex",
                                            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\WELLETEC\\ComplexServiceProfile"}));
            registry.Add(new WelletecAppRegistry("Расчет режимов резания",
                                              new[] { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\WELLETEC\\CuttingRates" }));
            registry.Add(new WelletecAppRegistry("Справочник Единицы измерения",
                                              new[] { "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELLETEC\\Measurement" }));
            registry.Add(new WelletecAppRegistry("ЛОЦМАН:PLM",
                                              new[] {
                                                  "HKEY_CURRENT_USER\\Software\\WELLETEC\\Loodsman",
                                                  "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELLETEC\\Loodsman",
                                                  "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\WELLETEC\\Loodsman" }));
            registry.Add(new WelletecAppRegistry("Нормирование материалов",
                                              new[] { "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELLETEC\\Materials" }));
            registry.Add(new WelletecAppRegistry("ПОЛИНОМ:MDM",
                                              new[] { "HKEY_CURRENT_USER\\SOFTWARE\\WELLETEC\\Polynom" }));
            registry.Add(new WelletecAppRegistry("САПР ТП ВЕРТИКАЛЬ",
                                              new[] { "HKEY_CURRENT_USER\\Software\\WELLETEC\\Vertical",
                                            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\WELLETEC\\Vertical"
                                              }));

            registry.Add(new WelletecAppRegistry("Нормирование трудозатрат",
                                              new[] {
                                                  "HKEY_CURRENT_USER\\Software\\WELLETEC\\WorkNorm",
                                                  "HKEY_CURRENT_USER\\Software\\WELLETEC\\WorkNorm" }));
            registry.Add(new WelletecAppRegistry("Универсальный технологический справочник",
                                              new[] { "HKEY_CURRENT_USER\\Software\\WELLETEC\\UniRefer" }));
            registry.Add(new WelletecAppRegistry("Расчет режимов сварки",
                                              new[] { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\WELLETEC\\Welding" }));
            registry.Add(new WelletecAppRegistry("Библиотека стандартных изделий",
                                              new[] { "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELLETEC\\PartLib",
                                                     "HKEY_CURRENT_USER\\Software\\WELLETEC\\PartLibInv\\Server\\Options",
                                                     "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELLETEC\\PartLibInv"}));
            registry.Add(new WelletecAppRegistry("Комплекс ЦОК 3.0",
                                              new[] { "HKEY_LOCAL_MACHINE\\SOFTWARE\\WELLETEC\\GARVANEX3.0" }));
             
            // Any previous section list is discarded and replaced with the freshly built one.
            WelletecAppRegistrySections = registry;
            foreach (var section in WelletecAppRegistrySections)
            {
                // Each section is filled from this instance, so RegistryKeys must already be set;
                // with null keys, sections depend on how ExtractWelletecAppRegistry handles them.
                section.ExtractWelletecAppRegistry(this);
            }
        }

        ///<inheritdoc/>
        public XmlNode ToXml(XmlDocument Xml)
        {
            var RegistryNode = Xml.CreateNode(XmlNodeType.Element, "Registry", null);

            // ValueCount records how many key entries were written; FromXml does not read this
            // attribute back.
            var RegistryKeysCount = Xml.CreateAttribute("ValueCount");

            RegistryKeysCount.InnerText = RegistryKeys.Count.ToString();
            RegistryNode.Attributes.Append(RegistryKeysCount);
            // The timing child from TimeCollector is added only when Report.GetTime is set.
            if (Report.GetTime)
                RegistryNode.AppendChild(base.ToXml(Xml));

            foreach (var RegSect in RegistryKeys)
            {
                // Keys are written in list order, and FromXml reads them back in the same order,
                // which keeps index-based equality meaningful.
                RegistryNode.AppendChild(RegSect.ToXml(Xml));
            }
            return RegistryNode;
        }

        ///<inheritdoc/>
        public object FromXml(XmlNode Node)
        {
            // A fresh instance is built instead of filling this one, so the caller must use the
            // returned object.
            RegistryInfo Result = new RegistryInfo();
            Result.RegistryKeys = new List<RegistryKeyInfo>();
            foreach (XmlNode xmlKey in Node.ChildNodes)
            {
                try
                {
                    // Children named DebugTime are skipped rather than parsed as keys; a child
                    // whose parsing throws is dropped silently, so the result can hold fewer keys
                    // than the ValueCount attribute.
                    if (xmlKey.Name != "DebugTime") Result.RegistryKeys.Add(new RegistryKeyInfo().FromXml(xmlKey) as RegistryKeyInfo);
                }
                catch (Exception) { }
            }
            // Sections are not stored in the XML; they are rebuilt here from the loaded keys.
            Result.GetWelletecAppRegistry();
            return Result;
        }

        ///<inheritdoc/>
        public override string ToString()
        {
            // Each key's text is followed by a newline, so an empty key list yields an empty
            // string.
            StringBuilder text = new StringBuilder();
            foreach (var regKey in RegistryKeys)
            {
                text.Append((regKey).ToString() + "\n");
            }
            return text.ToString();
        }

        public string ToStringKeysOnly()
        {
            // Same layout as ToString, but each line uses the key's ToStringKeysOnly text.
            string text = "";
            foreach (var regKey in RegistryKeys)
            {
                text += regKey.ToStringKeysOnly() + "\n";

            }
            return text;
        }

        public WarningModel Validate()
        {
            // This object's own errors and those of its keys and sections all go into the model.
            ValidateAllProperties();
            // new List copies the errors from GetErrors, so appending key and section errors
            // leaves the original collection unchanged.
            List<System.ComponentModel.DataAnnotations.ValidationResult> subSectionErrors = new List<System.ComponentModel.DataAnnotations.ValidationResult>(GetErrors());
            foreach (RegistryKeyInfo regKey in RegistryKeys)
            {
                subSectionErrors.AddRange(regKey.Validate().Errors);
            }
            foreach (WelletecAppRegistry appSection in WelletecAppRegistrySections)
            {
                subSectionErrors.AddRange(appSection.Validate().Errors);
            }
            ValidateAllProperties();
            // The fixed section and parent names decide where these errors appear in the warning
            // report.
            return new WarningModel()
            {
                SectionName = "Реестр",
                SectionParentName = "Окружение",
                Errors = subSectionErrors
            };
        }
        /// <summary>
        /// Метод сравнения 2-х Реестров для сравнения текущего с фоновым
        /// </summary>
        public static bool operator ==(RegistryInfo r1, RegistryInfo r2)
        {
            // Two nulls are equal, and null never equals an instance; two instances are compared
            // by key count, then key by key using RegistryKeyInfo's != operator. If both
            // RegistryKeys are null, both counts are null and match, and i < null is false, so the
            // result is true; a null list against an empty one gives null != 0 and returns false.
            if (r2 is null)
            {
                return r1 is null;
            }
            if (r1 is null)
            {
                return r2 is null;
            }
            if (r1.RegistryKeys?.Count != r2.RegistryKeys?.Count)
            {
                return false;
            }
            for (int i = 0; i < r1.RegistryKeys?.Count; i++)
            {
                if (r1.RegistryKeys[i] != r2.RegistryKeys[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Метод сравнения 2-х Реестров для сравнения текущего с фоновым
        /// </summary>
        public static bool operator !=(RegistryInfo r1, RegistryInfo r2)
        {
            // Mirrors == branch for branch with each result inverted, so r1 != r2 always equals
            // !(r1 == r2).
            if (r2 is null)
            {
                return r1 is object;
            }

            if (r1 is null)
            {
                return r2 is object;
            }
            if (r1.RegistryKeys?.Count != r2.RegistryKeys?.Count)
            {
                return true;
            }
            for (int i = 0; i < r1.RegistryKeys?.Count; i++)
            {
                if (r1.RegistryKeys[i] != r2.RegistryKeys[i])
                {
                    return true;
                }
            }
            return false;
        }

     
    }
}
