/*
 * Decides whether an installed Windows Installer product belongs to a listed product family by
 * linking its product code to an upgrade code. The constructor reads the Installer UpgradeCodes
 * registry key, in the registry view matching the OS bitness, into a map from each upgrade code to
 * the product codes listed under it. It then loads upgrade codes from an XML resource into
 * AllItems; those in the group named EIC also go into ComplexItems. The two lookup methods find a
 * product code's upgrade code in the map and test it against one of these sets.
 */
using Welletec.GARVANEX.SystemDiagnostic.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static System.Environment;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class WelletecUpgradeProducts
    {
        public HashSet<Guid> AllItems = new HashSet<Guid>();
        public HashSet<Guid> ComplexItems = new HashSet<Guid>();
        private readonly Dictionary<Guid, Guid[]> registryCodes = new Dictionary<Guid, Guid[]>();
        /// <summary>
        /// Lengths of the hex runs that Installer stores reversed in the registry's packed GUID
        /// form: 8, 4 and 4 for the first three groups, then eight bytes of two digits each, 32
        /// digits in all.
        /// </summary>
        private static readonly int[] GuidRegistryFormatPattern = { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };

        /// <summary>
        /// Конструктор класса - чтение UpgradeCodes из реестра и списка продуктов из ресурсов
        /// </summary>
        public WelletecUpgradeProducts()
        {
            using (Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32))
            {
                using (Microsoft.Win32.RegistryKey key = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes"))
                {
                    // When the key is missing, nothing is loaded, not even the resource list, so
                    // both sets stay empty and every lookup returns false.
                    if (key != null)
                    {
                        foreach (string subKeyName in key.GetSubKeyNames())
                        {
                            using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    // Each subkey name is an upgrade code, and each value name
                                    // under it is taken as a product code. Any name that is not 32
                                    // characters makes ConvertFromRegistryFormat throw, which
                                    // fails the constructor.
                                    registryCodes.Add(ConvertFromRegistryFormat(subKeyName), subKey.GetValueNames().Select(c => ConvertFromRegistryFormat(c)).ToArray());
                                }
                            }
                        }
                        XmlDocument xml = new XmlDocument();
                        xml.LoadXml(Properties.Resources.Welletec_UpgradeCodes);
                        foreach (XmlNode group in xml.ChildNodes[1].ChildNodes)
                        {
                            bool isComplex = group.Name.Equals("EIC");
                            foreach (XmlNode item in group.ChildNodes)
                            {
                                if (item.Name.StartsWith("GUID"))
                                {
                                    _ = AllItems.Add(new Guid(item.Attributes["Guid"].InnerText));
                                    if (isComplex) { _ = ComplexItems.Add(new Guid(item.Attributes["Guid"].InnerText)); }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a packed 32-digit registry code into a Guid by reversing each run in
        /// GuidRegistryFormatPattern. For example, a name starting ABCDEFGH yields a GUID starting
        /// HGFEDCBA, and a trailing byte 12 becomes 21.
        /// </summary>
        private Guid ConvertFromRegistryFormat(string upgradeCode)
        {
            if (upgradeCode == null || upgradeCode.Length != 32)
                throw new FormatException("Product code was in an invalid format");

            upgradeCode = Reverse(upgradeCode, GuidRegistryFormatPattern);
            // Guid.Parse accepts the 32 hex digits without dashes.
            return Guid.Parse(upgradeCode);
        }

        private string Reverse(object value, params int[] pattern)
        {
            string data = value.ToString().Replace("-", "");
            var result = new System.Text.StringBuilder();
            int currentIndex = 0;
            foreach (int patternFragment in pattern)
            {
                result.Append(new string(data.Substring(currentIndex, patternFragment).Reverse().ToArray()));
                currentIndex += patternFragment;
            }

            return result.ToString();
        }

        /// <summary>
        /// Takes a product code and looks up which upgrade code lists it; a code that no upgrade
        /// code lists gives Guid.Empty, which is on no list, so the answer is false.
        /// </summary>
        public bool IsWelletec(Guid uid)
        {
            Guid upgradeCode = registryCodes.FirstOrDefault(c => c.Value.Any(x => x.Equals(uid))).Key;
            return AllItems.Contains(upgradeCode);
        }
        /// <summary>
        /// Same lookup as IsWelletec, but checked against the complex set; an unknown code gives
        /// false the same way.
        /// </summary>
        public bool IsWelletecComplex(Guid uid)
        {
            // Contains here checks the same thing as Any with Equals in IsWelletec: whether the
            // product code appears under that upgrade code.
            Guid upgradeCode = registryCodes.FirstOrDefault(c => c.Value.Contains(uid)).Key;
            return ComplexItems.Contains(upgradeCode);
        }
    }
}
