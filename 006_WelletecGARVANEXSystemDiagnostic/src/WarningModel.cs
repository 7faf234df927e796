using System;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class WarningModel
    {
        /// <summary>
        /// Leaves HasWarning false and Message null.
        /// </summary>
        public WarningModel() { }

        public WarningModel(Boolean i, String m)
        {
            HasWarning = i;
            Message = m;
        }

        public Boolean HasWarning { get; set; }
        public String Message { get; set; }
    }
}
