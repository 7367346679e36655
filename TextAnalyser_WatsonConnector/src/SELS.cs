/*
 * Declares the fixed column layouts used to turn analysis result XML into tables. Each static list
 * describes one kind of result row: every entry names a column, gives its data type, and says how
 * to read its value relative to a single result node. Most entries are plain XPath lookups.
 * Entries whose element can repeat use a function built by listOfElements, which joins every match
 * into one comma-separated string, so one row can still hold a list. The lists share only that
 * helper and hold no other state.
 */
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces;
using System.Linq;
using System.Collections.Generic;
using System.Xml;

namespace TextAnalyser_WatsonConnector
{
    class SELS
    {
        /// <summary>
        /// Category rows: a text label with its numeric score.
        /// </summary>
        internal static readonly List<Selector> Categories = new List<Selector>
        {
            new SelectorXPath {XPath = "label"  , Name = "Label", Type = eDataType.Text},
            new SelectorXPath {XPath = "score"  , Name = "Score", Type = eDataType.Long},
        };
        /// <summary>
        /// Concept rows, with a text resource reference kept as plain text.
        /// </summary>
        internal static readonly List<Selector> Concepts = new List<Selector>
        {
            new SelectorXPath {XPath = "text"  , Name = "Text", Type = eDataType.Text},
            new SelectorXPath {XPath = "relevance"  , Name = "Relevance", Type = eDataType.Long},
            new SelectorXPath {XPath = "dbpedia_resource"  , Name = "Dbpedia_Resource", Type = eDataType.Text},
        };
        /// <summary>
        /// Paths are relative to the result node, so here the five values sit under its emotion
        /// child; no text column is included.
        /// </summary>
        internal static readonly List<Selector> Emotions = new List<Selector>
        {
            new SelectorXPath {XPath = "emotion/sadness"  , Name = "Sadness", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/joy"  , Name = "Joy", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/fear"  , Name = "Fear", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/disgust"  , Name = "Disgust", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/anger"  , Name = "Anger", Type = eDataType.Long},
        };
        /// <summary>
        /// Same five emotion columns as Emotions, with the target text placed first.
        /// </summary>
        internal static readonly List<Selector> TargetEmotions = new List<Selector>
        {
            new SelectorXPath {XPath = "text"  , Name = "Text", Type = eDataType.Text},
            new SelectorXPath {XPath = "emotion/sadness"  , Name = "Sadness", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/joy"  , Name = "Joy", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/fear"  , Name = "Fear", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/disgust"  , Name = "Disgust", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/anger"  , Name = "Anger", Type = eDataType.Long},
        };
        internal static readonly List<Selector> Entities = new List<Selector>
        {
            new SelectorXPath {XPath = "type"  , Name = "Type", Type = eDataType.Text},
            new SelectorXPath {XPath = "text"  , Name = "Text", Type = eDataType.Text},
            new SelectorXPath {XPath = "sentiment/score"  , Name = "Sentiment_Score", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/sadness"  , Name = "Sadness", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/joy"  , Name = "Joy", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/fear"  , Name = "Fear", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/disgust"  , Name = "Disgust", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/anger"  , Name = "Anger", Type = eDataType.Long},
            new SelectorXPath {XPath = "relevance"  , Name = "Relevance", Type = eDataType.Long},
            new SelectorFunction("Disambiguation_SubType") {GetValue = listOfElements("disambiguation/subtype")},
            new SelectorXPath {XPath = "disambiguation/name"  , Name = "Disambiguation_Name", Type = eDataType.Text},
            new SelectorXPath {XPath = "disambiguation/dbpedia_resource"  , Name = "Disambiguation_Dbpedia_Resource", Type = eDataType.Text},
            new SelectorXPath {XPath = "count"  , Name = "Count", Type = eDataType.Int},
        };
        internal static readonly List<Selector> Keywords = new List<Selector>
        {
            new SelectorXPath {XPath = "text"  , Name = "Text", Type = eDataType.Text},
            new SelectorXPath {XPath = "sentiment/score"  , Name = "Sentiment", Type = eDataType.Long},
            new SelectorXPath {XPath = "relevance"  , Name = "Relevance", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/sadness"  , Name = "Sadness", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/joy"  , Name = "Joy", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/fear"  , Name = "Fear", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/disgust"  , Name = "Disgust", Type = eDataType.Long},
            new SelectorXPath {XPath = "emotion/anger"  , Name = "Anger", Type = eDataType.Long},
        };
        /// <summary>
        /// Document-level metadata columns; feeds and authors can have many entries, so both are
        /// flattened through listOfElements.
        /// </summary>
        internal static readonly List<Selector> Metadata = new List<Selector>
        {
            new SelectorXPath {XPath = "title"  , Name = "Title", Type = eDataType.Text},
            new SelectorXPath {XPath = "publication_date"  , Name = "Publication_Date", Type = eDataType.DateTime, FormatString = "yyyy-MM-ddTHH:mm:ss"},
            new SelectorXPath {XPath = "image"  , Name = "Image_Url", Type = eDataType.Text},
            new SelectorFunction("RSS_or_ATOM_Links") {GetValue = listOfElements("feeds/link")},
            new SelectorFunction("Authors") {GetValue = listOfElements("authors/name")},
        };
        /// <summary>
        /// Semantic-role rows split into subject, action and object parts; the keyword lists of the
        /// subject and object are joined into single strings.
        /// </summary>
        internal static readonly List<Selector> SemanticRoles = new List<Selector>
        {
            new SelectorXPath {XPath = "sentence"  , Name = "Sentence", Type = eDataType.Text},
            new SelectorXPath {XPath = "subject/text"  , Name = "Subject_Text", Type = eDataType.Text},
            new SelectorFunction("Subject_Keywords") {GetValue = listOfElements("subject/keywords/text")},
            new SelectorXPath {XPath = "action/text"  , Name = "Action_Text", Type = eDataType.Text},
            new SelectorXPath {XPath = "action/verb/tense"  , Name = "Action_Verb_Tense", Type = eDataType.Text},
            new SelectorXPath {XPath = "action/verb/text"  , Name = "Action_Verb_Text", Type = eDataType.Text},
            new SelectorXPath {XPath = "action/normalized"  , Name = "Action_Normalized", Type = eDataType.Text},
            new SelectorXPath {XPath = "object/text"  , Name = "Object_Text", Type = eDataType.Text},
            new SelectorFunction("Object_Keywords") {GetValue = listOfElements("object/keywords/text")},
        };
        /// <summary>
        /// Per-target sentiment: the target's text is exposed under the column name Target rather
        /// than Text.
        /// </summary>
        internal static readonly List<Selector> TargetSentiment = new List<Selector>
        {
            new SelectorXPath {XPath = "text"  , Name = "Target", Type = eDataType.Text},
            new SelectorXPath {XPath = "score"  , Name = "Score", Type = eDataType.Long},
            new SelectorXPath {XPath = "label"  , Name = "Label", Type = eDataType.Text},
        };
        /// <summary>
        /// Overall sentiment: score and label only, without a text column.
        /// </summary>
        internal static readonly List<Selector> Sentiment = new List<Selector>
        {
            new SelectorXPath {XPath = "score"  , Name = "Score", Type = eDataType.Long},
            new SelectorXPath {XPath = "label"  , Name = "Label", Type = eDataType.Text},
        };



        /// <summary>
        /// Builds a selector function that collects the inner text of every node matching the given
        /// relative path and joins them with ", ", keeping document order. The returned closure
        /// ignores its namespace manager argument, so the path is applied without namespace
        /// prefixes.
        /// </summary>
        private static System.Func<XmlNode, XmlNamespaceManager, object> listOfElements(string element)
        {
            return (n, nsm) =>
            {
                // The matches are copied into an array before joining. If no node matches,
                // string.Join returns an empty string instead of failing.
                string[] x1 = n.SafeSelectNodes(element).Select(node => node.InnerText).ToArray();
                return string.Join(", ", x1);
            };
        }
    }
}
