/*
 * Reads the registry branch of one user and carries it to and from XML. GetUserInfo takes
 * HKEY_CURRENT_USER\Software\WELLETEC when the name is null; otherwise it resolves the name to a
 * SID and reads HKEY_USERS\<SID>\Software\WELLETEC. It times itself through TimeCollector's
 * StartTime and EndTime. ToXml writes a User element with Name and Sid attributes, the optional
 * time node and the Key node, and FromXml reads the same layout back. Validate adds the registry
 * key's errors to this object's own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Пользователь, для которого проверяется реестр: при имени null - текущий сеанс
    /// (HKEY_CURRENT_USER), иначе раздел HKEY_USERS по SID этого пользователя.
    /// </summary>
    public class UserInfo : TimeCollector, IConvertXml, IValidate
    {
        [PropertyHeader("Пользователь")]
        public string UserName { get; private set; }
        [PropertyHeader("SID")]
        public string Sid { get; private set; }
        [PropertyHeader("Реестр пользователя")]
        public RegistryKeyInfo Registry { get; private set; }

        public UserInfo GetUserInfo(string UserName)
        {
            StartTime = DateTime.Now;
            try
            {
                this.UserName = UserName ?? Environment.UserDomainName + "\\" + Environment.UserName;
                string branch = "HKEY_CURRENT_USER\\Software\\WELLETEC";
                if (UserName != null)
                {
                    // An account name that cannot be mapped throws here. The catch below then
                    // leaves Sid and Registry unset, but the method still logs its timing and
                    // returns this.
                    Sid = new NTAccount(UserName).Translate(typeof(SecurityIdentifier)).Value;
                    branch = "HKEY_USERS\\" + Sid + "\\Software\\WELLETEC";
                }
                Registry = new RegistryKeyInfo().GetRegistryKeyInfo(branch, RegistryView.Default);
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings, not rethrown, so a report can go on with a
                // partly filled user.
                ReportLogger.SendLogMessage($"{GetType().Name}: {ex.Message}\r\n{ex.StackTrace}\r\n", MessageTypes.Warning);
            }
            EndTime = DateTime.Now;
            ReportLogger.SendLogMessage($"Собрано: пользователь, время: {(EndTime - StartTime).TotalSeconds} сек.\r\n", MessageTypes.Debug);
            return this;
        }

        /// <summary>
        /// Hides the base ToXml rather than overriding it. The base's time node is appended only
        /// when Report.GetTime is set.
        /// </summary>
        public new XmlNode ToXml(XmlDocument Xml)
        {
            XmlNode node = Xml.CreateNode(XmlNodeType.Element, "User", null);
            XmlAttribute attr = Xml.CreateAttribute("Name");
            attr.InnerText = UserName;
            node.Attributes.Append(attr);
            attr = Xml.CreateAttribute("Sid");
            // A null Sid is written as an empty attribute, and FromXml maps "" back to null, so
            // the value survives a round trip.
            attr.InnerText = Sid ?? "";
            node.Attributes.Append(attr);
            if (Report.GetTime) node.AppendChild(base.ToXml(Xml));
            if (Registry != null) node.AppendChild(Registry.ToXml(Xml));
            return node;
        }

        /// <summary>
        /// Builds a new object and leaves this one untouched. First throws if the Name or Sid
        /// attribute is missing, while the Key child may be absent. Start and end times are not
        /// restored.
        /// </summary>
        public object FromXml(XmlNode Node)
        {
            var attributes = Node.Attributes.Cast<XmlAttribute>();
            var key = Node.ChildNodes.Cast<XmlNode>().FirstOrDefault(c => c.Name == "Key");
            string sid = attributes.First(c => c.Name == "Sid").InnerText;
            return new UserInfo
            {
                UserName = attributes.First(c => c.Name == "Name").InnerText,
                Sid = sid == "" ? null : sid,
                Registry = key == null ? null : new RegistryKeyInfo().FromXml(key) as RegistryKeyInfo,
            };
        }

        public override string ToString() => $"Пользователь = {UserName}\nSID = {Sid}\n{Registry}";

        public WarningModel Validate()
        {
            ValidateAllProperties();
            var errors = new List<ValidationResult>(GetErrors());
            if (Registry != null) errors.AddRange(Registry.Validate().Errors);
            return new WarningModel { SectionName = "Пользователь", SectionParentName = null, Errors = errors };
        }

        public static bool operator ==(UserInfo u1, UserInfo u2)
        {
            // The "is null" checks do not call this operator again. Two nulls are equal, and
            // exactly one null is unequal.
            if (u2 is null) return u1 is null;
            if (u1 is null) return u2 is null;
            return u1.UserName == u2.UserName && u1.Sid == u2.Sid && u1.Registry == u2.Registry;
        }

        public static bool operator !=(UserInfo u1, UserInfo u2) => !(u1 == u2);
    }
}
