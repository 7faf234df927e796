/*
 * Carries one validation outcome: whether a warning exists, its message, the report section it
 * concerns with that section's parent, and any property validation errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class WarningModel
    {
        /// <summary>
        /// Leaves HasWarning false and every reference property null, Errors included.
        /// </summary>
        public WarningModel() { }

        public WarningModel(Boolean hasWarning, String message)
        {
            HasWarning = hasWarning;
            Message = message;
        }

        public Boolean HasWarning { get; set; }
        public String Message { get; set; }

        /// <summary>
        /// Раздел отчета, его родительский раздел и ошибки проверки свойств.
        /// </summary>
        public String SectionName { get; set; }
        public String SectionParentName { get; set; }
        public IEnumerable<ValidationResult> Errors { get; set; }
    }
}
