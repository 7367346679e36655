using System;
using APIConnectorInterfaces.Helpers;
using APIConnectorWeb.Services.Deploy;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using APIConnectorInterfaces;

namespace APIConnectorWeb.MiscHelpers
{
    public static class WebEditionHelpers
    {
        public static readonly string DEFAULT_NON_GUID = "DEFAULT0-0000-0000-0000-000000000000";
        
        /// <summary>
        /// Render a change log notes string as HTML
        /// </summary>
        /// <param name="raw">Input (standard change log) string</param>
        /// <returns>Output html .net encoded string</returns>
        internal static string ConvertChangeLogToHTML(this string raw)
        {
            // Headings are turned into tags before line breaks, because ReplaceWikiHeadingTags
            // reads the text line by line.
            raw = ReplaceWikiHeadingTags(raw, "<span class='changeLogHeading'>", "</span>");
            raw = raw.Replace(Environment.NewLine, "<br />");
            return raw;
        }

        /// <summary>
        /// Parses raw string looking for links/URLS.
        /// </summary>
        /// <param name="txt">Input (unknown) test</param>
        /// <returns>Text with links/URLs wrapped in href tags</returns>
        internal static string AddLinks(this string txt)
        {
            try
            {
                // "&amp;" inside the character classes only adds the characters &, a, m, p and ;
                // to the allowed set.
                var re = "((http|ftp|https):\\/\\/[\\w\\-_]+(\\.[\\w\\-_]+)+([\\|\\w\\-\\.,@?^=%&amp;:/~\\+#]*[\\w\\-\\@?^=%&amp;/~\\+#])?)";
                return Regex.Replace(txt, re, "<a target='_blank' href='$1'>$1</a>");
            }
            catch (Exception ex)
            {
                // Any regex failure leaves the text unchanged, including a null argument.
                return txt;
            }
        }
        /// <summary>
        /// Replace Wiki style heading marker chars with HTML
        /// </summary>
        /// <param name="txt">Input (wiki flavor) style text</param>
        /// <param name="openTag">HTML opening tag</param>
        /// <param name="closeTag">HTML closing tag</param>
        /// <returns>Output (HTML tagged) text</returns>
        public static string ReplaceWikiHeadingTags(string txt, string openTag,
            string closeTag)
        {
            // Each line is trimmed, and line endings are rewritten as Environment.NewLine with
            // none after the last line.
            var sr = new StringReader(txt);
            string line = sr.ReadLine();
            var sb = new StringBuilder();
            while (line != null)
            {
                line = line.Trim();
                var re = @"^(__)(.*)(__)";
                // First pass: a leading "__" becomes openTag. Second pass: the last "__" after the
                // tag becomes closeTag. So "__Fixes__ list" gives openTag + "Fixes" + closeTag + "
                // list".
                var heading = Regex.Replace(Regex.Replace(line, re, openTag + "$2$3"), "(" + openTag + ")(.*)(__)(.*)", "$1$2" + closeTag + "$4");
                sb.Append(heading);
                line = sr.ReadLine();
                if (line != null)
                {
                    sb.Append(Environment.NewLine);
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// Convert (properly formatted) XML to plain text, indenting sub elements.
        /// </summary>
        /// <param name="xml">Input (well-formed) XML string</param>
        /// <returns>Output (indented) plain text</returns>
        internal static string ConvertXMLToIndentedPlainText(string xml)
        {
            // Throws on XML that is not well-formed. The output uses four-space indentation.
            var xd = Xml.CreateSafeXmlDocument();
            xd.LoadXml(xml);
            using (var sw = new StringWriter())
            {
                using (var xtw = new XmlTextWriter(sw))
                {
                    xtw.Formatting = Formatting.Indented;
                    xtw.Indentation = 4;
                    xd.WriteContentTo(xtw);
                    xml = sw.ToString();
                    return xml;
                }
            }
        }

        /// <summary>
        /// Each returned delegate has its own cache that never expires. Null results are not
        /// stored, so they are fetched again next time. Two calls running at once may both call
        /// func.
        /// </summary>
        public static Func<G, T> CreateSimpleCacheVersion<G, T>(Func<G, T> func) where T : class
        {
            IDictionary<G, T> _fastLookup = new ConcurrentDictionary<G, T>();
            return (identifier) =>
            {
                if (_fastLookup.ContainsKey(identifier))
                {
                    return _fastLookup[identifier];
                }

                var answer = func(identifier);
                if (answer != null)
                {
                    _fastLookup[identifier] = answer;
                    return answer;
                }

                return null;
            };
        }

        /// <summary>
        /// Parses stream contents as individual json string and deserializes to object.
        /// </summary>
        /// <typeparam name="T">json model type</typeparam>
        /// <param name="stream">request stream</param>
        /// <returns>deserialized model</returns>
        public static T DeserializeRequest<T>(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                return Json.FromJson<T>(reader.ReadToEnd());
            }
        }
        
        /// <summary>
        /// Only the app-root token is replaced; any other tokens stay in the text.
        /// </summary>
        internal static string ReplaceAppRootConfigToken(string stringWithTokens, string appRoot)
        {
            return ReplaceConfigTokens(stringWithTokens, new Dictionary<string, string> { { Services.Deploy.DEPLOY_CONFIG_TOKENS.app_root, appRoot } });
        }

        internal static string ReplaceConfigTokens(string stringWithTokens, string appRoot, string userId)
        {
            return ReplaceConfigTokens(stringWithTokens, new Dictionary<string, string> { { Services.Deploy.DEPLOY_CONFIG_TOKENS.app_root, appRoot}, {Services.Deploy.DEPLOY_CONFIG_TOKENS.user_id, userId } });    
        }

        internal static string ReplaceConfigTokens(string stringWithTokens, string appRoot, string connectorId, string userId)
        {
            return ReplaceConfigTokens(stringWithTokens, new Dictionary<string, string>
            {
                { Services.Deploy.DEPLOY_CONFIG_TOKENS.app_root, appRoot },
                { Services.Deploy.DEPLOY_CONFIG_TOKENS.connector_id, connectorId },
                { Services.Deploy.DEPLOY_CONFIG_TOKENS.user_id, userId }
            });    
        }

        private static string ReplaceConfigTokens(string stringWithTokens, IDictionary<string, string> tokensAndValues)
        {
            // Tokens are replaced in dictionary order, so a value that contains another token may
            // or may not be expanded.
            var sb = new StringBuilder(stringWithTokens);
            foreach (var pair in tokensAndValues)
            {
                sb.Replace(pair.Key, pair.Value);
            }

            return sb.ToString();
        }

        internal static Stream ReadFileAsStream(string fullFilePat)
        {
            // The caller owns the returned stream and must dispose it.
            return File.OpenRead(fullFilePat);
        }
    }
 
}
