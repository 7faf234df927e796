using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Контейнер установленных программ
    /// </summary>
    public class INSTALLED_PRODUCTS : TimeCollector, IConvertXml, IValidate
    {
        /// <summary>
        /// Список установленных программ
        /// </summary>
        public List<INSTALLED_PRODUCT> Items = new List<INSTALLED_PRODUCT>();

        /// <summary>
        /// Конструктор
        /// </summary>
        public INSTALLED_PRODUCTS() { }

        /// <summary>
        /// Возвращает перечень установленных программ рабочей станции
        /// </summary>
        /// <returns>Возвращает объект с перечнем установленных программ данного экземпляра</returns>
        public INSTALLED_PRODUCTS GetInstalledProducts()
        {
            try
            {
                // The timer starts inside the try block. If setup fails, EndTime - StartTime still
                // measures from this point.
                StartTime = DateTime.Now;

                // The product reference lists are created once and shared by every product, so
                // they are not rebuilt for each installation.
                WelletecProducts Products = new WelletecProducts();
                WelletecUpgradeProducts UpgradeProducts = new WelletecUpgradeProducts();

                // The query covers per-user and per-machine installations for all users: a null
                // product code means no filter, the user SID "s-1-1-0" means every user.
                foreach (ProductInstallation prod in ProductInstallation.GetProducts(null, "s-1-1-0", UserContexts.All))
                {
                    try
                    {
                        // GetProductInfo returns null for products that should be left out, and
                        // those are not added. An exception from one product is swallowed so the
                        // rest can still be enumerated.
                        var item = new INSTALLED_PRODUCT().GetProductInfo(prod, Products, UpgradeProducts);
                        if (item != null) Items.Add(item);
                    }
                    catch { }
                }

                EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                EndTime = DateTime.Now;
                // An enumeration failure keeps the products gathered so far and is logged as a
                // warning.
                ReportLogger.SendLogMessage($"{this.GetType().Name}, время: {(EndTime - StartTime).TotalSeconds} сек.: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            ReportLogger.SendLogMessage($"Собрано: установленные программы, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            return this;
        }

        /// <summary>
        /// Конвертирует объект в формат XML
        /// </summary>
        /// <param name="Xml">Экземпляр XML документа, для создания узлов</param>
        /// <returns>Возвращает узел</returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // The Count attribute and the optional timing node come before the product children.
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, "InstalledProgramms", null);

            var att = Xml.CreateAttribute("Count");
            att.InnerText = Items.Count.ToString();
            node.Attributes.Append(att);

            if (Report.GetTime) node.AppendChild(base.ToXml(Xml));

            foreach (INSTALLED_PRODUCT item in Items) node.AppendChild(item.ToXml(Xml));

            return node;
        }

        /// <summary>
        /// Конвертирует xml в объект
        /// </summary>
        /// <param name="Node">Узел из Xml</param>
        /// <returns>Возвращает объект</returns>
        public object FromXml(XmlNode Node)
        {
            INSTALLED_PRODUCTS info = new INSTALLED_PRODUCTS();

            foreach (XmlNode node in Node.ChildNodes)
            {
                // Only Programm children are read, so the timing node is ignored.
                if (node.Name == "Programm")
                {
                    try
                    {
                        INSTALLED_PRODUCT element = new INSTALLED_PRODUCT().FromXml(node) as INSTALLED_PRODUCT;
                        info.Items.Add(element);
                    }
                    catch (Exception ex)
                    {
                        // A product that fails to parse is logged and skipped, and the rest are
                        // still loaded.
                        ReportLogger.SendLogMessage(this.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n", MessageTypes.Warning);
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Переопределяет вывод информации для текущего экземпляра
        /// </summary>
        /// <returns>Возвращает информацию в формате строки</returns>
        public override string ToString()
        {
            return $"Установленных продуктов {Items.Count}";
        }

        /// <summary>
        /// Выполняет проверку соответствия свойств определению
        /// </summary>
        /// <returns>Возвращает объект с ошибками</returns>
        public WarningModel Validate()
        {
            ValidateAllProperties();

            var errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>(GetErrors());

            // Errors from each product are added after the container's own errors.
            foreach (INSTALLED_PRODUCT item in Items)
            {
                errors.AddRange(item.Validate().Errors);
            }

            return new WarningModel()
            {
                SectionName = "Программы",
                SectionParentName = "Окружение",
                Errors = errors
            };
        }

        /// <summary>
        /// Проверяет идентичность объекта.
        /// </summary>        
        public static bool operator ==(INSTALLED_PRODUCTS p1, INSTALLED_PRODUCTS p2)
        {
            if (p2 is null) return p1 is null;

            if (p1 is null) return p2 is null;

            // Product lists compare in order, so a reordered list counts as different.
            if (p1.Items.Count != p2.Items.Count) return false;

            for (int i = 0; i < p1.Items.Count; i++)
            {
                if (p1.Items[i] != p2.Items[i])
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Проверяет не идентичность объекта.
        /// </summary>        
        public static bool operator !=(INSTALLED_PRODUCTS p1, INSTALLED_PRODUCTS p2)
        {
            // Kept as the exact negation of ==, and the two must be changed together.
            if (p2 is null) return p1 is not null;

            if (p1 is null) return p2 is not null;

            if (p1.Items.Count != p2.Items.Count) return true;

            for (int i = 0; i < p1.Items.Count; i++)
            {
                if (p1.Items[i] != p2.Items[i])
                    return true;
            }

            return false;
        }
    }
}
