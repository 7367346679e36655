using System;
using System.Xml.Serialization;
using APIConnectorEngine.Dalnebex.Settings;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// Its use of locks is not robust to use in a clustered environment (e.g. you might still get file-IO errors even with this code)
	/// </summary>
	public class XmlFileSettingsStorer : XmlFileSettingsStorerGeneric
	{
		private readonly object _lock = new object();

		public XmlFileSettingsStorer(string settingsFilePath, ILogger logger) : base(settingsFilePath, logger)
		{
		}

		/// <summary>
		/// Serialises callers only within this one instance and process; other processes touching
		/// the same file are not excluded.
		/// </summary>
		protected override void RunLocked(Action action)
		{
			lock (_lock)
			{
				action();
			}
		}
	}
}
