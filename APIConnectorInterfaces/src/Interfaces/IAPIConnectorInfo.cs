/*
 * Lists installed connector wrappers, finds one by id, or builds a new wrapper for an id from a
 * connector configuration.
 */
using System.Collections.Generic;
using APIConnectorInterfaces.Tables_and_Data;

namespace APIConnectorInterfaces.Interfaces
{
    public interface IAPIConnectorInfo
    {
        IEnumerable<IAPIConnectorWrapper> GetInstalledConnectors();
        IAPIConnectorWrapper GetInstalledConnectorById(string connectorId);
        IAPIConnectorWrapper CreateNew(string connectorId, ConnectorCfg connectorServicesConfig);
    }
}
