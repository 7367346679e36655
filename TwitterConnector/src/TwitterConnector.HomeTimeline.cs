/*
 * Builds the selector lists that turn a tweet or direct-message XML node into named column values.
 * initHomeTimelineLookup fills SELS_HomeTimeline with the tweet, user, place, geo and coordinate
 * selector groups, once at the node root and once again under retweeted_status. The builder
 * methods return closures over an XPath that either count matching nodes, read the first match's
 * child text, or comma-join the child texts of all matches. getDMTweetSelectors combines these
 * closures with plain XPath selectors into a fixed array for message_create events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml;
using static System.Environment;
using static System.String;

using APIConnectorInterfaces;
using static APIConnectorInterfaces.CONSTS.FormatStrings;
using static APIConnectorInterfaces.CONSTS.FolderAndFileNames;
using static APIConnectorInterfaces.CONSTS.ImportModelNames;
using static APIConnectorInterfaces.CONSTS.IO;

using static APIConnectorInterfaces.MyExtensions;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace TwitterConnector
{
    public partial class TwitterConnector : APIConnectorBase
    {
        #region ResourceSel definitions incl lookup list and App-life-time caching
        /// <summary>
        /// Entries are appended, so the order of these calls fixes the order of the selectors in
        /// SELS_HomeTimeline.
        /// </summary>
        private static void initHomeTimelineLookup()
        {
            // The empty prefix roots these selectors at the tweet node itself.
            SELS_HomeTimeline.AddRange(getTweetObjectSelectors(""));
            //retweeted_status is in result when tweet is retweet
            SELS_HomeTimeline.AddRange(getUserSelectors("user"));
            SELS_HomeTimeline.AddRange(getPlaceSelectors(""));
            SELS_HomeTimeline.AddRange(getGeoSelectorsSelectors(""));
            SELS_HomeTimeline.AddRange(getCoordSelectorsSelectors(""));

            // The same five groups are repeated under the retweeted_status prefix, with the user
            // group nested one level deeper at retweeted_status/user.
            SELS_HomeTimeline.AddRange(getTweetObjectSelectors("retweeted_status"));
            SELS_HomeTimeline.AddRange(getUserSelectors("retweeted_status/user"));
            SELS_HomeTimeline.AddRange(getPlaceSelectors("retweeted_status"));
            SELS_HomeTimeline.AddRange(getGeoSelectorsSelectors("retweeted_status"));
            SELS_HomeTimeline.AddRange(getCoordSelectorsSelectors("retweeted_status"));
        }
        #endregion

        #region function builders
        /// <summary>
        /// All three builders ignore the XmlNamespaceManager argument, so their XPaths must not
        /// rely on namespace prefixes.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> buildSubElementCountSelector(string xPath)
        {
            // The match count is boxed as an object, to go with the integer type set on the count
            // selectors.
            return (n,_) => { return n.SafeSelectNodes(xPath).Count; };
        }
        private static Func<XmlNode, XmlNamespaceManager, object> buildFirstValueSelector(string xPath, string innerElementName)
        {
            // Yields null when nothing matches, otherwise the inner text of the named child of the
            // first match in document order.
            return (n, _) => { var l = n.SafeSelectNodes(xPath); return l.Count > 0 ? l[0][innerElementName].InnerText : null; };
        }
        private static Func<XmlNode, XmlNamespaceManager, object> buildCommaSeparatedCombinerSelector(string xPath, string innerElementName)
        {
            return (n, _) => {

                var l = n.SafeSelectNodes(xPath);

                // Returns null rather than an empty string when there are no matches.
                if(l.Count == 0) { return null; }

                var s = new string[l.Count];

                int i = 0;
                // Matches are taken in document order, so hashtag nodes whose text children are
                // "a" and "b" produce "a,b".
                foreach (XmlNode urlNode in l)
                {
                    s[i++] = urlNode[innerElementName].InnerText;
                }
                return Join(",", s);
            };
        }
        #endregion

        #region child resource getter methods

        private static Selector[] getDMTweetSelectors(string xPathRootAndColPrefix = "")
        {
            // Each count selector is paired with a combiner over the same entities path, so both
            // values come from the same set of nodes.
            return new Selector[] {
                new SelectorXPath("id"),//1
                new SelectorFunction("created_at"){ GetValue = (n , xpm) =>
                     fromUnixTimeToLocal(
                    long.Parse(n["created_timestamp"].InnerText)/1000).EXT_ToStringInvariant(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING), Type = eDataType.datetime, FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING },
                new SelectorXPath("recipient_id", "message_create/target/recipient_id"),
                new SelectorXPath("sender_id", "message_create/sender_id"),
                new SelectorXPath("message_text","message_create/message_data/text"),
                new SelectorXPath(SelectorXPath.ePostProcessing.RETAIN_ORIGINAL){ XPath = "message_create/message_data/text", Name = "texmessage_text_urlEncoded"},//6
                new SelectorFunction{ Name="hashtag_count", GetValue = buildSubElementCountSelector("message_create/message_data/entities/hashtags"),Type = eDataType.integer},
                new SelectorFunction{ Name="hash_tags", GetValue = buildCommaSeparatedCombinerSelector("message_create/message_data/entities/hashtags","text")},
                new SelectorFunction{ Name="url_count", GetValue = buildSubElementCountSelector("message_create/message_data/entities/urls"),Type = eDataType.integer},
                new SelectorFunction{ Name="urls", GetValue = buildCommaSeparatedCombinerSelector("message_create/message_data/entities/urls","expanded_url") },//10
                new SelectorFunction{ Name="symbol_count", GetValue = buildSubElementCountSelector("message_create/message_data/entities/symbols"),Type = eDataType.integer},
                new SelectorFunction{ Name="symbols", GetValue = buildCommaSeparatedCombinerSelector("message_create/message_data/entities/symbols","text") },
                new SelectorFunction{ Name="mention_count", GetValue = buildSubElementCountSelector("message_create/message_data/entities/user_mentions"),Type = eDataType.integer},//13
                new SelectorFunction{ Name="mentions", GetValue = buildCommaSeparatedCombinerSelector("message_create/message_data/entities/user_mentions","screen_name") }
            };
        }
        #endregion
    }
}
