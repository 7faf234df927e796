/*
 * Represents one installer feature and its nested features as a tree that can be written to and
 * read from XML, validated and compared. ToXml writes a Feature element with Name, Display and
 * State attributes and appends each child's element beneath it, and FromXml walks the same shape
 * recursively to build a new tree. Validate and the == operator also recurse over Children, so one
 * call on the root covers the whole subtree. ParentName and Parent are not written, read or
 * compared.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Компонент (feature) продукта с вложенными компонентами
    /// </summary>
    public class INSTALLED_FEATURE : ObservableValidator, IConvertXml, IValidate
    {
        public string Name { get; set; }
        /// <summary>
        /// Имя родительского компонента; из XML не читается и остается null.
        /// </summary>
        public string ParentName { get; set; }
        /// <summary>
        /// Продукт, если компонент верхнего уровня
        /// </summary>
        public object Parent { get; set; }
        public string Display { get; set; }
        public InstallState State { get; set; }
        /// <summary>
        /// Starts empty rather than null, so ToXml, Validate and == can iterate a leaf feature
        /// without a null check.
        /// </summary>
        public List<INSTALLED_FEATURE> Children { get; set; } = new List<INSTALLED_FEATURE>();

        public XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode node = OsXml.Element(Xml, "Feature", ("Name", Name), ("Display", Display), ("State", State.ToString()));
            foreach (var child in Children)
                node.AppendChild(child.ToXml(Xml));
            return node;
        }

        /// <summary>
        /// Returns a new feature instead of filling this one. Every child element is read as a
        /// nested Feature, and a missing Name, Display or State attribute makes OsXml.Attr throw.
        /// </summary>
        public object FromXml(XmlNode Node)
        {
            // State is written as the enum member name and parsed back by that name here; a name
            // that is not an InstallState member throws.
            var feature = new INSTALLED_FEATURE
            {
                Name = OsXml.Attr(Node, "Name"),
                Display = OsXml.Attr(Node, "Display"),
                State = (InstallState)Enum.Parse(typeof(InstallState), OsXml.Attr(Node, "State")),
            };
            foreach (XmlNode child in Node.ChildNodes)
                feature.Children.Add(new INSTALLED_FEATURE().FromXml(child) as INSTALLED_FEATURE);
            return feature;
        }

        public override string ToString() => Display;

        public WarningModel Validate()
        {
            ValidateAllProperties();
            // Copies this feature's own errors, then appends those of every descendant, so the
            // whole subtree is reported under one fixed section.
            var errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>(GetErrors());
            foreach (var child in Children)
                errors.AddRange(child.Validate().Errors);
            return new WarningModel { SectionName = "Программы", SectionParentName = "Окружение", Errors = errors };
        }

        /// <summary>
        /// Сравниваются имя, название, состояние и дерево вложенных компонентов.
        /// </summary>
        public static bool operator ==(INSTALLED_FEATURE f1, INSTALLED_FEATURE f2)
        {
            if (f2 is null) return f1 is null;
            if (f1 is null) return f2 is null;
            // Counts are checked first so that the indexed loop below stays in range for both
            // lists.
            if (f1.Name != f2.Name || f1.Display != f2.Display || f1.State != f2.State || f1.Children.Count != f2.Children.Count)
                return false;
            // Children are compared pairwise in order through !=, which recurses into each
            // subtree; the same children in another order make the features unequal.
            for (int i = 0; i < f1.Children.Count; i++)
                if (f1.Children[i] != f2.Children[i]) return false;
            return true;
        }

        public static bool operator !=(INSTALLED_FEATURE f1, INSTALLED_FEATURE f2) => !(f1 == f2);
    }
}
