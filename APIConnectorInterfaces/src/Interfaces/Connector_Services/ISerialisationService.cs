/*
 * Saves, loads and removes typed objects by key; loading returns a result wrapper.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface ISerialisationService
    {
        SerialisationServiceResult<T> GetObject<T>(string key);
        void SaveObject<T>(string key, T obj);
        bool RemoveObject<T>(string key);
    }
}
