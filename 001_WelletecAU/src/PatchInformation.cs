/*
 * Plain data describing one patch and the transforms it carries.
 */
using System;
using System.Collections.Generic;

namespace Welletec.AU
{
    public class PatchInformation
    {
        public string PatchCode { get; set; }
        /// <summary>
        /// Starts empty rather than null, unless reassigned.
        /// </summary>
        public List<TransformInformation> Transforms { get; set; } = new List<TransformInformation>();
        public string Name { get; set; }
        public DateTime TimeCreate { get; set; }
    }
}
