using APIConnectorInterfaces;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

namespace TextAnalyser_RepustateConnector
{
    class SELS
    {
        /// <summary>
        /// The three reserved row-key selectors come first so each sentiment row can be matched
        /// back to the input row it came from. "status" falls back to "OK" when the reply has no
        /// status element.
        /// </summary>
        internal static List<Selector> SentimentWithRowKeys = new List<Selector>
        {
            new SelectorXPath(ReservedParameterNames.rowKey),
            new SelectorXPath(ReservedParameterNames.rowKey2),
            new SelectorXPath(ReservedParameterNames.rowKey3),
            new SelectorXPath("status"){DefaultValue="OK"},
            new SelectorXPath("score")
        };

        /// <summary>
        /// Has the delegate shape SelectorFunction expects (node, namespace manager); the namespace
        /// manager is not used because the path has no prefix.
        /// </summary>
        static string ListSentimetTexts(XmlNode n, XmlNamespaceManager nsm)
        {
            // Every "sentiment_text" under the node is joined with commas, in document order, so a
            // category with two sentiment texts yields one column such as "Falling,Rising". If
            // there are no matches the result is an empty string.
            var elements = n.SafeSelectNodes(".//sentiment_text").Select(node => node.InnerText);
            return string.Join(",", elements);
        }

        /// <summary>
        /// Has the same delegate shape as ListSentimetTexts; the namespace manager is not used here
        /// either.
        /// </summary>
        static string ListClassifications(XmlNode n, XmlNamespaceManager nsm)
        {
            // Each "classifications" child's inner text becomes one item in the joined value; a
            // node with none gives an empty string, not null. Values that themselves contain
            // commas cannot be told apart after joining.
            var elements = n.SafeSelectNodes("classifications").Select(node => node.InnerText);
            return string.Join(",", elements);
        }
        // Selectors starting in XPath will  be returned neatly by the library
        // Selectors with Functions are executed on the node to get the proper result

        internal static readonly List<Selector> ENTITIES = new List<Selector>{
            new SelectorFunction("classifications"){GetValue = ListClassifications, Type=eDataType.XML},
            new SelectorXPath("title")
        };

        /// <summary>
        /// The XPath "." takes the matched node itself, so each theme row is the whole text of that
        /// node under the column "theme".
        /// </summary>
        internal static readonly List<Selector> THEMES = new List<Selector>
        {
            new SelectorXPath(){XPath=".", Name="theme", Type=eDataType.XML}
        };

        // <category sentiment="NEU">
        //    <score>0.36035871000000002</score>
        //    <chunk>instance of clash</chunk>
        //    <pos>
        //        <noun>clash</noun>
        //    </pos>
        //    <semantica>
        //        <domain>narrative generic</domain>
        //        <sentiment_text>Falling</sentiment_text>
        //    </semantica>
        //    <scored>Y</scored>
        //    <sentiment_topic>clash</sentiment_topic>
        //    <sentiment_count>0</sentiment_count>
        //    <weight>0.36035871000000002</weight>
        // </category>

        internal static readonly List<Selector> CATEGORIES = new List<Selector>
        {
            new SelectorFunction("category"){GetValue=((n,_) =>  XmlConvert.DecodeName(n.Name) )},
            new SelectorXPath("chunk"),
            new SelectorXPath("score"){Type=eDataType.Real},
            new SelectorFunction("sentiment_text"){GetValue = ListSentimetTexts, Type=eDataType.XML},
            new SelectorXPath("sentiment_topic")
        };

        //         The following are examples of the format of the response returned by the API, for each of the API methods.

        //For /v4/sentiment/ call:
        //< repustate version="4">
        //    <status>OK</status>
        //    <language_read>en</language_read>
        //    <score>0.4225</score>
        //    <breakdown score="random">2</breakdown>
        //</repustate>
        internal static readonly List<Selector> SENTIMENT  = new List<Selector>
        {
            new SelectorXPath(){XPath="score", Name="score", Type=eDataType.Real},
            new SelectorXPath(){XPath="status", Name="status", Type=eDataType.XML}
        };

        //For pos_chunk call:
        //< repustate version="4">
        //    <status>OK</status>
        //    <language_read>en</language_read>
        //    <negative>this is really sick bro</negative>
        //    <neutral>very incorrectly</neutral>
        //    <totalNegative>1.000</totalNegative>
        //    <totalNeutral>-1.000</totalNeutral>
        //</repustate>
        internal static readonly List<Selector> SENTIMENTCHUNKED = new List<Selector>
        {
            new SelectorXPath(){XPath="chunk", Name="chunk", Type=eDataType.XML},
            new SelectorXPath(){XPath="score", Name="score", Type=eDataType.Real},
        };

        //For pos_topic call:
        //< repustate version="4">
        //    <status>OK</status>
        //    <language_read>en</language_read>
        //    <topics>
        //        <topic>
        //            <score>-1.000</score>
        //            <negative>this is really sick bro</negative>
        //        </topic>
        //        <topic>
        //            <score>-1.000</score>
        //            <negative>very incorrectly</negative>
        //        </topic>
        //    </topics>
        //    <matrix>
        //        <totalNegative>1.000</totalNegative>
        //        <totalNeutral>-1.000</totalNeutral>
        //        <SN_negative>0.000</SN_negative>
        //        <SN_positive>0.000</SN_positive>
        //    </matrix>
        //</repustate>

        internal static readonly List<Selector> SENTIMENTBYTOPIC = new List<Selector>
        {
            new SelectorXPath(){XPath="topic", Name="topic", Type=eDataType.XML},
            new SelectorXPath(){XPath="score", Name="score", Type=eDataType.Real},
            new SelectorXPath(){XPath="freq", Name="frequency", Type=eDataType.XML}
        };

        //        v3/lang_detect response:
        // <repustate version="3">
        //    <status>OK</status>
        //    <language>en</language>
        // </repustate>
        internal static readonly List<Selector> LANGUAGE = new List<Selector>
        {
            new SelectorXPath(){XPath="status", Name="status", Type=eDataType.XML},
            new SelectorXPath(){XPath="language", Name="language", Type=eDataType.XML}
        };

        //        v3/part_of_speech response:
        // <repustate version="3">
        //    <status>OK</status>
        //    <POS>
        //        <language>en</language>
        //        <item>
        //            <word>I</word>
        //            <tag>pronoun</tag>
        //        </item>
        //        <item>
        //            <word>love</word>
        //            <tag>verb</tag>
        // </item>
        //    </POS>
        // </repustate>

        internal static readonly List<Selector> PARTOFSPEECH = new List<Selector>
        {
            new SelectorXPath(){XPath="word", Name="word", Type=eDataType.XML},
            new SelectorXPath(){XPath="tag", Name="tag", Type=eDataType.XML}
        };
    }
}
