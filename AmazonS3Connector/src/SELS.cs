/*
 * Defines static selector lists that map child elements of S3 XML listing responses to named,
 * typed columns for object listings, bucket listings and in-progress multipart uploads. Each
 * selector pairs an XPath using the "ns" prefix with a column name and data type, and every date
 * column shares one format string. The lists differ only in which elements they keep and whether
 * the key also has a Prefix path; whatever evaluates them must bind the "ns" prefix.
 */
using System;
using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace AmazonS3Connector
{
    internal class SELS
    {
        /// <summary>
        /// Static field initializers run in textual order, so this must stay above the lists that
        /// read it, or their FormatString values would be null.
        /// </summary>
        private static readonly String DateTimeFormat = CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_MS_AND_ZERO_OFFSET;

        internal static List<Selector> AWS_ListObjects = new List<Selector>()
        {
	        new SelectorXPath { XPath = "ns:Key", Name = "Key", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:LastModified", Name = "LastModified", Type = eDataType.DateTime, FormatString = DateTimeFormat },
	        new SelectorXPath { XPath = "ns:ETag", Name = "ETag", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:Size", Name = "Size", Type = eDataType.Integer },
	        new SelectorXPath { XPath = "ns:Owner/ns:ID", Name = "OwnerId", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:StorageClass", Name = "StorageClass", Type = eDataType.String },
        };

        /// <summary>
        /// Same columns as AWS_ListObjects, except that Key is a DualSelectorXPath that also
        /// carries ns:Prefix as a second path.
        /// </summary>
        internal static List<Selector> AWS_List = new List<Selector>()
        {
	        new DualSelectorXPath { XPath = "ns:Key", XPath2 = "ns:Prefix", Name = "Key", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:LastModified", Name = "LastModified", Type = eDataType.DateTime, FormatString = DateTimeFormat },
	        new SelectorXPath { XPath = "ns:ETag", Name = "ETag", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:Size", Name = "Size", Type = eDataType.Integer },
	        new SelectorXPath { XPath = "ns:Owner/ns:ID", Name = "OwnerId", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:StorageClass", Name = "StorageClass", Type = eDataType.String },
        };

        /// <summary>
        /// A reduced set of only Key, with the same Prefix path, LastModified and Size.
        /// </summary>
        internal static List<Selector> AWS_WspList = new List<Selector>()
        {
	        new DualSelectorXPath { XPath = "ns:Key", XPath2 = "ns:Prefix", Name = "Key", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:LastModified", Name = "LastModified", Type = eDataType.DateTime, FormatString = DateTimeFormat },
	        new SelectorXPath { XPath = "ns:Size", Name = "Size", Type = eDataType.Integer },
        };

        /// <summary>
        /// The CreationDate element is exposed under the column name Creation_Date.
        /// </summary>
        internal static List<Selector> AWS_ListBuckets = new List<Selector>()
        {
	        new SelectorXPath { XPath = "ns:Name", Name = "Name", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:CreationDate", Name = "Creation_Date", Type = eDataType.DateTime, FormatString = DateTimeFormat },
        };

        /// <summary>
        /// Columns for in-progress multipart uploads: the object key, its upload id and when it was
        /// initiated.
        /// </summary>
        internal static List<Selector> AWS_Uploads = new List<Selector>()
        {
	        new SelectorXPath { XPath = "ns:Key", Name = "Key", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:UploadId", Name = "UploadId", Type = eDataType.String },
	        new SelectorXPath { XPath = "ns:Initiated", Name = "Initiated", Type = eDataType.DateTime, FormatString = DateTimeFormat },
        };
    }
}
