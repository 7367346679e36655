using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace APIConnectorInterfaces.Tables_and_Data.Sels
{
    /// <summary>
    /// Ready-made SelectorFunctions for values that span several nodes or need converting.
    /// </summary>
    public static class SelectorCreator
    {
        /// <summary>
        /// The text of every node the XPath selects, joined with a bare comma ("a,b,c"); empty
        /// when nothing matches.
        /// </summary>
        public static SelectorFunction CreateConcatenatorSelectorFunction(string xpath, string name, eDataType type)
        {
            return new SelectorFunction(name)
            {
                Type = type,
                GetValue = (n, nsm) => string.Join(",", SelectAllText(n, nsm, xpath)),
            };
        }

        /// <summary>
        /// Like CreateConcatenatorSelectorFunction, but a value holding a comma, quote or line
        /// break is quoted CSV-style, so the result splits back into the same values.
        /// </summary>
        public static SelectorFunction ConcatenateToCsv(string xpath, string name, eDataType type)
        {
            return new SelectorFunction(name)
            {
                Type = type,
                GetValue = (n, nsm) => string.Join(",", SelectAllText(n, nsm, xpath).Select(CsvField)),
            };
        }

        /// <summary>
        /// The text of every node the XPath selects as a List&lt;string&gt; (empty when nothing
        /// matches); the cell holds the list object itself.
        /// </summary>
        public static SelectorFunction ConcatenateToList(string xpath, string name, eDataType type)
        {
            return new SelectorFunction(name)
            {
                Type = type,
                GetValue = (n, nsm) => SelectAllText(n, nsm, xpath).ToList(),
            };
        }

        /// <summary>
        /// Reads seconds since 1970-01-01 UTC and gives the UTC time as text in
        /// CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING (also the FormatString); null when the
        /// node is missing, empty, not a number or out of DateTime's range.
        /// </summary>
        public static SelectorFunction UnixEpochToUtc(string xpath, string name)
        {
            return new SelectorFunction(name)
            {
                Type = eDataType.Datetime,
                FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING,
                GetValue = (n, nsm) =>
                {
                    string text = SelectAllText(n, nsm, xpath).FirstOrDefault();
                    double seconds;
                    if (string.IsNullOrWhiteSpace(text)
                        || !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                    {
                        return null;
                    }
                    try
                    {
                        return Helpers.UnixTime.ConvertFromUnixTimeToUtc(seconds)
                            .EXT_ToStringInvariant(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // Outside the years DateTime can hold.
                        return null;
                    }
                },
            };
        }

        private static IEnumerable<string> SelectAllText(XmlNode n, XmlNamespaceManager nsm, string xpath)
        {
            return n.SafeSelectNodes(xpath, nsm).Select(x => x.InnerText);
        }

        private static string CsvField(string value)
        {
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
