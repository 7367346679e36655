using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Dalnebex;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// The connectors the factory's filter lets load, each created and initialised once at
	/// construction with the given cfg. A connector that fails to build is left out and reported
	/// through the start-up log.
	/// </summary>
	public class InstalledConnectors : IInstalledConnectors
	{
		private readonly IList<IAPIConnector> _connectors;

		public InstalledConnectors(ConnectorFactory factory, ConnectorCfg cfg, Action<string> startupLog)
		{
			if (factory == null)
				throw new ArgumentNullException(nameof(factory));

			_connectors = factory.GetAllConnectors(cfg, out Dictionary<string, Exception> errors);
			foreach (var error in errors)
				startupLog?.Invoke($"Connector {error.Key} could not be created: {error.Value}");
		}

		public IEnumerable<IAPIConnector> GetInstalledConnectors() => _connectors;

		/// <summary>
		/// Matches the id case-insensitively; throws when no installed connector has it.
		/// </summary>
		public IAPIConnector GetInstalledConnector(string connectorId)
		{
			var connector = _connectors.FirstOrDefault(c => c.ConnectorId.EXT_AreSameLetters(connectorId, true));
			if (connector == null)
				throw new DalnebexException($"Connector '{connectorId}' is not installed.");
			return connector;
		}
	}
}
