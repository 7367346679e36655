/*
 * Builds a usage tracker from connection string, config string and connector id.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Interfaces
{
    public interface IAPIUsageTrackerStorerfactory
    {
        IAPIUsageTracker Create(string connectionString, string configString, string connectorId);
    }
}
