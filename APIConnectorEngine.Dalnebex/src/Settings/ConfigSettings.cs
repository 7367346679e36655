using System.Collections.Generic;

namespace APIConnectorEngine.Dalnebex.Settings
{
	/// <summary>
	/// The settings file of XmlFileSettingsStorer: a list of key/value pairs.
	/// </summary>
	public class ConfigSettings
	{
		public List<Setting> Settings { get; set; } = new List<Setting>();
	}

	/// <summary>
	/// XmlSerializer writes a primitive Value (string, bool, number, date) with its xsi:type and
	/// reads it back as that type; other types would need an [XmlInclude].
	/// </summary>
	public class Setting
	{
		public string Key { get; set; }

		public object Value { get; set; }
	}
}
