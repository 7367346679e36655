/*
 * Reads untyped settings by key, optionally with a default value, and lists every key.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface ISettingsReader
    {
        object GetSetting(string key);

        IEnumerable<string> GetAllKeys();

        object GetSetting(string key, object defaultValue);
    }
}
