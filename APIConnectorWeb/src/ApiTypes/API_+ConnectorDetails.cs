/*
 * Turns a connector into the record the web layer sends out, and defines a notification record
 * keyed by connector. FromIAPIConnector trims the connector's description, adds an HTML block of
 * demo-app links when the connector offers them, and copies the name, id and version. It builds
 * tags from the connector's metadata tags, adds a price-band tag, and adds a version-based Beta
 * tag. Both tag outputs, the array and the comma-joined string, come from the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;

namespace APIConnectorWeb.ApiTypes
{
    public class API_ConnectorNotification
    {
        public string ConnectorId { get; set; }
        public string Versions { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }

    public class API_Connector
    {
        public string Name { get; internal set; }
        public string FriendlyName { get; internal set; }
        public DateTime? ExpiryDate { get; internal set; }
        public string ExpiryDateAsString { get; internal set; }
        public string VersionAsString { get; internal set; }
        public string TagsAsString { get; internal set; }
        public string[] Tags { get; internal set; }
        public string Description { get; internal set; }

        /// <summary>
        /// Builds the outgoing record; callers must pass a connector that also implements
        /// IPriceBand and IAPIConnectorMetaData, because the tag step casts to both directly.
        /// </summary>
        internal static API_Connector FromIAPIConnector(IAPIConnector connector)
        {
            var description = connector.Description?.Trim();
            if (connector is IUsefulLinksForUI)
            {
                IEnumerable<UsefulLink> demoApps = ((IUsefulLinksForUI) connector).GetDemoApps();
                // A null or empty demo list leaves the trimmed description unchanged.
                if (demoApps != null && demoApps.Count() > 0)
                {
                    // With no description the block starts at the top, otherwise two line breaks
                    // separate it from the text.
                    if (string.IsNullOrEmpty(description))
                        description = "";
                    else
                        description += "<br /><br />";
                    description += "Demo Applications<br />";
                    foreach (UsefulLink demo in demoApps)
                    {
                        // Each demo becomes a link that opens in a new tab, one per line.
                        description += $"<a target='_blank' href='{demo.Url}'>{demo.Name}</a><br />";
                    }
                }
            }
            // The expiry text is fixed here and ExpiryDate is left null.
            var expiryDateAsString = "N/A";
            var tags = GetTagsFromPriceBand(connector);
            return new API_Connector
            {
                Name = connector.ConnectorId,
                Description = description,
                FriendlyName = connector.Name,
                VersionAsString = connector.Version.ToString(),
                ExpiryDateAsString = expiryDateAsString,
                Tags = tags.ToArray(),
                TagsAsString = string.Join(",", tags)
            };
        }

        /// <summary>
        /// Copies the metadata tags into a new list so adding to it leaves the connector's own tags
        /// untouched.
        /// </summary>
        private static List<string> GetTagsFromPriceBand(IAPIConnector connector)
        {
            var priceBand = (IPriceBand) connector;
            var tags = ((IAPIConnectorMetaData) connector).Tags.ToList();
            // StandardPlus maps to the tag "Standard"; any band not listed adds no tag.
            switch (priceBand.GetPriceBand())
            {
                case ePriceBand.Premium:
                    tags.Add("Premium");
                    break;
                case ePriceBand.StandardPlus:
                    tags.Add("Standard");
                    break;
                case ePriceBand.Deprecated:
                    tags.Add("Deprecated");
                    break;
            }
            // Version 0.9 has Major 0, so Beta is added, but only if an exact, case-sensitive
            // "Beta" is not already present.
            if (connector.Version.Major < 1 && !tags.Contains("Beta"))
                tags.Add("Beta"); // auto add beta tag for anything that's still version 0
            return tags;
        }
    }
}
