/*
 * Validates this object's own properties, then appends the errors of each folder, and returns them
 * all under the fixed "Файловая система" section with no parent section.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public partial class FileSystemInfo
    {
        public WarningModel Validate()
        {
            this.ValidateAllProperties();

            List<ValidationResult> ErrorsList = new List<ValidationResult>();

            ErrorsList.AddRange(this.GetErrors(null));

            // A null Folders skips the folder checks and leaves only the object's own errors.
            if(Folders != null)
            {
                foreach (FolderInfo folder in Folders)
                {
                    ErrorsList.AddRange(folder.Validate().Errors);
                }
            }

            return new WarningModel() {  SectionName = "Файловая система", SectionParentName = null, Errors = ErrorsList };
        }
    }
}
