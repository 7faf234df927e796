/*
 * Plain data holders for a patch: its code, name, creation time and transforms. Each transform
 * names its target product, language, version and architecture, plus upgrade details.
 */
using System;
using System.Collections.Generic;


namespace Welletec.AU.Models.PatchInformationCollection
{
    public class PatchInformation
    {
        public string PatchCode { get; set; }
        /// <summary>
        /// Starts as an empty list so that callers can add transforms without a null check.
        /// </summary>
        public List<TransformInformation> Transforms { get; set; } = new List<TransformInformation>();
        public string Name { get; set; }
        public DateTime TimeCreate { get; set; }
    }

    public class TransformInformation
    {
        public string Filename { get; set; }
        public string TargetProductCode { get; set; }
        public int TargetLanguage { get; set; }
        public string TargetProductVersion { get; set; }
        public bool IsX64 { get; set; }

        public string IsX64Text => IsX64 ? "X64" : "X86";

        public string UpgradeProductCode { get; set; }
        public string UpgradeProductVersion { get; set; }
        public string UpgradeCode { get; set; }
    }
}
