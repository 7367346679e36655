/*
 * Pairs a connector with its host services object; IProcessHttpTableRequest takes one for each
 * request.
 */
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorInterfaces.Interfaces
{
    public interface IAPIConnectorWrapper
    {
        IAPIConnector Connector { get; }

        IAPIConnectorServices ConnectorServices { get; }
    }
}
