/*
 * Pairs a connector with the services object it was set up with, so the host can pass both on as
 * one value.
 */
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// A connector with the services it was initialised with.
	/// </summary>
	public class APIConnectorWrapper : IAPIConnectorWrapper
	{
		public APIConnectorWrapper(IAPIConnector connector, IAPIConnectorServices connectorServices)
		{
			// Both are kept exactly as passed in; neither is checked for null here.
			Connector = connector;
			ConnectorServices = connectorServices;
		}

		public IAPIConnector Connector { get; }

		public IAPIConnectorServices ConnectorServices { get; }
	}
}
