/*
 * Reads string settings for each connector id by key, with shortcuts for the client id, client
 * secret and redirect URL.
 */
namespace APIConnectorInterfaces
{
    public interface IConnectorSettings
    {
        string Get(string connectorId, string key);
        string GetClientId(string connectorId);
        string GetClientSecret(string connectorId);
        string GetRedirectUrl(string connectorId);
    }
}
