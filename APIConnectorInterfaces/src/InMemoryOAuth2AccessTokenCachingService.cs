using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System.Collections.Generic;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Keeps OAuth2 access tokens in a dictionary owned by this instance, so tokens live only as
    /// long as the object and are not shared between instances. Both Get and Save take the same
    /// lock, so concurrent callers can share one instance.
    /// </summary>
    public class InMemoryOAuth2AccessTokenCachingService : IOAuth2AccessTokenCachingService
    {
        private readonly Dictionary<string, CachedOAuth2AccessToken> _dictionary = new Dictionary<string, CachedOAuth2AccessToken>();
        private readonly object _lock = new object();

        public CachedOAuth2AccessToken Get(string key)
        {
            lock (_lock)
            {
                // A null or empty key and an unknown key both return null, so callers cannot tell
                // them apart.
                if(string.IsNullOrEmpty(key))
                {
                    return null;
                }
                if(_dictionary.ContainsKey(key) == false)
                {
                    return null;
                }
                return _dictionary[key];
            }
        }

        public void Save(string key, CachedOAuth2AccessToken token)
        {
            lock (_lock)
            {
                // Overwrites any token already stored under the key; a null key makes the
                // dictionary throw.
                _dictionary[key] = token;
            }
        }
    }
}
