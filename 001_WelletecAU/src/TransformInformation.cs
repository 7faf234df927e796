/*
 * Plain data describing one transform file, covering the product it targets and its upgrade
 * details.
 */
namespace Welletec.AU
{
    public class TransformInformation
    {
        public string Filename { get; set; }
        public string TargetProductCode { get; set; }
        public int TargetLanguage { get; set; }
        public string TargetProductVersion { get; set; }
        public bool IsX64 { get; set; }
        /// <summary>
        /// Derived text with no setter: "X64" when IsX64 is true, otherwise "X86".
        /// </summary>
        public string IsX64Text => IsX64 ? "X64" : "X86";
        public string UpgradeProductCode { get; set; }
        public string UpgradeProductVersion { get; set; }
        public string UpgradeCode { get; set; }
    }
}
