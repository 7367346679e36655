/*
 * Stores and fetches CachedOAuth2AccessToken values under a string key.
 */
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IOAuth2AccessTokenCachingService
    {
        CachedOAuth2AccessToken Get(string key);
        void Save(string key, CachedOAuth2AccessToken token);
    }
}
