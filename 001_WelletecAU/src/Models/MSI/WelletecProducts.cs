/*
 * Loads product GUIDs from an embedded XML resource into two lookup sets, where one group is
 * flagged as complex, and answers membership checks against them. Separately, it splits patch file
 * paths into a name and a three-part version.
 */
using Welletec.AU.Properties;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Welletec.AU.Models.MSI
{
    internal class WelletecProducts
    {
        public HashSet<Guid> AllItems = new HashSet<Guid>();
        public HashSet<Guid> ComplexItems = new HashSet<Guid>();
        public WelletecProducts()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Resources.Complex_Install_Checker_Obsolete);
            // The root is taken as the document's second top-level node, as when an XML
            // declaration comes first.
            foreach (XmlNode groupNode in doc.ChildNodes[1].ChildNodes)
            {
                var complex = groupNode.Name.Equals("EIC");
                foreach (XmlNode guidNode in groupNode.ChildNodes)
                {
                    if (guidNode.Name.StartsWith("GUID"))
                    {
                        // The element name after its four-character prefix is parsed as a Guid. A
                        // malformed name throws out of the constructor.
                        AllItems.Add(new Guid(guidNode.Name.Substring(4)));
                        // Complex GUIDs are kept in both sets.
                        if (complex) ComplexItems.Add(new Guid(guidNode.Name.Substring(4)));
                    }
                }
            }
        }
        public bool IsWelletec(Guid uid) => AllItems.Contains(uid);
        public bool IsWelletecComplex(Guid uid) => ComplexItems.Contains(uid);
    }

    internal class ComplexPatchInfo
    {
        internal string NameId = "";
        internal Version Version = new Version();
        internal ComplexPatchInfo(string FileName)
        {
            try
            {
                // Example: "C:\a\Name.1.2.3.msp" splits into five parts. The fifth from the end,
                // "C:\a\Name", yields "Name", and the version is 1.2.3. A path with fewer parts,
                // or a bad version, leaves the defaults "" and 0.0 in place.
                string[] parts = FileName.Split('.');
                string[] pathParts = parts[parts.Length - 5].Split('\\');
                NameId = pathParts[pathParts.Length - 1];
                Version = new Version(parts[parts.Length - 4] + "." + parts[parts.Length - 3] + "." + parts[parts.Length - 2]);
            }
            catch { }
        }
    }
}
