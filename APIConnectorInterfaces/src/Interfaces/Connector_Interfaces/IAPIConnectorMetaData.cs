using System.Collections.Generic;
using System;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    /// <summary>
    /// Identity and descriptive data shown for a connector.
    /// </summary>
    public interface IAPIConnectorMetaData
    {
        // Name of the connector
        string Name { get; }
        // HelpUrl for the connector
        string HelpUrl { get; }
        // Versionof the connector
        Version Version { get; }
        // Short description for connector
        string Description { get; }
        // Unique ID for the connector
        string ConnectorId { get; }
        // ChangeLog for connector - title of entry to html document containing the list of changes
        string ChangeLog { get; }
        // Tags of what the connector supports/requires. MLHIDE
        IEnumerable<string> Tags { get;}
    }
}
