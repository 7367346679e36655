/*
 * Parses an XML resource from the given assembly once, in the constructor, and keeps the tree in
 * memory. Every lookup, including the client id, secret and redirect URL getters, goes through
 * Get. A missing resource throws a QwcException, and malformed XML fails in XElement.Parse.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Startup
{
    /// <summary>
    /// Connector settings read once from an XML resource embedded in an assembly:
    /// &lt;ConnectorSettings&gt;&lt;Connector id="…"&gt;&lt;ClientID/&gt;&lt;ClientSecret/&gt;&lt;RedirectUrl/&gt;…
    /// A setting is the text of the element named by its key; a missing or empty one gives null.
    /// </summary>
    public class StandaloneConnectorSettings : IConnectorSettings
    {
        private readonly XElement _root;

        public StandaloneConnectorSettings(Assembly assembly, string resourceName, ILogger logger)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new QwcException($"Resource '{resourceName}' not found in {assembly.GetName().Name}.");
                using (var reader = new StreamReader(stream))
                    _root = XElement.Parse(reader.ReadToEnd());
            }
            logger.Trace(this, $"Read settings of {_root.Elements("Connector").Count()} connectors from {resourceName}.");
        }

        public string Get(string connectorId, string key)
        {
            // Ids compare ordinally, so case matters. With duplicates, the first Connector and its
            // first element of that name are used; an unknown id or key gives null.
            var value = _root.Elements("Connector")
                .FirstOrDefault(c => string.Equals((string)c.Attribute("id"), connectorId, StringComparison.Ordinal))
                ?.Element(key)?.Value;
            // Only empty text counts as missing; whitespace-only text is returned as it is.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public string GetClientId(string connectorId) => Get(connectorId, IConnectorSettingsKeys.ClientId);

        public string GetClientSecret(string connectorId) => Get(connectorId, IConnectorSettingsKeys.ClientSecret);

        public string GetRedirectUrl(string connectorId) => Get(connectorId, IConnectorSettingsKeys.RedirectUrl);
    }
}
