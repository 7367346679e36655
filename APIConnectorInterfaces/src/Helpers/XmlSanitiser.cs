/*
 * Cleans text for strict XML parsing in two passes: a character scan drops raw characters that
 * XmlConvert.IsXmlChar rejects but keeps well-formed surrogate pairs, then a regex removes numeric
 * character references whose code point lies outside the XML 1.0 Char ranges.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Strips what XML 1.0 does not allow, so strict parsers accept the text.
    /// </summary>
    public static class XmlSanitiser
    {
        private static readonly Regex CharacterReference = new Regex("&#(x[0-9a-fA-F]+|[0-9]+);", RegexOptions.Compiled);

        /// <summary>
        /// Removes invalid characters (control characters, lone surrogates, U+FFFE/U+FFFF) and
        /// character references to them, e.g. "&amp;#x1;". Null gives null.
        /// </summary>
        public static string SanitiseForQlik(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return xml;

            var sb = new StringBuilder(xml.Length);
            for (int i = 0; i < xml.Length; i++)
            {
                char c = xml[i];
                // IsXmlChar rejects each surrogate half on its own, so a valid pair is copied
                // whole here, while a lone surrogate reaches the next test and is dropped.
                if (char.IsHighSurrogate(c) && i + 1 < xml.Length && char.IsLowSurrogate(xml[i + 1]))
                {
                    // The pre-increment moves past the low surrogate so it is not examined a
                    // second time.
                    sb.Append(c).Append(xml[++i]);
                }
                else if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
            }

            // This pass has to run after the scan, because "&#x1;" is plain ASCII text there; it
            // is removed now, while "&#x41;" is kept.
            return CharacterReference.Replace(sb.ToString(), m => IsAllowedCodePoint(m.Groups[1].Value) ? m.Value : "");
        }

        private static bool IsAllowedCodePoint(string reference)
        {
            // Example: "x1F" parses as hex 31, which is below 0x20 and is not tab, line feed or
            // carriage return, so the result is false; digits too long for a long fail TryParse
            // and are also removed.
            bool ok = reference[0] == 'x'
                ? long.TryParse(reference.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long cp)
                : long.TryParse(reference, NumberStyles.None, CultureInfo.InvariantCulture, out cp);
            if (!ok)
                return false;
            return cp == 0x9 || cp == 0xA || cp == 0xD
                   || (cp >= 0x20 && cp <= 0xD7FF)
                   || (cp >= 0xE000 && cp <= 0xFFFD)
                   || (cp >= 0x10000 && cp <= 0x10FFFF);
        }
    }
}
