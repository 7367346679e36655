/*
 * Defines the column selectors that turn each data node of a Sentiment140 response into a result
 * row. Both lists share Polarity to turn the service's polarity code into a score.
 */
namespace TextAnalyser_Sentiment140Connector
{
    using System;
    using System.Collections.Generic;
    using static APIConnectorInterfaces.CONSTS;
    using APIConnectorInterfaces.Tables_and_Data;
    using APIConnectorInterfaces.Tables_and_Data.Sels;
    using System.Xml;

    class SELS
    {
        #region Sentiment scoring

        internal static List<Selector> SENTIMENT = new()
        {
            new SelectorXPath("status") { DefaultValue = "OK", Type = eDataType.String },
            new SelectorXPath { XPath = "text", Name = "text", Type = eDataType.String },
            new SelectorFunction("score") { GetValue = Polarity, Type = eDataType.Double },
        };

        /// <summary>
        /// Batched counterpart of SENTIMENT. The extra first column reads the id node, which the
        /// request body fills from each row's key, so each scored row can be matched to its input
        /// row.
        /// </summary>
        internal static List<Selector> SENTIMENTBATCH = new()
        {
            new SelectorXPath(ReservedParameterNames.rowKey, "id") { Type = eDataType.String },
            new SelectorXPath("status") { DefaultValue = "OK", Type = eDataType.String },
            new SelectorXPath { XPath = "text", Name = "text", Type = eDataType.String },
            new SelectorFunction("score") { GetValue = Polarity, Type = eDataType.Double }
        };



        /// <summary>
        /// Maps the polarity code of one data node to a score: 4 gives 1, 2 gives 0, and 0 or any
        /// other value gives -1. The result is boxed as object for the Double score column.
        /// </summary>
        static object Polarity(XmlNode n, XmlNamespaceManager nsm)
        {
            switch (n["polarity"].InnerText)
            {
                case "4":
                    return 1;
                case "2":
                    return 0;
                case "0":
                    return -1;
                default:
                    return -1;
            }
        }

        #endregion
    }
}
