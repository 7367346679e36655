using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces;

namespace ODataConnector
{
    /// <summary>
    /// Reads OData Atom feeds (service documents, feeds, single entries) for the OData connector
    /// and the Office 365 (SharePoint) connector, which references this project.
    /// </summary>
    public static class ODataHelper
    {
        /// <summary>
        /// No Accept header of the connector's own: the HTTP helper's default stays.
        /// </summary>
        public static readonly string AcceptContentTypeNotSpecified = string.Empty;

        public static readonly string[] AcceptContentTypes =
        {
            AcceptContentTypeNotSpecified,
            "application/atom+xml",
            "application/atomsvc+xml",
            "application/xml",
            "text/xml",
            "application/json"
        };

        private const string RelatedLinkPrefix = "http://schemas.microsoft.com/ado/2007/08/dataservices/related/";

        /// <summary>
        /// Prefixes: app (AtomPub), x (Atom), d and m (OData data and metadata).
        /// </summary>
        public static XmlNamespaceManager GetNameSpaceManager(XmlNameTable nameTable)
        {
            var nsmgr = new XmlNamespaceManager(nameTable);
            nsmgr.AddNamespace("app", "http://www.w3.org/2007/app");
            nsmgr.AddNamespace("x", "http://www.w3.org/2005/Atom");
            nsmgr.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");
            nsmgr.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
            return nsmgr;
        }

        /// <summary>
        /// Writes the entries of a feed (or a single entry) as one table: a column for each
        /// property, and for each related link a column named after it with "_Feed" or "_Entry",
        /// holding its href. Stops at max rows in all; rows counts the rows written so far.
        /// Returns true when max has been reached.
        /// </summary>
        public static bool Write(RequestPackage r, int? max, XmlDocument doc, XmlNamespaceManager nsmgr, ref int rows,
            Action<DataTable> onTable)
        {
            using (var dt = new DataTable())
            {
                foreach (XmlNode entry in doc.SelectNodes("/x:feed/x:entry | /x:entry", nsmgr))
                {
                    if (max.HasValue && rows >= max.Value)
                    {
                        break;
                    }
                    var values = new List<KeyValuePair<string, object>>();
                    foreach (XmlNode property in entry.SelectNodes("x:content/m:properties/* | m:properties/*", nsmgr))
                    {
                        AddProperty(values, property.LocalName, property);
                    }
                    foreach (XmlNode link in entry.SelectNodes("x:link", nsmgr))
                    {
                        string rel = link.Attributes?["rel"]?.Value ?? string.Empty;
                        if (!rel.StartsWith(RelatedLinkPrefix))
                        {
                            continue;
                        }
                        string name = link.Attributes["title"]?.Value ?? rel.Substring(RelatedLinkPrefix.Length);
                        string type = link.Attributes["type"]?.Value ?? string.Empty;
                        string suffix = type.EndsWith("type=entry") ? "_Entry" : "_Feed";
                        values.Add(new KeyValuePair<string, object>(name + suffix, link.Attributes["href"]?.Value));
                    }

                    DataRow row = dt.NewRow();
                    foreach (var value in values)
                    {
                        if (!dt.Columns.Contains(value.Key))
                        {
                            dt.Columns.Add(value.Key);
                        }
                        row[value.Key] = value.Value;
                    }
                    dt.Rows.Add(row);
                    rows++;
                }

                onTable?.Invoke(dt);
                if (dt.Rows.Count > 0)
                {
                    r.Write(dt);
                }
            }
            return max.HasValue && rows >= max.Value;
        }

        /// <summary>
        /// A property with m:null="true" is DBNull; a complex property gives one column per
        /// part, named Parent_Part.
        /// </summary>
        private static void AddProperty(List<KeyValuePair<string, object>> values, string name, XmlNode property)
        {
            var children = property.SelectNodes("*");
            if (children.Count == 0)
            {
                bool isNull = property.Attributes?["null", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata"]?.Value == "true";
                values.Add(new KeyValuePair<string, object>(name, isNull ? (object)DBNull.Value : property.InnerText));
                return;
            }
            foreach (XmlNode child in children)
            {
                AddProperty(values, name + "_" + child.LocalName, child);
            }
        }

        /// <summary>
        /// Total from the feed's m:count when the service sends one ($inlinecount), else max.
        /// </summary>
        public static void UpdateProgress(IProgress progress, XmlDocument doc, XmlNamespaceManager nsmgr, int? max, int rows)
        {
            int total;
            if (!int.TryParse(doc.SelectSingleNode("/x:feed/m:count", nsmgr)?.InnerText, out total))
            {
                total = max ?? 0;
            }
            else if (max.HasValue && max.Value < total)
            {
                total = max.Value;
            }
            progress.Set(total, rows, "Retrieved " + rows + " rows.");
        }

        /// <summary>
        /// The feed's next link, made absolute against the feed's xml:base; null on the last page.
        /// </summary>
        public static string GetNextUrl(XmlDocument doc, XmlNamespaceManager nsmgr)
        {
            XmlNode next = doc.SelectSingleNode("/x:feed/x:link[@rel='next']/@href", nsmgr);
            if (string.IsNullOrEmpty(next?.Value))
            {
                return null;
            }
            if (next.Value.StartsWith("http://") || next.Value.StartsWith("https://"))
            {
                return next.Value;
            }
            string xmlBase = doc.DocumentElement.GetAttribute("xml:base");
            return string.IsNullOrEmpty(xmlBase) ? next.Value : new Uri(new Uri(xmlBase), next.Value).ToString();
        }
    }
}
