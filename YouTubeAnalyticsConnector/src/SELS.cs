/*
 * Declares the fixed selector lists used to turn converted XML nodes into table columns, pairing
 * each source path with the output column name. CHANNELS is applied to the DATA/items nodes of the
 * channel response. USER uses x:-prefixed paths and derives one extra column through a regular
 * expression.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

namespace YouTubeAnalyticsConnector
{
    class SELS
    {
        /// <summary>
        /// Column order follows list order: id, kind, etag and snippet_title. Paths are relative to
        /// each DATA/items node, so every item yields one row.
        /// </summary>
        internal static List<Selector> CHANNELS = new List<Selector>() {
            new SelectorXPath() { XPath = "id", Name = "id" },
            new SelectorXPath() { XPath = "kind", Name = "kind" },
            new SelectorXPath() { XPath = "etag", Name = "etag" },
            new SelectorXPath() { XPath = "snippet/title", Name = "snippet_title" },
        };

        /// <summary>
        /// Matches the trailing run of letters, digits, underscores and hyphens at the end of the
        /// string, so a value ending in "/abc_1-X" yields "abc_1-X".
        /// </summary>
        private const string USERID_REGEX = "([A-Za-z0-9_-]*)$";

        /// <summary>
        /// Reads x:id twice: once verbatim as id, and once through USERID_REGEX to keep only its
        /// trailing segment as userId.
        /// </summary>
        internal static List<Selector> USER = new List<Selector>() {
            new SelectorXPath() { XPath = "x:id", Name = "id" },
            new SelectorXPath() { XPath = "x:id", Name = "userId", RegEx = USERID_REGEX },
            new SelectorXPath() { XPath = "x:published", Name = "published" },
            new SelectorXPath() { XPath = "x:updated", Name = "updated" },
            new SelectorXPath() { XPath = "x:title", Name = "title" },
        };
    }
}
