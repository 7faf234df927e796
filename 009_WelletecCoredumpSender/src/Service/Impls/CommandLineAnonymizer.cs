/*
 * Masks a space-separated command line, keeping the first token and tokens starting with '-';
 * other tokens become ***** plus any extension, e.g. "app -v /home/u/a.txt foo" becomes "app -v
 * *****.txt *****".
 */
using System;
using System.IO;

namespace Welletec.Coredump.Sender.Service.Impls;
internal class CommandLineAnonymizer : IDataAnonymizer
{
    public string AnonymizeUserData(string inputText)
    {
        if (string.IsNullOrEmpty(inputText))
        {
            return inputText;
        }
        var parts = inputText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 1; i < parts.Length; i++)
        {
            var currentParameter = parts[i].Trim();
            string fileExtension;
            try
            {
                // A token that makes Path.GetExtension throw counts as having no extension; a dash
                // token with an extension, like -o=a.txt, is still masked.
                fileExtension = Path.GetExtension(currentParameter);
            }
            catch
            {
                fileExtension = string.Empty;
            }

            if (!string.IsNullOrEmpty(fileExtension))
            {
                parts[i] = "*****" + fileExtension;
            }
            else if (!currentParameter.StartsWith('-'))
            {
                parts[i] = "*****";
            }
        }
        return string.Join(" ", parts);
    }
}
