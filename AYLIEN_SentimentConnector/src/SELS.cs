/*
 * Holds two static lists of selectors, each pairing an output column name with an XPath expression
 * and a data type.
 */
namespace AYLIEN_SentimentConnector
{
    using System;
    using System.Collections.Generic;
    using System.Xml.XPath;
    using APIConnectorInterfaces.Tables_and_Data.Sels;

    class SELS
    {
        /// <summary>
        /// Each XPath is a bare child-element name, so it is resolved relative to the current node;
        /// the two confidence fields are typed Double and the labels String.
        /// </summary>
        internal static List<Selector> Sentiment = new List<Selector>()
        {
            new SelectorXPath { Name = "polarity", XPath = "polarity" , Type = APIConnectorInterfaces.Tables_and_Data.eDataType.String} ,
            new SelectorXPath { Name = "polarity_confidence", XPath = "polarity_confidence" , Type = APIConnectorInterfaces.Tables_and_Data.eDataType.Double} ,
            new SelectorXPath { Name = "subjectivity", XPath = "subjectivity" , Type = APIConnectorInterfaces.Tables_and_Data.eDataType.String} ,
            new SelectorXPath { Name = "subjectivity_confidence", XPath = "subjectivity_confidence" , Type = APIConnectorInterfaces.Tables_and_Data.eDataType.Double} ,
        };

        /// <summary>
        /// XPath "." selects the context node itself, so each matched node's own value becomes one
        /// "sentences" entry.
        /// </summary>
        internal static List<Selector> Summarization = new List<Selector>()
        {
            new SelectorXPath { Name = "sentences", XPath = "." , Type = APIConnectorInterfaces.Tables_and_Data.eDataType.String}
        };
    }
}
