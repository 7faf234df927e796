/*
 * Strongly typed access to string resources embedded in this assembly: a lazily created
 * ResourceManager looks up each string by a fixed key. Lookups use the culture stored in Culture,
 * or the thread's current UI culture when that is null. Each of the three string properties
 * fetches one string on every read, with no caching of its own.
 */
namespace Welletec.GARVANEX.SystemDiagnostic.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        /// <summary>
        /// Stays null until ResourceManager is first read; the check is not locked, so two threads
        /// reading it at once may each build a manager, and the last one stored is kept.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Null by default, which GetString treats as the current thread's UI culture; setting it
        /// changes the culture for every property below.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, используемый этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must match the embedded resources name, otherwise GetString
                    // throws MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Welletec.GARVANEX.SystemDiagnostic.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string Welletec_Codes_SecretNet {
            get {
                // GetString returns null when the key is absent from every resource set searched,
                // so each of these properties can return null.
                return ResourceManager.GetString("Welletec_Codes_SecretNet", resourceCulture);
            }
        }
        
        public static string Welletec_UpgradeCodes {
            get {
                return ResourceManager.GetString("Welletec_UpgradeCodes", resourceCulture);
            }
        }
        
        public static string Complex_Install_Checker_Obsolete {
            get {
                return ResourceManager.GetString("Complex_Install_Checker_Obsolete", resourceCulture);
            }
        }
    }
}
