/*
 * Builds a log reader from a connection string and a config string.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Interfaces
{
    public interface ILogfactory
    {
        ILogReader Create(string connectionString, string configString);
    }
}
