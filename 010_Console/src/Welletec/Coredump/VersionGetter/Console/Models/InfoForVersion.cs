/*
 * Holds the two paths Program passes to the version service, each marked required with a
 * data-annotation message.
 */
using System.ComponentModel.DataAnnotations;

namespace Welletec.Coredump.VersionGetter.Console.Models;

public class InfoForVersion
{
    [Required(ErrorMessage = "AppExecutablePath is required")]
    public string AppExecutablePath { get; set; }

    [Required(ErrorMessage = "OutputDirectoryPath is required")]
    public string OutputDirectoryPath { get; set; }
}
