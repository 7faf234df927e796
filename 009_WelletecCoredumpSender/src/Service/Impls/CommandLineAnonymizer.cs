using System;
using System.IO;

namespace Welletec.Coredump.Sender.Service.Impls;
internal class CommandLineAnonymizer : IDataAnonymizer
{
    /// <summary>
    /// Splits on spaces, so a quoted argument containing spaces is handled as several tokens. The
    /// first token, the program, is kept.
    /// </summary>
    public string AnonymizeUserData(string inputText)
    {
        if (string.IsNullOrEmpty(inputText))
        {
            return inputText;
        }
        var strings = inputText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 1; i < strings.Length; i++)
        {
            var currentParameter = strings[i].Trim();
            string fileExtension;
            try
            {
                fileExtension = Path.GetExtension(currentParameter);
            }
            catch
            {
                fileExtension = string.Empty;
            }

            // Example: "/home/u/report.cdw" becomes "*****.cdw". Tokens starting with '-' without
            // an extension stay as they are.
            if (!string.IsNullOrEmpty(fileExtension))
            {
                strings[i] = "*****" + fileExtension;
            }
            else if (!currentParameter.StartsWith('-'))
            {
                strings[i] = "*****";
            }
        }
        return string.Join(" ", strings);
    }
}
