/*
 * Holds a single named variable with its value, stored in XML as the Name and Value attributes of
 * a Variable element. GetVariable fills an instance and returns it, FromXml builds a new one from
 * an element, ToString gives two Russian-labelled lines, and Validate reports its own property
 * errors under the variables section.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class Variable : ObservableValidator, IConvertXml, IValidate
    {
        [PropertyHeader("Название переменной")]
        public string Name { get; private set; }
        [PropertyHeader("Значение переменной")]
        public string Value { get; private set; }

        public Variable()
        {

        }

        public Variable GetVariable(string Name, string Value)
        {
            this.Name = Name;
            this.Value = Value;
            return this;
        }

        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode VariableNode = Xml.CreateNode(XmlNodeType.Element, "Variable", null);
            XmlAttribute nodeArt;
            nodeArt = Xml.CreateAttribute("Name");
            nodeArt.InnerText = Name;
            VariableNode.Attributes.Append(nodeArt);
            nodeArt = Xml.CreateAttribute("Value");
            nodeArt.InnerText = Value;
            VariableNode.Attributes.Append(nodeArt);

            return VariableNode;
        }
        public object FromXml(XmlNode Node)
        {
            Variable variable = new Variable();
            // Attributes are read by name, so their order does not matter. First throws
            // InvalidOperationException when either attribute is missing, which fails the whole
            // call.
            var childrenNodes = Node.Attributes.Cast<XmlAttribute>();

            variable.Name = childrenNodes.First(c => c.Name == "Name").InnerText;
            variable.Value = childrenNodes.First(c => c.Name == "Value").InnerText;

            return variable;
        }
        public override string ToString()
        {
            return $"Название переменной = {this.Name}\n" +
                $"Значение переменной = {this.Value}";
        }

        public WarningModel Validate()
        {
            ValidateAllProperties();
            return new WarningModel { SectionName = "Переменные", SectionParentName = "Окружение", Errors = GetErrors() };
        }

        public static bool operator ==(Variable v1, Variable v2)
        {
            // Null is tested with 'is null' because '== null' here would call this operator again.
            if (v2 is null)
                return v1 is null;
            else if (v1 is null)
                return v2 is null;

            // Equal when both names and both values match by ordinal string comparison; two null
            // values count as equal.
            return v1.Name == v2.Name && v1.Value == v2.Value;
        }

        public static bool operator !=(Variable v1, Variable v2)
        {
            if (v2 is null)
                return !(v1 is null);
            else if (v1 is null)
                return !(v2 is null);

            return (v1.Name != v2.Name || v1.Value != v2.Value);
        }
    }
}
