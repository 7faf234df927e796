using System;
using System.Linq;
using System.Text;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public static class StringExtension
    {
        /// <summary>
        /// Первые Length символов строки (вся строка, если она короче).
        /// </summary>
        public static string Left(this string Value, int Length) =>
            Value == null || Value.Length <= Length ? Value : Value.Substring(0, Length);

        /// <summary>
        /// Строка в кодировке 1251, прочитанная как 866, содержит псевдографику вместо
        /// кириллицы: такие строки декодируются заново, прочие возвращаются как есть.
        /// </summary>
        public static string CheckEncoding(this string Value)
        {
            if (Value == null || !Value.Any(c => c >= '\u2500' && c <= '\u257F'))
                return Value;
            return Encoding.GetEncoding(1251).GetString(Encoding.GetEncoding(866).GetBytes(Value));
        }

        public static string NotNull(string Value) => Value ?? "";

        /// <summary>
        /// Дата и время без долей секунды, как они пишутся в XML.
        /// </summary>
        public static DateTime JustDateTime(this DateTime Value) =>
            new DateTime(Value.Year, Value.Month, Value.Day, Value.Hour, Value.Minute, Value.Second, Value.Kind);
    }
}
