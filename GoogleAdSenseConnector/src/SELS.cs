/*
 * Declares the column definitions that turn XML API responses into typed rows for five kinds of
 * records: accounts, ad clients, ad units, saved reports and URL channels. Each list holds
 * selectors that read a child element of a record node by a relative path and give it a data type.
 * One helper builds a function selector that reads a millisecond timestamp element and returns it
 * as a formatted UTC date string. The lists are static fields set up by their initializers, and
 * their paths carry no namespace prefixes because the responses have none.
 */
#region Imports

using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Xml;

#endregion

#pragma warning disable CS1591

namespace GoogleAdSenseConnector
{
    /// <summary>
    /// Holds only static members, so each selector object is created once and reused wherever its
    /// list is referenced.
    /// </summary>
    internal class SELS
    {
        #region Static Helper Functions

        /// <summary>
        /// Builds the value function for a selector whose element holds a millisecond count, such
        /// as creationTime; the returned delegate captures elementName and ignores the namespace
        /// manager it is given.
        /// </summary>
        private static Func<XmlNode, XmlNamespaceManager, object> ConvertUnixToDateFunc(string elementName)
        {
            return (xmlNode, xmlNamespaceManager) =>
            {
                // The indexer picks the first direct child element with this exact name, so only
                // the record node's own children are searched, not deeper descendants.
                var xmlElement = xmlNode[elementName];

                if (xmlElement == null)
                {
                    // A missing element yields null rather than an error, leaving that column
                    // without a value for the record.
                    return null;
                }

                // Milliseconds become seconds before conversion: 1500000000000 gives TotalSeconds
                // 1500000000, which is turned into UTC and written with the invariant format
                // string. Empty or non-integer text makes long.Parse throw.
                return UnixTime.ConvertFromUnixTimeToUtc(TimeSpan.FromMilliseconds(long.Parse(xmlElement.InnerText)).TotalSeconds).EXT_ToStringInvariant(CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING);
            };
        }

        #endregion

        #region Selectors

        /// <summary>
        /// These Selectors are for parsing XML API responses. The XML API responses do not contain XML namespaces.
        /// </summary>

        #region Accounts Selectors

        internal static readonly List<Selector> ACCOUNTS = new List<Selector>
        {
            new SelectorXPath("kind")
            {
                // In the accounts list, creationTime is read twice: as the raw integer column
                // creation_time and, through ConvertUnixToDateFunc, as creation_time_utc, so both
                // forms appear in each account row.
                Type = eDataType.String
            },
            new SelectorXPath("id")
            {
                Type = eDataType.String
            },
            new SelectorXPath("name")
            {
                Type = eDataType.String
            },
            new SelectorXPath("premium")
            {
                Type = eDataType.Boolean
            },
            new SelectorXPath("timezone")
            {
                Type = eDataType.String
            },
            new SelectorXPath("creation_time", "creationTime")
            {
                Type = eDataType.Integer
            },
            new SelectorFunction("creation_time_utc")
            {
                Type = eDataType.DateTime,
                GetValue = ConvertUnixToDateFunc("creationTime"),
                FormatString = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING,
            },
        };

        #endregion

        #region Ad_Clients Selectors

        internal static readonly List<Selector> AD_CLIENTS = new List<Selector>
        {
            new SelectorXPath("id")
            {
                // Every ad client column comes from a direct child of the record node;
                // supportsReporting and arcOptIn are the only Boolean ones.
                Type = eDataType.String
            },
            new SelectorXPath("kind")
            {
                Type = eDataType.String
            },
            new SelectorXPath("productCode")
            {
                Type = eDataType.String
            },
            new SelectorXPath("supportsReporting")
            {
                Type = eDataType.Boolean
            },
            new SelectorXPath("arcOptIn")
            {
                Type = eDataType.Boolean
            },
        };

        #endregion

        #region Ad_Units Selectors

        internal static readonly List<Selector> AD_UNITS = new List<Selector>
        {
            new SelectorXPath("code")
            {
                // Paths with slashes, such as customStyle/colors/border, step through nested
                // elements under each ad unit, flattening style, content ads settings and font
                // into single columns; all seventeen are typed String, sizes included.
                Type = eDataType.String
            },
            new SelectorXPath("id")
            {
                Type = eDataType.String
            },
            new SelectorXPath("kind")
            {
                Type = eDataType.String
            },
            new SelectorXPath("name")
            {
                Type = eDataType.String
            },
            new SelectorXPath("status")
            {
                Type = eDataType.String
            },
            new SelectorXPath("customStyle/kind")
            {
                Type = eDataType.String
            },
            new SelectorXPath("customStyle/colors/border")
            {
                Type = eDataType.String
            },
            new SelectorXPath("customStyle/colors/title")
            {
                Type = eDataType.String
            },
            new SelectorXPath("customStyle/colors/background")
            {
                Type = eDataType.String
            },
            new SelectorXPath("customStyle/colors/text")
            {
                Type = eDataType.String
            },
            new SelectorXPath("customStyle/colors/url")
            {
                Type = eDataType.String
            },
            new SelectorXPath("contentAdsSettings/type")
            {
                Type = eDataType.String
            },
            new SelectorXPath("contentAdsSettings/size")
            {
                Type = eDataType.String
            },
            new SelectorXPath("contentAdsSettings/backupOption/type")
            {
                Type = eDataType.String
            },
            new SelectorXPath("savedStyleId")
            {
                Type = eDataType.String
            },
            new SelectorXPath("customStyle/font/family")
            {
                Type = eDataType.String
            },
            new SelectorXPath("customStyle/font/size")
            {
                Type = eDataType.String
            },
        };

        #endregion

        #region Saved_Reports Selectors

        internal static readonly List<Selector> SAVED_REPORTS = new List<Selector>
        {
            new SelectorXPath("id")
            {
                // Saved reports expose just three string columns: id, kind and name.
                Type = eDataType.String
            },
            new SelectorXPath("kind")
            {
                Type = eDataType.String
            },
            new SelectorXPath("name")
            {
                Type = eDataType.String
            },
        };

        #endregion

        #region URL_Channels Selectors

        internal static readonly List<Selector> URL_CHANNELS = new List<Selector>
        {
            new SelectorXPath("kind")
            {
                // URL channels likewise keep three string columns, with urlPattern taken as the
                // element text.
                Type = eDataType.String
            },
            new SelectorXPath("id")
            {
                Type = eDataType.String
            },
            new SelectorXPath("urlPattern")
            {
                Type = eDataType.String
            },
        };

        #endregion

        #endregion
    }
}
