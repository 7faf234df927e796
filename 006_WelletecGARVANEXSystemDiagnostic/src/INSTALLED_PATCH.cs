/*
 * Holds one installed patch of a product and round-trips it through a Patch element whose
 * attributes carry every property as text. FromXml reverses the formats ToXml uses: the GUID's
 * string form, the date pattern dd.MM.yyyy HH:mm:ss, bool.ToString and the enum member name. The
 * == operator compares all seven properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Установленный патч продукта
    /// </summary>
    public class INSTALLED_PATCH : ObservableValidator, IConvertXml, IValidate
    {
        public Guid PatchCode { get; set; }
        public string DisplayName { get; set; }
        public DateTime InstallDate { get; set; }
        public bool IsObsoleted { get; set; }
        public bool IsSuperseded { get; set; }
        public string LocalPackage { get; set; }
        public PatchStates State { get; set; }

        public XmlNode ToXml(XmlDocument Xml)
        {
            // InstallDate is written only to the whole second, so a patch read back equals the
            // original under == only if its InstallDate had no fractional seconds.
            return OsXml.Element(Xml, "Patch",
                ("PatchCode", PatchCode.ToString()), ("DisplayName", DisplayName),
                ("InstallDate", InstallDate.ToString("dd.MM.yyyy HH:mm:ss")), ("IsObsoleted", IsObsoleted.ToString()),
                ("IsSuperseded", IsSuperseded.ToString()), ("LocalPackage", LocalPackage), ("State", State.ToString()));
        }

        public object FromXml(XmlNode Node)
        {
            // Each Get throws through OsXml.Attr when its attribute is absent, so all seven
            // attributes must be present.
            string Get(string name) => OsXml.Attr(Node, name);
            // bool.Parse accepts the "True"/"False" text that ToXml writes. A null DisplayName or
            // LocalPackage comes back as "", because OsXml.Element writes null as empty text.
            return new INSTALLED_PATCH
            {
                PatchCode = new Guid(Get("PatchCode")),
                DisplayName = Get("DisplayName"),
                InstallDate = DateTime.ParseExact(Get("InstallDate"), "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                IsObsoleted = bool.Parse(Get("IsObsoleted")),
                IsSuperseded = bool.Parse(Get("IsSuperseded")),
                LocalPackage = Get("LocalPackage"),
                State = (PatchStates)Enum.Parse(typeof(PatchStates), Get("State")),
            };
        }

        /// <summary>
        /// DisplayName may be null, in which case the interpolation leaves that part empty before
        /// the code in parentheses.
        /// </summary>
        public override string ToString() => $"{DisplayName} ({PatchCode})";

        public WarningModel Validate()
        {
            ValidateAllProperties();
            // Checks only this patch's own properties and files the errors under the same section
            // names that INSTALLED_FEATURE uses.
            return new WarningModel { SectionName = "Программы", SectionParentName = "Окружение", Errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>(GetErrors()) };
        }

        public static bool operator ==(INSTALLED_PATCH p1, INSTALLED_PATCH p2)
        {
            // Two nulls are equal, while a null and a non-null are unequal whichever side holds
            // the null.
            if (p2 is null) return p1 is null;
            if (p1 is null) return p2 is null;
            return p1.PatchCode == p2.PatchCode && p1.DisplayName == p2.DisplayName && p1.InstallDate == p2.InstallDate
                && p1.IsObsoleted == p2.IsObsoleted && p1.IsSuperseded == p2.IsSuperseded
                && p1.LocalPackage == p2.LocalPackage && p1.State == p2.State;
        }

        public static bool operator !=(INSTALLED_PATCH p1, INSTALLED_PATCH p2) => !(p1 == p2);
    }
}
