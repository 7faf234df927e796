/*
 * Picks one application's keys out of a registry tree already gathered in RegistryInfo. Keys
 * starts empty, so ToString and Validate report nothing until ExtractWelletecAppRegistry has run,
 * and each run replaces the list. Validate joins this object's property errors with each found
 * key's errors and files them under the application name within the "Реестр" section.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Разделы реестра одного приложения, выбранные из уже собранных ключей RegistryInfo.
    /// </summary>
    public class WelletecAppRegistry : ObservableValidator, IValidate
    {
        public string Name { get; private set; }
        public string[] KeyPaths { get; private set; }
        public List<RegistryKeyInfo> Keys { get; private set; } = new List<RegistryKeyInfo>();

        public WelletecAppRegistry(string Name, string[] KeyPaths)
        {
            this.Name = Name;
            this.KeyPaths = KeyPaths;
        }

        /// <summary>
        /// Находит в дереве ключей каждый путь приложения (без учета регистра); путь, которого
        /// нет, пропускается.
        /// </summary>
        public void ExtractWelletecAppRegistry(RegistryInfo Registry)
        {
            Keys = new List<RegistryKeyInfo>();
            // Paths that differ only in letter case are looked up once. Keys keeps the order of
            // each path's first occurrence, and a path that is not found adds nothing.
            foreach (string path in KeyPaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var key = Find(Registry.RegistryKeys, path);
                if (key != null) Keys.Add(key);
            }
        }

        /// <summary>
        /// Walks the tree depth first and descends only into keys whose path plus "\" begins the
        /// sought path. This relies on each Key holding its full path. For
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\WELLETEC\App" it enters "...\SOFTWARE", then
        /// "...\WELLETEC", and returns on the exact match. The added "\" keeps "...\WELLETEC2" from
        /// being entered. If a branch yields nothing, the search moves on to the siblings.
        /// </summary>
        private static RegistryKeyInfo Find(IEnumerable<RegistryKeyInfo> keys, string path)
        {
            foreach (var key in keys ?? Enumerable.Empty<RegistryKeyInfo>())
            {
                if (string.Equals(key.Key, path, StringComparison.OrdinalIgnoreCase))
                    return key;
                if (path.StartsWith(key.Key + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    var found = Find(key.RegistrySubKeys, path);
                    if (found != null) return found;
                }
            }
            return null;
        }

        public override string ToString()
        {
            var s = new StringBuilder(Name + ":\n");
            foreach (var key in Keys) s.Append(key + "\n");
            return s.ToString();
        }

        public WarningModel Validate()
        {
            ValidateAllProperties();
            var errors = new List<ValidationResult>(GetErrors());
            foreach (var key in Keys) errors.AddRange(key.Validate().Errors);
            return new WarningModel { SectionName = Name, SectionParentName = "Реестр", Errors = errors };
        }
    }
}
