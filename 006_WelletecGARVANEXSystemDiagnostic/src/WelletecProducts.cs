/*
 * On construction, builds two GUID sets from an embedded XML resource. Every listed GUID goes into
 * AllItems, and those under an element named EIC also go into ComplexItems, so ComplexItems is a
 * subset of AllItems. The two query methods are plain set lookups on these sets.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class WelletecProducts
    {
        public HashSet<Guid> AllItems = new HashSet<Guid>();
        public HashSet<Guid> ComplexItems = new HashSet<Guid>();
        public WelletecProducts()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(Properties.Resources.Complex_Install_Checker_Obsolete);
            // ChildNodes[1] is the second top-level node of the resource. Each of its child
            // elements is a group, and only the group named EIC counts as complex.
            foreach (XmlNode typeNode in xmlDoc.ChildNodes[1].ChildNodes)
            {
                bool isComplex = typeNode.Name.Equals("EIC");
                foreach (XmlNode item in typeNode.ChildNodes)
                {
                    if (item.Name.StartsWith("GUID"))
                    {
                        // Item names are GUID followed by the identifier text, and Substring(4)
                        // drops those four letters. If the remainder does not parse, new Guid
                        // throws FormatException and the constructor fails. Repeated GUIDs are
                        // absorbed by the sets.
                        AllItems.Add(new Guid(item.Name.Substring(4)));
                        if (isComplex) ComplexItems.Add(new Guid(item.Name.Substring(4)));
                    }
                }
            }
        }
        public bool IsWelletec(Guid uid)
        {
            return AllItems.Contains(uid);
        }
        public bool IsWelletecComplex(Guid uid)
        {
            return ComplexItems.Contains(uid);
        }
    }
}
