using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Параметр реестра
    /// </summary>
    public class RegistryItemInfo: ObservableValidator, IConvertXml, IValidate
    {
        #region Свойства

        /// <summary>
        /// Путь в реестре
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Имя параметра
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Значение параметра
        /// </summary>
        public string Value { get; private set; }

        #endregion        
         
        /// <summary>
        /// Получение информации об одном параметре реестра
        /// </summary>
        /// <param name="Name">Имя параметра</param>
        /// <param name="Value">Значение параметра</param>
        /// <param name="Path">Путь в реестре</param>
        /// <returns>Экземпляр класса с заполненными данными о параметре реестра</returns>
        public RegistryItemInfo GetRegistryItem(string Name, object Value, string Path)
        {
            this.Name = Name;
            this.Path = Path;
            // A byte array becomes its decimal bytes, each followed by a space. For example, {1,
            // 255} gives "1 255 ". An empty array leaves Value null.
            if (Value is byte[])
            {
                foreach (var b in Value as IEnumerable<byte>)
                {
                    this.Value += b.ToString() + " ";
                }
            }
            else
            {
                // Any other value uses its ToString, so a null Value throws NullReferenceException
                // here.
                this.Value = Value.ToString();
            }   
            return this;
        }
        /// <summary>
        /// Конвертер в XML для операции формирования отчета
        /// </summary>
        /// <param name="Xml">Ссылка на целевой объект document</param>
        /// <returns></returns>
        public XmlNode ToXml(XmlDocument Xml)
        {
            // Path is not written here; FromXml takes it from the grandparent element, so this
            // node must be nested two levels below an element whose first attribute holds the
            // path.
            XmlNode head = Xml.CreateNode(XmlNodeType.Element, "Value", null);
            XmlAttribute att = Xml.CreateAttribute("Name");
            att.InnerText = Name;
            head.Attributes.Append(att);
            att = Xml.CreateAttribute("Value"); 
            att.InnerText = Value; 
            head.Attributes.Append(att);

            return head;
        }
        /// <summary>
        /// Конвертер из XML в объект для последующего сравнения
        /// </summary>
        /// <param name="Node">Ссылка на узел в дереве XML</param>
        /// <returns></returns>
        public object FromXml(XmlNode Node)
        {
            var regInfo = new RegistryItemInfo();
            IEnumerable<XmlAttribute> collection = Node.Attributes.Cast<XmlAttribute>();
            regInfo.Name = collection.First(c => c.Name == "Name").InnerText;
            regInfo.Value = collection.First(c => c.Name == "Value").InnerText;
            // Attributes[0] is taken by position, not by name, so the path attribute must be the
            // first one on that ancestor.
            regInfo.Path = Node.ParentNode.ParentNode.Attributes[0].InnerText;
            return regInfo;
        }

        /// <summary>
		/// Формирует информацию о ключе реестра в строковом представлении
		/// </summary>
		/// <returns>Строку с именем и значением ключа</returns>
		public override string ToString()
        {
            string s;            
            int value;
            // Values that parse as Int32 print as "dword:" followed by the value, and everything
            // else is quoted. For example, "5" gives "dword:5", while "1 2 " from a byte array
            // stays quoted.
            s = "\"" + Name + "\"" + " = " + 
                (Int32.TryParse(Value, out value)?"dword:" + Value:"\"" + Value + "\"") + "\n";
            return s;
        }
		/// <summary>
		/// Стандартизированный интерфейс для проверки значений пригодных к испольованию
		/// </summary>
		/// <returns></returns>
		public WarningModel Validate()
        {
            // ValidateAllProperties must run before GetErrors, otherwise the error list reflects
            // the previous validation pass.
            ValidateAllProperties();
            return new WarningModel
            {
                SectionName = "Реестр",
                SectionParentName = "Окружение",
                Errors = GetErrors()
            };
        }
        /// <summary>
        /// Перегрузка оператора равенства экземпляров класса
        /// </summary>
        /// <param name="r1"></param>
        /// <param name="r2"></param>
        /// <returns></returns>
        public static bool operator ==(RegistryItemInfo r1, RegistryItemInfo r2)
        {
            if ((object)r2 == null)
            {
                return (object)r1 == null;
            }
            else if ((object)r1 == null)
            {
                return (object)r2 == null;
            }
            // Path takes part in equality, so the same name and value under different keys compare
            // unequal.
            return ((r1.Name == r2.Name) && (r1.Value == r2.Value) && (r1.Path == r2.Path));
        }
        /// <summary>
        /// Перегрузка оператора неравенства экземпляров класса
        /// </summary>
        /// <param name="r1"></param>
        /// <param name="r2"></param>
        /// <returns></returns>
        public static bool operator !=(RegistryItemInfo r1, RegistryItemInfo r2)
        {
            if ((object)r2 == null)
            {
                return (object)r1 != null;
            }
            else if ((object)r1 == null)
            {
                return (object)r2 != null;
            }
            return !((r1.Name == r2.Name) && (r1.Value == r2.Value) && r1.Path == r2.Path);
        }
    }
}
