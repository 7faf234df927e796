using System;
using System.Text.RegularExpressions;

namespace Welletec.Coredump.Sender.Service.Impls
{
    /// <summary>
    /// This masks file names with the listed extensions in free text, keeping only the extension
    /// and any surrounding quotes.
    /// </summary>
    class KompasFileAnonymizer : IDataAnonymizer
    {
        /// <summary>
        /// Кэшированный перечень всех проприетарных форматов файлов. 
        /// Склеено с |, как это требует регулярка.
        /// </summary>
        private static readonly string _proprietaryFileTypes = "cdw|frw|kdw|spw|a3d|t3d|m3d|cdt|frt|kdt|spt|a3t|t3t|m3t|dwg|dxf|igs|iges|rtf|txt|sat|jt|x_t|x_b|xmt_txt|xmt_bin|xmp_txt|xmp_bin|stp|step|stl|obj|c3d|prt|asm|sldprt|sldasm|ipt|iam|CATPart|CATProduct|3dxml|par|psm";

        /// <summary>
        /// Признак, что что дальше есть двойная или одинарная кавычки. В Python пришлось пользоваться именованными группами
        /// </summary>
        private static readonly string _quoteGroup = @"(?<quote>['""]+)?";

        /// <summary>
        /// Признак, что нам подходят любые символы, отличные от нуля, ибо в пути к файлу могут быть пробелы
        /// </summary>
        private static readonly string _conditionalGroup = @"(?(quote).*?|[\S]+)";

        /// <summary>
        /// All files group.
        /// Ищем само расширение.
        /// Спереди ставим точку, так как файл имеет только одно расширение.
        /// </summary>
        private static readonly string _filesGroup = $@"\.({_proprietaryFileTypes})";

        /// <summary>
        /// Если имеется в виду кавычка, то захватываем окончание, иначе, на чем остановились.
        /// </summary>
        private static readonly string _endOfPathGroup = @"(?(quote)['""]|\b)";

        /// <summary>
        /// Собираем воедино и ищем без учета регистра.
        /// </summary>
        private static Regex _filePathRegex = new(_quoteGroup + _conditionalGroup + _filesGroup + _endOfPathGroup,
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// A null or empty input is returned unchanged.
        /// </summary>
        public string AnonymizeUserData(string inputText)
        {
            if(string.IsNullOrEmpty(inputText)) { return inputText; }
            // Only the name is masked. For example, "C:\a b\x.cdw" becomes "*****.cdw", and the
            // quotes are kept when the match was quoted.
            return _filePathRegex.Replace(inputText, (m) =>
            {
                // Group 1 is the extension alternation inside _filesGroup. The optional quote
                // group is named, so it does not take a number.
                return $"{m.Groups["quote"].Value}{new string('*', 5)}.{m.Groups[1].Value}{m.Groups["quote"].Value}";
            });
        }
    }
}
