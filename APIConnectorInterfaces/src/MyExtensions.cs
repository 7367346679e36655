using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Extension methods shared by the engine, the host and the connectors.
    /// </summary>
    public static partial class MyExtensions
    {
        /// <summary>
        /// Compares only the letters and digits of both strings, so "Content-Type" and "contenttype"
        /// match; case is ignored unless ignoreCase is false. Two nulls match, one null does not.
        /// </summary>
        public static bool EXT_AreSameLetters(this string s, string other, bool ignoreCase = true)
        {
            if (s == null || other == null)
                return s == null && other == null;
            return string.Equals(LettersAndDigits(s), LettersAndDigits(other),
                ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        private static string LettersAndDigits(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray());

        public static string EXT_ToStringInvariant(this DateTime dateTime, string format)
        {
            return dateTime.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null gives null.
        /// </summary>
        public static string EXT_ToStringInvariant(this DateTime? dateTime, string format)
        {
            return dateTime?.EXT_ToStringInvariant(format);
        }

        /// <summary>
        /// Adds the list under name and returns the same dictionary, so calls can be chained.
        /// </summary>
        public static Dictionary<string, List<T>> EXT_AddTo<T>(this Dictionary<string, List<T>> dictionary, string name, List<T> items)
        {
            dictionary.Add(name, items);
            return dictionary;
        }

        public static string EXT_Join(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// Cuts s to at most maxLength characters; when it is cut, the suffix takes the place of
        /// the last characters so the result is still maxLength long.
        /// </summary>
        public static string EXT_CapLength(this string s, int maxLength, string suffix = "")
        {
            if (s == null || s.Length <= maxLength)
                return s;
            suffix = suffix ?? "";
            if (suffix.Length >= maxLength)
                return s.Substring(0, maxLength);
            return s.Substring(0, maxLength - suffix.Length) + suffix;
        }

        /// <summary>
        /// Several values under one key are joined with commas.
        /// </summary>
        public static Dictionary<string, string> EXT_ToDictionary(this NameValueCollection collection)
        {
            var result = new Dictionary<string, string>();
            foreach (string key in collection.AllKeys)
                if (key != null)
                    result[key] = collection[key];
            return result;
        }

        /// <summary>
        /// Header names are matched case-insensitively, as in the collection.
        /// </summary>
        public static Dictionary<string, string> EXT_ToDictionary(this WebHeaderCollection headers)
        {
            return new Dictionary<string, string>(((NameValueCollection)headers).EXT_ToDictionary(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null for a missing node or a text that is not a whole number.
        /// </summary>
        public static int? EXT_ParseInnerTextAsInt(this XmlNode node)
        {
            if (node == null)
                return null;
            return int.TryParse(node.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : (int?)null;
        }

        /// <summary>
        /// The value of the load URL's format parameter for this format.
        /// </summary>
        public static string EXT_ToQueryParam(this eResponseFormat format)
        {
            switch (format)
            {
                case eResponseFormat.TabSeparatedFile: return "tsv";
                case eResponseFormat.CommaSeparatedFile: return "csv";
                case eResponseFormat.HtmlTable: return "html";
                case eResponseFormat.QvxFile: return "qvx";
                case eResponseFormat.Xml: return "xml";
                case eResponseFormat.Json: return "json";
                default: return "raw";
            }
        }

        public static string EXT_ToTitleCase(this string s)
        {
            return s == null ? null : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant());
        }

        /// <summary>
        /// True when some key equal to key, ignoring case, holds value, ignoring case.
        /// </summary>
        public static bool EXT_CaseInsensitiveMatch(this NameValueCollection collection, string key, string value)
        {
            return collection.AllKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)
                && string.Equals(collection[k], value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The nodes the XPath selects, as a list; empty (never null) when the node is null or
        /// nothing matches.
        /// </summary>
        public static IList<XmlNode> SafeSelectNodes(this XmlNode node, string xpath, XmlNamespaceManager namespaceManager = null)
        {
            if (node == null)
                return new List<XmlNode>();
            XmlNodeList nodes = namespaceManager == null ? node.SelectNodes(xpath) : node.SelectNodes(xpath, namespaceManager);
            return nodes == null ? new List<XmlNode>() : nodes.Cast<XmlNode>().ToList();
        }
    }
}
