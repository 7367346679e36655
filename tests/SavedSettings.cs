using System.Collections.Generic;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

/// <summary>
/// The test services with a user's saved connector settings: what the UI stores before and after an
/// OAuth flow (connection parameters, the encrypted refresh token), which OAuth implementations read.
/// </summary>
internal sealed class SavedSettings : ISettingsStorer
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    internal static ConnectorCfg Cfg(params string[] keysAndValues)
    {
        var saved = new SavedSettings();
        for (int i = 0; i < keysAndValues.Length; i += 2)
            saved._values[keysAndValues[i]] = keysAndValues[i + 1];
        var cfg = new ConnectorCfg();
        foreach (var property in typeof(ConnectorCfg).GetProperties())
            if (property.CanWrite)
                property.SetValue(cfg, property.GetValue(ConnectorCfgBuilder.StandaloneTestServices));
        cfg.GetUserSpecificSettingsStorer = () => saved;
        return cfg;
    }

    public object GetSetting(string key) => GetSetting(key, null);
    public object GetSetting(string key, object defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;
    public IEnumerable<string> GetAllKeys() => _values.Keys;
    public void SaveSetting(string key, object obj) => _values[key] = obj;
    public void DeleteSetting(string key) => _values.Remove(key);
    public void DeleteAllSettings() => _values.Clear();
}
