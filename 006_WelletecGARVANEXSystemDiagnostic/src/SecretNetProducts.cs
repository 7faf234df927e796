using System;
using System.Collections.Generic;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{

    /// <summary>
    /// Upgrade codes of the third-party security product, loaded from an embedded XML resource.
    /// </summary>
    public class SecretNetProducts
    {
        /// <summary>
        /// Массив актуальных к данному моменту UpgradeCode
        /// </summary>
        public HashSet<Guid> UpgradeCodes = new HashSet<Guid>();
        /// <summary>
        /// Конструктор класса - создание списка актуальных UpgradeCodes
        /// </summary>
        public SecretNetProducts()
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(Properties.Resources.Welletec_Codes_SecretNet);
            // As with the product list, ChildNodes[1] expects a declaration before the root
            // element, and each "GUID…" element must have an "UpgradeCode" attribute or the
            // constructor throws.
            foreach (XmlNode group in xml.ChildNodes[1].ChildNodes)
            {
                foreach (XmlNode item in group.ChildNodes)
                {
                    if (item.Name.StartsWith("GUID"))
                    {
                        UpgradeCodes.Add(new Guid(item.Attributes["UpgradeCode"].InnerText));
                    }
                }
            }

        }
        /// <summary>
        /// Проверка, является ли UpgradeCode именно Secret Net
        /// </summary>
        /// <param name="uid">UpgradeCode</param>
        public bool IsSecretNet(Guid uid)
        {
            // Compares an upgrade code directly, unlike the vendor checks, which map a product
            // code to its upgrade code first.
            return UpgradeCodes.Contains(uid);
        }
    }
}
