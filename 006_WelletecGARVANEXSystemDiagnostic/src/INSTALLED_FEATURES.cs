using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Контейнер информации об установленных компонентах
    /// </summary>
    public class INSTALLED_FEATURES : ObservableValidator, IConvertXml, IValidate
    {
        /// <summary>
        /// Список установленных компонентов
        /// </summary>
        public List<INSTALLED_FEATURE> Items = new List<INSTALLED_FEATURE>();

        /// <summary>
        /// Конструктор
        /// </summary>
        public INSTALLED_FEATURES() { }

        /// <summary>
        /// Конвертирует объект в формат XML
        /// </summary>
        /// <param name="Xml">Экземпляр XML документа, для создания узлов</param>
        /// <returns>Возвращает узел</returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // Items are written without a Count attribute or a timing node, so FromXml reads back
            // every child node.
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, "Features", null);

            foreach (var element in Items)
                node.AppendChild(element.ToXml(Xml));

            return node;
        }

        /// <summary>
        /// Конвертирует xml в объект
        /// </summary>
        /// <param name="Node">Узел из Xml</param>
        /// <returns>Возвращает объект</returns>
        public object FromXml(XmlNode Node)
        {
            INSTALLED_FEATURES features = new INSTALLED_FEATURES();
            if (Node.HasChildNodes)
                foreach (XmlNode node in Node.ChildNodes)
                {
                    // Every child is taken as a feature, because ToXml writes no other kind of
                    // child.
                    INSTALLED_FEATURE item = new INSTALLED_FEATURE().FromXml(node) as INSTALLED_FEATURE;
                    // The parent name is set to an empty string so that features read back compare
                    // equal with the empty string used elsewhere rather than with null.
                    item.ParentName = ""; // Для совместимости со старыми версиями, в классе INSTALLED_FEATURE имя родительской компоненты инициализируется NULL.
                    features.Items.Add(item);
                }

            return features;
        }

        /// <summary>
        /// Выполняет проверку соответствия свойств определению
        /// </summary>
        /// <returns>Возвращает объект с ошибками</returns>
        public WarningModel Validate()
        {
            ValidateAllProperties();

            var errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>(GetErrors());

            // Errors from each feature are added after this container's own errors.
            foreach (INSTALLED_FEATURE item in Items)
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
        public static bool operator ==(INSTALLED_FEATURES f1, INSTALLED_FEATURES f2)
        {
            if (f2 is null) return f1 is null;
            if (f1 is null) return f2 is null;

            // Comparison depends on order: the same features in a different order are unequal.
            if (f1.Items.Count != f2.Items.Count) return false;
            for (int i = 0; i < f1.Items.Count; i++)
            {
                if (f1.Items[i] != f2.Items[i]) return false;
            }

            return true;
        }
        /// <summary>
        /// Проверяет не идентичность объекта.
        /// </summary>        
        public static bool operator !=(INSTALLED_FEATURES f1, INSTALLED_FEATURES f2)
        {
            // Kept as the exact negation of ==, and the two must be changed together.
            if (f2 is null) return f1 is not null;
            if (f1 is null) return f2 is not null;

            if (f1.Items.Count != f2.Items.Count) return true;

            for (int i = 0; i < f1.Items.Count; i++)
            {
                if (f1.Items[i] != f2.Items[i]) return true;
            }

            return false;
        }
    }
}
