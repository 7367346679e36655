/*
 * Decides for each connector id whether that connector is allowed.
 */
namespace APIConnectorInterfaces.Interfaces
{
    public interface IConnectorFilter
    {
        bool Allow(string connectorId);
    }
}
