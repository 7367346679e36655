/*
 * Declares lookup of installed connectors, either as the whole sequence or one at a time by
 * connector id string; IProcessHttpTableRequest receives an instance of it for each request it
 * handles.
 */
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System.Collections.Generic;

namespace APIConnectorInterfaces.Dalnebex
{
    public interface IInstalledConnectors
    {
        IEnumerable<IAPIConnector> GetInstalledConnectors();

        IAPIConnector GetInstalledConnector(string connectorId);
    }
}
