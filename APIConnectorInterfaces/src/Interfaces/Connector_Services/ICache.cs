/*
 * String cache keyed by name. It can save, read plain or with a creation time, and clear
 * everything, clear by search pattern with an optional age, or delete one key if it is older than
 * a given span.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Services
{using System;
    public interface ICache
    {
        void ClearCache();
        int ClearCache(string searchPattern, TimeSpan? ifOlderThan);
        void SaveToCache(string key, string data); 
        bool DeleteCacheItemIfOlderThan(string key, TimeSpan deleteIfOlderThan);
        string GetFromCache(string key);
        ICachedItem GetCachedItem(string key);
    }
}
