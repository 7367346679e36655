using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// Settings that are never kept: saves are dropped and every read finds nothing.
	/// </summary>
	public class NullSettingsStorer : ISettingsStorer
	{
		public object GetSetting(string key) => null;

		public IEnumerable<string> GetAllKeys() => Enumerable.Empty<string>();

		public object GetSetting(string key, object defaultValue) => defaultValue;

		public void SaveSetting(string key, object obj)
		{
		}

		public void DeleteSetting(string key)
		{
		}

		public void DeleteAllSettings()
		{
		}
	}
}
