/*
 * Captures a registry key and its whole subtree as a tree of RegistryKeyInfo nodes. Each node
 * holds the key's full path, its values as RegistryItemInfo objects and its child nodes.
 * GetRegistryKeyInfo fills a node from the live registry and recurses once per subkey. FromXml
 * rebuilds the same shape from the Key, Values and Value elements that ToXml writes. The text
 * renderers, Validate and the equality operators all walk that tree depth-first, so one of the two
 * builders must run first: after the bare constructor both lists are null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class RegistryKeyInfo : ObservableValidator, IConvertXml, IValidate
    {
        /// <summary>
        /// Full path including the hive name, for example HKEY_LOCAL_MACHINE\SOFTWARE\A. Child
        /// nodes extend it with a backslash and the subkey name, and FromXml restores it from the
        /// element's first attribute.
        /// </summary>
        public string Key { get; private set; }
        /// <summary>
        /// Handle opened and read only inside GetRegistryKeyInfo; nodes built by FromXml leave it
        /// null.
        /// </summary>
        private RegistryKey RegKey { get; set; }

        /// <summary>
        /// Both lists stay null until GetRegistryKeyInfo or FromXml assigns them. ToXml, the
        /// ToString overloads and Validate use them without null checks.
        /// </summary>
        public List<RegistryItemInfo> RegistryValues { get; private set; }
        public List<RegistryKeyInfo> RegistrySubKeys { get; private set; }

        public RegistryKeyInfo()
        {

        }

        /// <summary>
        /// Получить информацию, в т.ч. рекурсивную, о реестре из RegistryKey
        /// </summary>
        /// <param name="registryKey"></param>
        /// <param name="view"></param>
        /// <returns></returns>
        public RegistryKeyInfo GetRegistryKeyInfo(string registryKey, RegistryView view)
        {
            // The path is stored before anything can fail, so even an unreadable key keeps its
            // name in the tree and in the ToXml output.
            Key = registryKey;
            // The current-user, local-machine, users and classes-root hives are recognised. Any
            // other prefix leaves the enum default, which is no hive: opening it fails in the try
            // below and the key stays empty.
            RegistryHive registryHive = default(RegistryHive);
            // Matching uses Contains rather than a prefix test, and the branches are tried in this
            // order, so the first branch whose hive name appears anywhere in the string wins.
            if (registryKey.Contains("HKEY_CURRENT_USER"))
            {
                registryHive = RegistryHive.CurrentUser;
            }
            else if (registryKey.Contains("HKEY_LOCAL_MACHINE"))
            {
                registryHive = RegistryHive.LocalMachine;
            }
            else if (registryKey.Contains("HKEY_USERS"))
            {
                registryHive = RegistryHive.Users;
            }
            else if (registryKey.Contains("HKEY_CLASSES_ROOT"))
            {
                registryHive = RegistryHive.ClassesRoot;
            }
            // New lists are made on every call, so calling this again on the same instance
            // replaces the previous snapshot instead of appending to it.
            RegistryValues = new List<RegistryItemInfo>();
            RegistrySubKeys = new List<RegistryKeyInfo>();

            try
            {
                // OpenSubKey returns null for a missing key and throws for a denied one. Either way
                // the catch below is reached, and the key stays with no values or subkeys.
                RegKey = RegistryKey.OpenBaseKey(registryHive, view).OpenSubKey(String.Join("\\", registryKey.Split('\\').Skip(1)));
                // A failure anywhere in this block ends it at once. Values already added are kept,
                // and the subkey list stays empty if the failure came before the subkey loop.
                var names = RegKey.GetValueNames();
                if (names.Length > 0)
                {
                    foreach (var name in names)
                    {
                        // Each value is wrapped together with its raw object from GetValue and
                        // this key's full path.
                        RegistryValues.Add(new RegistryItemInfo().GetRegistryItem(name, RegKey.GetValue(name), registryKey));
                    }
                }
                var subkeyNames = RegKey.GetSubKeyNames();
                if (subkeyNames.Length > 0)
                {
                    foreach (var subkeyName in subkeyNames)
                    {
                        // Each subkey gets its own node from this same method, so the subtree is
                        // read depth-first. A subkey that cannot be opened still becomes a node
                        // with its path and two empty lists, because the recursive call catches
                        // its own failure and does not abort its parent.
                        RegistrySubKeys.Add(new RegistryKeyInfo().GetRegistryKeyInfo(registryKey + "\\" + subkeyName, view));
                    }
                }
            }
            catch
            {
                // не добавлять в список, если у пользователянет прав на доступ к разделу реестра,
                // в дальнейшем вызывает ошибку при работе метода GetKeyNamesRecursive
            }

            // Returns the same instance, so a caller can write new
            // RegistryKeyInfo().GetRegistryKeyInfo(path, view).
            return this;
        }

        /// <summary>
        /// Рекурсивно получить все RegistryValue раздела и 
        /// его дочерних ключей
        /// </summary>
        /// <param name="InitialKey"></param>
        /// <returns></returns>
        [System.Obsolete]
        public List<RegistryItemInfo> GetKeyNamesRecursive(RegistryKey InitialKey)
        {
            // Flattens the live subtree into one list, with each key's own values before those of
            // its subkeys. Each item's path is InitialKey.Name with every occurrence of Key
            // removed, so Key must already be set. With Key HKEY_LOCAL_MACHINE\SOFTWARE\A, values
            // of ...\A\B get the path \B and values of A itself get an empty string.
            List<RegistryItemInfo> items = new List<RegistryItemInfo>();
            if (InitialKey.GetValueNames().Length > 0)
            {
                foreach (string valueName in InitialKey.GetValueNames())
                {
                    items.Add(new RegistryItemInfo().GetRegistryItem(
                        valueName,
                        InitialKey.GetValue(valueName),
                        InitialKey.Name.Replace(Key, "")));
                }
            }

            if (InitialKey != null && InitialKey.SubKeyCount > 0)
            {
                foreach (string subkey in InitialKey.GetSubKeyNames())
                {
                    // Each child handle is opened here and closed once its subtree has been
                    // collected, so only the handles along the current path are open at any time.
                    RegistryKey subKey = InitialKey.OpenSubKey(subkey);
                    items.AddRange(GetKeyNamesRecursive(subKey));
                    subKey.Close();
                }
            }
            return items;
        }
        public XmlNode ToXml(XmlDocument Xml)
        {
            // For a key with two values and one subkey, the result is a Key element whose
            // ValueCount is 2 and KeyCount is 1. It contains one Values element holding two Value
            // elements, followed by the subkey's own Key element.
            XmlNode KeyNode = Xml.CreateNode(XmlNodeType.Element, "Key", null);
            XmlAttribute nodeArt;
            // Name must stay the first attribute, because FromXml reads the key path from
            // Attributes[0] and not by name.
            nodeArt = Xml.CreateAttribute("Name");
            nodeArt.InnerText = Key;
            KeyNode.Attributes.Append(nodeArt);
            // The counts are informational only; FromXml ignores them and rebuilds both lists from
            // the child elements.
            nodeArt = Xml.CreateAttribute("ValueCount");
            nodeArt.InnerText = RegistryValues.Count.ToString();
            KeyNode.Attributes.Append(nodeArt);
            nodeArt = Xml.CreateAttribute("KeyCount");
            nodeArt.InnerText = RegistrySubKeys.Count.ToString();
            KeyNode.Attributes.Append(nodeArt);

            // The Values wrapper is written only when there is at least one value, while subkey
            // elements sit directly under this Key element.
            if (RegistryValues.Count > 0)
            {
                XmlNode ValuesNode = Xml.CreateNode(XmlNodeType.Element, "Values", null);
                foreach (RegistryItemInfo value in RegistryValues)
                {
                    XmlNode ValueNode = Xml.CreateNode(XmlNodeType.Element, "Value", null);
                    XmlAttribute nodeAttr;
                    nodeAttr = Xml.CreateAttribute("Name");
                    nodeAttr.Value = value.Name;
                    ValueNode.Attributes.SetNamedItem(nodeAttr);
                    nodeAttr = Xml.CreateAttribute("Value");
                    nodeAttr.Value = value.Value;
                    ValueNode.Attributes.SetNamedItem(nodeAttr);
                    ValuesNode.AppendChild(ValueNode);
                }
                KeyNode.AppendChild(ValuesNode);
            }
            if (RegistrySubKeys.Count > 0)
            {
                foreach (RegistryKeyInfo subKey in RegistrySubKeys)
                {
                    KeyNode.AppendChild(subKey.ToXml(Xml));
                }
            }
            return KeyNode;
        }
        public object FromXml(XmlNode Node)
        {
            // Builds and returns a new node and leaves this instance untouched, so it is called on
            // a throwaway instance.
            RegistryKeyInfo registryKeyInfo = new RegistryKeyInfo();
            // A Key element without attributes leaves the path null.
            if (Node.Attributes.Count > 0)
                registryKeyInfo.Key = Node.Attributes[0].InnerText;
            // The lists are created even when no children follow, so ToXml, Validate and the
            // renderers can walk the result without meeting null lists.
            registryKeyInfo.RegistryValues = new List<RegistryItemInfo>();
            registryKeyInfo.RegistrySubKeys = new List<RegistryKeyInfo>();

            var childNodes = Node.ChildNodes.Cast<XmlNode>();
            foreach (XmlNode child in childNodes)
            {
                // Child elements other than Values and Key are ignored. An entry that fails to
                // parse is dropped without notice, so the rebuilt tree can hold fewer items than
                // ValueCount and KeyCount state.
                switch (child.Name)
                {
                    case "Values":
                        foreach (XmlNode value in child.ChildNodes)
                        {
                            try
                            {
                                registryKeyInfo.RegistryValues.Add(new RegistryItemInfo().FromXml(value) as RegistryItemInfo);
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case "Key":
                        try
                        {
                            // Nested Key elements recurse, so the whole subtree is restored in
                            // document order.
                            registryKeyInfo.RegistrySubKeys.Add(new RegistryKeyInfo().FromXml(child) as RegistryKeyInfo);
                        }
                        catch
                        {
                        }
                        break;
                }
            }
            return registryKeyInfo;
        }

        /// <summary>
        /// Renders the full subtree depth-first: the bracketed path and a blank line, each value's
        /// own text back to back, one extra newline if there were values, then each subkey's text.
        /// A key with no values contributes only its header.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"[{this.Key}]\n\n");
            if (this.RegistryValues.Count > 0)
            {
                foreach (RegistryItemInfo val in this.RegistryValues)
                {
                    sb.Append($"{val}");
                }
            sb.Append($"\n");
            }
            if (this.RegistrySubKeys.Count > 0)
            {
                foreach (RegistryKeyInfo key in this.RegistrySubKeys)
                {
                    sb.Append($"{key}");
                }
            }            

            return sb.ToString();
        }
        /// <summary>
        /// Lists only the paths, one per line, in pre-order, with no indentation and no values.
        /// </summary>
        public string ToStringKeysOnly()
        {
            string str = "";
            str = str + "[" + this.Key + "]\n";
            
            if (this.RegistrySubKeys.Count > 0)
            {
                foreach (RegistryKeyInfo key in this.RegistrySubKeys)
                {
                    str += key.ToStringKeysOnly();
                }
            }

            return str;
        }

        /// <summary>
        /// Получить текст рекурсивно,используя отступы для подразделов
        /// </summary>
        /// <returns></returns>
        public string ToStringWithShift(int level = 0)
        {
            string result = "";
            // Indents the header by three spaces per level, so a key two levels down starts after
            // six spaces; each recursive call passes level + 1.
            result = result + "".PadLeft(level * 3) + "[" + this.Key + "]\n\n";

            if (this.RegistrySubKeys.Count > 0)
            {
                foreach (RegistryKeyInfo key in this.RegistrySubKeys)
                {
                    result += key.ToStringWithShift((level + 1));

                    foreach (RegistryItemInfo val in this.RegistryValues)
                    {
                        result += $"{val}";
                    }
                    result += "\n";
                }
            }

            return result;
        }

        /// <summary>
        ///  Переопределенный метод. Получить RegistryKeyInfo как string с условием.
        /// </summary>
        /// <param name="Pattern"></param>
        /// <returns></returns>
        public string ToString(string Pattern)
        {
            // Always prints this key's header. Its values appear only if its own path contains
            // Pattern. Of its direct subkeys, only those whose path contains Pattern are printed,
            // each with its full unfiltered ToString. The match is case-sensitive.
            string str = "";

            str = str + "[" + this.Key + "]\n\n";
            if (this.Key.Contains(Pattern))
            {
                foreach (RegistryItemInfo val in this.RegistryValues)
                {
                    str += $"{val}";
                }
                str += $"\n";
            }

            // Only direct children are tested, so a matching grandchild under a non-matching child
            // does not appear.
            foreach (RegistryKeyInfo key in this.RegistrySubKeys.Where(c => c.Key.Contains(Pattern)))
            {
                str += key.ToString();
            }


            // The notice is added only when nothing followed the header. A matching key with no
            // values still receives the newline from the values step, so for that key the
            // comparison fails and no notice is written.
            if (str == "[" + this.Key + "]\n\n")
            {
                str += $"Данный раздел не содержит записей о выбранном продукте\n";
            }


            return str;
        }

        public WarningModel Validate()
        {
            // Collects this node's own property errors, then appends the errors of every value
            // and, recursively, of every subkey. The whole tree reports into one flat list under a
            // single section.
            ValidateAllProperties();
            var errors = new List<ValidationResult>(GetErrors());
            foreach (RegistryItemInfo value in RegistryValues)
            {
                errors.AddRange(value.Validate().Errors);
            }
            foreach (RegistryKeyInfo subKey in RegistrySubKeys)
            {
                errors.AddRange(subKey.Validate().Errors);
            }
            return new WarningModel { SectionName = "Реестр", SectionParentName = "Окружение", Errors = errors };
        }

        public static bool operator ==(RegistryKeyInfo r1, RegistryKeyInfo r2)
        {
            // Deep equality needs the same path, the same value and subkey counts, and pairwise
            // equal items at each index, so the same entries in a different order compare unequal.
            // Null is tested with 'is null' because '== null' here would call this operator again.
            if (r2 is null)
                return r1 is null;
            else if (r1 is null)
                return r2 is null;

            // With ?. two nodes whose lists are both null give null on both sides and pass this
            // check. The loops below then run zero times, since i < null is false.
            if (r1.RegistryValues?.Count != r2.RegistryValues?.Count || r1.RegistrySubKeys?.Count != r2.RegistrySubKeys?.Count)
                return false;

            for (int i = 0; i < r1.RegistryValues?.Count; i++)
            {
                if (r1.RegistryValues[i] != r2.RegistryValues[i])
                    return false;
            }

            for (int i = 0; i < r1.RegistrySubKeys?.Count; i++)
            {
                // Recurses through the overloaded != on child nodes, so both trees are walked
                // fully unless a difference stops the walk early.
                if (r1.RegistrySubKeys[i] != r2.RegistrySubKeys[i])
                    return false;
            }

            return r1.Key == r2.Key;
        }

        public static bool operator !=(RegistryKeyInfo r1, RegistryKeyInfo r2)
        {
            // Mirrors == step by step as its negation, so any change to one operator has to be
            // made in the other as well.
            if (r2 is null)
                return !(r1 is null);
            else if (r1 is null)
                return !(r2 is null);

            if (r1.RegistryValues?.Count != r2.RegistryValues?.Count || r1.RegistrySubKeys?.Count != r2.RegistrySubKeys?.Count)
                return true;

            for (int i = 0; i < r1.RegistryValues?.Count; i++)
            {
                if (r1.RegistryValues[i] != r2.RegistryValues[i])
                    return true;
            }

            for (int i = 0; i < r1.RegistrySubKeys?.Count; i++)
            {
                if (r1.RegistrySubKeys[i] != r2.RegistrySubKeys[i])
                    return true;
            }

            return r1.Key != r2.Key;
        }

    }
}
