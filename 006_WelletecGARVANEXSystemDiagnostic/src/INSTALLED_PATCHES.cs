using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Контейнер информации об установленных патчах
    /// </summary>
    public class INSTALLED_PATCHES : ObservableValidator, IConvertXml, IValidate
    {
        /// <summary>
        /// Список установленных патчей
        /// </summary>
        public List<INSTALLED_PATCH> Items = new List<INSTALLED_PATCH>();

        /// <summary>
        /// Конструктор
        /// </summary>
        public INSTALLED_PATCHES() { }

        /// <summary>
        /// Выполняет проверку наличия в списке патча с указанным кодом
        /// </summary>
        /// <param name="PatchCode">Код патча</param>
        /// <returns>Возвращает True или False</returns>
        public bool Contains(Guid PatchCode)
        {
            // The whole list is scanned even after a match is found. The result is true if any
            // patch code is equal.
            var found = false;
            Items.ForEach(p => { if (p.PatchCode.Equals(PatchCode)) found = true; });
            return found;
        }

        /// <summary>
        /// Конвертирует объект в формат XML
        /// </summary>
        /// <param name="Xml">Экземпляр XML документа, для создания узлов</param>
        /// <returns>Возвращает узел</returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // Every item becomes a child node, with no Count attribute or timing node, which is
            // the form FromXml expects to read back.
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, "Patches", null);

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
            INSTALLED_PATCHES patches = new INSTALLED_PATCHES();
            if (Node.HasChildNodes)
                foreach (XmlNode node in Node.ChildNodes)
                    patches.Items.Add(new INSTALLED_PATCH().FromXml(node) as INSTALLED_PATCH);

            return patches;
        }

        /// <summary>
        /// Выполняет проверку соответствия свойств определению
        /// </summary>
        /// <returns>Возвращает объект с ошибками</returns>
        public WarningModel Validate()
        {
            ValidateAllProperties();

            var errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>(GetErrors());

            // Errors from each patch are added after the container's own errors.
            foreach (INSTALLED_PATCH item in Items)
            {
                errors.AddRange(item.Validate().Errors);
            }

            ValidateAllProperties();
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
        public static bool operator ==(INSTALLED_PATCHES p1, INSTALLED_PATCHES p2)
        {
            if (p2 is null) return p1 is null;

            if (p1 is null) return p2 is null;

            // Patch lists compare item by item in order, so a reordered list counts as different.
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
        public static bool operator !=(INSTALLED_PATCHES p1, INSTALLED_PATCHES p2)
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
