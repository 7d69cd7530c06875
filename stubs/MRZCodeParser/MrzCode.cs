// Stand-in for the MRZCodeParser library (see README): parses the machine-readable zone of
// passports (TD3) and identity cards (TD1, TD2), as ICAO 9303 lays them out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MRZCodeParser
{
    public enum CodeType { Unknown, TD1, TD2, TD3 }

    public enum FieldType { DocumentType, Country, Name, DocumentNumber, DateOfBirth }

    public class MrzCode
    {
        readonly Dictionary<FieldType, string> fields = new Dictionary<FieldType, string>();

        public CodeType Type { get; private set; }

        public string this[FieldType field] => fields.TryGetValue(field, out var value) ? value : string.Empty;

        /// <summary>
        /// The lines may be split by line breaks or run together; text that is no MRZ, or whose
        /// check digits fail, gives CodeType.Unknown.
        /// </summary>
        public static MrzCode Parse(string text)
        {
            var code = new MrzCode();
            var zone = Regex.Replace(text ?? string.Empty, @"\s", string.Empty).ToUpperInvariant();
            if (!Regex.IsMatch(zone, "^[A-Z0-9<]+$")) return code;

            string number, numberCheck, birth, birthCheck, name;
            CodeType type;
            if (zone.Length == 88 || zone.Length == 72)
            {
                // TD3 and TD2: two lines of 44 or 36; the name fills the rest of the first line.
                var width = zone.Length / 2;
                type = width == 44 ? CodeType.TD3 : CodeType.TD2;
                name = zone.Substring(5, width - 5);
                number = zone.Substring(width, 9);
                numberCheck = zone.Substring(width + 9, 1);
                birth = zone.Substring(width + 13, 6);
                birthCheck = zone.Substring(width + 19, 1);
            }
            else if (zone.Length == 90)
            {
                // TD1: three lines of 30; the number is on the first, the birth date on the second
                // and the name on the third.
                type = CodeType.TD1;
                number = zone.Substring(5, 9);
                numberCheck = zone.Substring(14, 1);
                birth = zone.Substring(30, 6);
                birthCheck = zone.Substring(36, 1);
                name = zone.Substring(60, 30);
            }
            else return code;

            if (CheckDigit(number) != numberCheck || CheckDigit(birth) != birthCheck) return code;

            var names = name.Split(new[] { "<<" }, 2, StringSplitOptions.None).Select(x => x.Replace('<', ' ').Trim()).ToArray();
            code.Type = type;
            code.fields[FieldType.DocumentType] = zone.Substring(0, 2).TrimEnd('<');
            code.fields[FieldType.Country] = zone.Substring(2, 3).TrimEnd('<');
            code.fields[FieldType.DocumentNumber] = number.TrimEnd('<');
            code.fields[FieldType.DateOfBirth] = birth;
            code.fields[FieldType.Name] = names.Length == 2 && names[1].Length > 0 ? $"{names[0]}, {names[1]}" : names[0];
            return code;
        }

        /// <summary>ICAO 9303 check digit: weights 7, 3, 1; digits as such, A-Z as 10-35, '&lt;' as 0.</summary>
        static string CheckDigit(string value)
        {
            var sum = 0;
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                var v = char.IsDigit(c) ? c - '0' : char.IsLetter(c) ? c - 'A' + 10 : 0;
                sum += v * new[] { 7, 3, 1 }[i % 3];
            }
            return (sum % 10).ToString();
        }
    }
}
