/*
 * Builds a settings storer from a connection string and a config string.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Interfaces
{
    public interface ISettingsStorerfactory
    {
        ISettingsStorer Create(string connectionString, string configString);
    }
}
