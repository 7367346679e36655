/*
 * Gives a prefixed view of an underlying settings store. Every key gets the prefix on the way in,
 * and GetAllKeys returns only the prefixed keys, with the prefix removed. DeleteAllSettings passes
 * through unprefixed and clears the whole underlying store, not just this prefix.
 */
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Services.Settings
{
	public class SettingsStorerReKeyer : ISettingsStorer, ISettingsReader
	{
		private readonly ISettingsStorer _settings;
		private readonly string _prefix;

		public SettingsStorerReKeyer(ISettingsStorer settings, string prefix)
		{
			_settings = settings;
			_prefix = prefix;
		}
		void ISettingsStorer.DeleteAllSettings()
		{
			_settings.DeleteAllSettings();
		}

		void ISettingsStorer.DeleteSetting(string key)
		{
			_settings.DeleteSetting(_prefix + key);
		}

		void ISettingsStorer.SaveSetting(string key, object obj)
		{
			_settings.SaveSetting(_prefix + key, obj);
		}

		IEnumerable<string> ISettingsReader.GetAllKeys()
		{
			// With prefix "a." and stored keys "a.x" and "b.y", this yields only "x". The cast
			// requires the wrapped store to implement ISettingsReader.
			return ((ISettingsReader)_settings).GetAllKeys().Where(a => a.StartsWith(_prefix)).Select(a => a.Substring(_prefix.Length));
		}

		object ISettingsReader.GetSetting(string key, object defaultValue)
		{
			return ((ISettingsReader)_settings).GetSetting(_prefix + key, defaultValue);
		}

		object ISettingsReader.GetSetting(string key)
		{
			return ((ISettingsReader)_settings).GetSetting(_prefix + key);
		}
	}
}
