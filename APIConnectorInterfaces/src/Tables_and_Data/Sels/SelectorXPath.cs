using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace APIConnectorInterfaces.Tables_and_Data.Sels
{
    /// <summary>
    /// Reads a cell from an XPath relative to the row node: the text of the first match, or
    /// DefaultValue when nothing matches.
    /// </summary>
    public class SelectorXPath : Selector
    {
        /// <summary>
        /// What to do with the selected text before it becomes the cell value.
        /// </summary>
        public enum ePostProcessing
        {
            None = 0,
            RETAIN_ORIGINAL = None,

            URL_ENCODED = 1,
            URLEncode = URL_ENCODED,
            UrlEncode = URL_ENCODED,
        }

        public SelectorXPath()
        {
        }

        /// <summary>
        /// Uses the XPath as the column name too.
        /// </summary>
        public SelectorXPath(string expr_XPath)
        {
            XPath = expr_XPath;
            Name = expr_XPath;
        }

        public SelectorXPath(string expr_Name, string expr_XPath)
        {
            Name = expr_Name;
            XPath = expr_XPath;
        }

        public SelectorXPath(ePostProcessing postProcessing)
        {
            PostProcessing = postProcessing;
        }

        /// <summary>
        /// Relative to the row node; may use prefixes bound in the namespace manager. Null or
        /// empty means no source, so the cell is DefaultValue.
        /// </summary>
        public string XPath { get; set; }

        /// <summary>
        /// The cell value when the XPath (or RegEx) finds nothing.
        /// </summary>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Applied to the selected text: the cell is capture group 1 when the pattern has one,
        /// else the whole match; no match counts as nothing found.
        /// </summary>
        public string RegEx { get; set; }

        public ePostProcessing PostProcessing { get; set; }

        public override object Evaluate(XmlNode row, XmlNamespaceManager nsm)
        {
            string text = SelectText(row, nsm, XPath);
            if (text == null)
            {
                return DefaultValue;
            }
            return Finish(text);
        }

        /// <summary>
        /// The text of the first node the XPath selects, or null when there is none.
        /// </summary>
        protected static string SelectText(XmlNode row, XmlNamespaceManager nsm, string xpath)
        {
            if (row == null || string.IsNullOrEmpty(xpath))
            {
                return null;
            }
            XmlNode node = nsm == null ? row.SelectSingleNode(xpath) : row.SelectSingleNode(xpath, nsm);
            return node?.InnerText;
        }

        /// <summary>
        /// Applies RegEx and post-processing to found text; DefaultValue when RegEx does not match.
        /// </summary>
        protected object Finish(string text)
        {
            if (!string.IsNullOrEmpty(RegEx))
            {
                Match m = Regex.Match(text, RegEx);
                if (!m.Success)
                {
                    return DefaultValue;
                }
                text = m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
            }

            switch (PostProcessing)
            {
                case ePostProcessing.URL_ENCODED:
                    return UrlEncode(text);
                default:
                    return text;
            }
        }

        /// <summary>
        /// RFC 3986 percent-encoding (space is %20), in chunks because older frameworks refuse
        /// long strings in Uri.EscapeDataString.
        /// </summary>
        private static string UrlEncode(string text)
        {
            const int chunk = 30000;
            if (text.Length <= chunk)
            {
                return Uri.EscapeDataString(text);
            }
            var sb = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                int len = Math.Min(chunk, text.Length - i);
                // Keep a surrogate pair in one chunk.
                if (i + len < text.Length && char.IsHighSurrogate(text[i + len - 1]))
                {
                    len--;
                }
                sb.Append(Uri.EscapeDataString(text.Substring(i, len)));
                i += len;
            }
            return sb.ToString();
        }
    }
}
