/*
 * Converts between a list of strings and one comma-separated string. When writing, it quotes
 * values that hold commas, quotes or line breaks. When reading, it splits on every comma and trims
 * each piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIConnectorWeb.MiscHelpers
{
    public static class CsvHelper
    {
        public static string ToCommaSeparatedString(IEnumerable<string> strings)
        {
            if (strings != null)
            {
                // Null items become empty fields. For example, ["a", null, "x,y"] gives a,,"x,y".
                return string.Join(",", strings.Select(x => x == null ? string.Empty : SafeToString(x)).ToArray());
            }

            return string.Empty;
        }

        private static string SafeToString(this string s)
        {
            // Example: the input say "hi" becomes "say ""hi""", with inner quotes doubled and the
            // whole value wrapped in quotes.
            if (s.Contains(",") || s.Contains("\r") || s.Contains("\n") || s.Contains("\""))
            {
                s = s.Replace("\"", "\"\"");
                s = $"\"{s}\"";
            }

            return s;
        }

        public static IEnumerable<string> FromCommaSeparatedString(string s)
        {
            var parsed = new List<string>();
            if (!string.IsNullOrEmpty(s))
            {
                // Empty pieces are dropped before trimming, so "a, b,,c" gives ["a", "b", "c"].
                var split = s.Split(new [] { ","}, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in split)
                {
                    parsed.Add(item.Trim());
                }
            }

            return parsed.AsReadOnly();
        }
    }
}
