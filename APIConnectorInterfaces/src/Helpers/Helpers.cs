using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// Reached as "Helpers" from files that import APIConnectorInterfaces.Helpers: a few helpers of
    /// its own, and nested classes so that Helpers.Json.X and the like also resolve there.
    /// </summary>
    public static class Helpers
    {
        public class Json : APIConnectorInterfaces.Helpers.Json { }

        public class Xml : APIConnectorInterfaces.Helpers.Xml { }

        public class Util : APIConnectorInterfaces.Helpers.Util { }

        public class Security : APIConnectorInterfaces.Helpers.Security { }

        public class Parsing : APIConnectorInterfaces.Helpers.Parsing { }

        public class UnixTime : APIConnectorInterfaces.Helpers.UnixTime { }

        public class Files : APIConnectorInterfaces.Helpers.Files { }

        public class StringHelpers : APIConnectorInterfaces.Helpers.StringHelpers { }

        public class Throttling : APIConnectorInterfaces.Helpers.Throttling { }

        public class InitialParamValues : APIConnectorInterfaces.Helpers.InitialParamValues { }

        public class Web : APIConnectorInterfaces.Helpers.Web { }

        /// <summary>
        /// Removes every whitespace character, e.g. "a, b ,c" gives "a,b,c"; null stays null.
        /// </summary>
        public static string RemoveAllWhiteSpaceString(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Splits start..end (both included) into consecutive ranges of at most days days, e.g.
        /// 1 Jan to 15 Feb by 30 gives (1 Jan, 30 Jan) and (31 Jan, 15 Feb). Empty when end is
        /// before start.
        /// </summary>
        public static List<Tuple<DateTime, DateTime>> GetDateRanges(DateTime start, DateTime end, int days)
        {
            if (days < 1)
                throw new ArgumentOutOfRangeException(nameof(days), "Must be at least 1.");
            var ranges = new List<Tuple<DateTime, DateTime>>();
            for (var from = start; from <= end; from = from.AddDays(days))
            {
                var to = from.AddDays(days - 1);
                ranges.Add(Tuple.Create(from, to > end ? end : to));
            }
            return ranges;
        }

        /// <summary>
        /// A column name a load script can load inside [ ] or " ": control characters are dropped, '[' and
        /// ']' become '(' and ')', '"' becomes '\'', surrounding spaces are trimmed.
        /// </summary>
        public static string EnsureColNameQlikCompatible(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            var sb = new StringBuilder(name.Length);
            foreach (var c in name)
            {
                if (char.IsControl(c))
                    continue;
                sb.Append(c == '[' ? '(' : c == ']' ? ')' : c == '"' ? '\'' : c);
            }
            return sb.ToString().Trim();
        }
    }
}
