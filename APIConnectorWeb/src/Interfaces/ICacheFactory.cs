/*
 * Builds a cache from a connection string and a config string.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Interfaces
{
    public interface ICacheFactory
    {
        ICache Create(string connectionString, string configString);
    }
}
