/*
 * Holds the column definitions for blob listing results. Each selector maps an XPath inside a
 * listed blob entry to a named, typed output column.
 */
using System.Collections.Generic;
using System.Globalization;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace AzureStorageConnector
{
    internal class SELS
    {
        /// <summary>
        /// RFC1123Pattern is the same fixed pattern for every culture, so date parsing here does
        /// not depend on the current culture.
        /// </summary>
        private static readonly string DateTimeFormat = DateTimeFormatInfo.CurrentInfo.RFC1123Pattern;

        /// <summary>
        /// Full listing columns: the name plus creation and modification times, length, content
        /// type, blob type and access tier, all read from the entry's Properties element.
        /// </summary>
        internal static List<Selector> ListBlobs = new List<Selector>
        {
            new SelectorXPath {XPath = "Name", Name = "Name", Type = eDataType.String},
            new SelectorXPath {XPath = "Properties/Creation-Time", Name = "Creation-Time", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath {XPath = "Properties/Last-Modified", Name = "Last-Modified", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath {XPath = "Properties/Content-Length", Name = "Content-Length", Type = eDataType.Integer},
            new SelectorXPath {XPath = "Properties/Content-Type", Name = "Content-Type", Type = eDataType.String},
            new SelectorXPath {XPath = "Properties/BlobType", Name = "BlobType", Type = eDataType.String},
            new SelectorXPath {XPath = "Properties/AccessTier", Name = "AccessTier", Type = eDataType.String}
        };

        /// <summary>
        /// Reduced listing with only the name, last-modified time and length, using the same XPaths
        /// and date format as ListBlobs.
        /// </summary>
        internal static List<Selector> ListBlobsWsp = new List<Selector>
        {
            new SelectorXPath {XPath = "Name", Name = "Name", Type = eDataType.String},
            new SelectorXPath {XPath = "Properties/Last-Modified", Name = "Last-Modified", Type = eDataType.DateTime, FormatString = DateTimeFormat},
            new SelectorXPath {XPath = "Properties/Content-Length", Name = "Content-Length", Type = eDataType.Integer}
        };
    }
}
