/*
 * Holds two fixed lists of selectors, one for site listings and one for analytics rows. Each
 * selector gives a named, typed column and the path of the field it is read from.
 */
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;

namespace GoogleSearchConsoleConnector
{
    /// <summary>
    /// The lists are static fields, so all callers share one instance of each, and any change to a
    /// list affects every later use.
    /// </summary>
    internal class SELS
    {
        /// <summary>
        /// Both fields are read by a path equal to the column name and kept as strings.
        /// </summary>
        internal static List<Selector> ListSites = new List<Selector>
        {
            new SelectorXPath
            {
                Name = "siteUrl",
                Type = eDataType.String,
                XPath = "siteUrl"
            },
            new SelectorXPath
            {
                Name = "permissionLevel",
                Type = eDataType.String,
                XPath = "permissionLevel"
            },
        };

        /// <summary>
        /// Click and impression counts are typed as integers, while ctr and position are typed as
        /// doubles so their fractional values are kept.
        /// </summary>
        internal static List<Selector> Analytics = new List<Selector>
        {
            SelectorCreator.ConcatenateToList("keys", "tempKeys", eDataType.String),
            new SelectorXPath
            {
                Name = "clicks",
                Type = eDataType.Integer,
                XPath = "clicks"
            },
            new SelectorXPath
            {
                Name = "impressions",
                Type = eDataType.Integer,
                XPath = "impressions"
            },
            new SelectorXPath
            {
                Name = "ctr",
                Type = eDataType.Double,
                XPath = "ctr"
            },
            new SelectorXPath
            {
                Name = "position",
                Type = eDataType.Double,
                XPath = "position"
            },
        };
    }
}
