using APIConnectorInterfaces;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// No per-connector settings: every lookup gives null.
	/// </summary>
	public class NullConnectorSettings : IConnectorSettings
	{
		public string Get(string connectorId, string key) => null;

		public string GetClientId(string connectorId) => null;

		public string GetClientSecret(string connectorId) => null;

		public string GetRedirectUrl(string connectorId) => null;
	}
}
