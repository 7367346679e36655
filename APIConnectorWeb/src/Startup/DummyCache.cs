/*
 * Implements ICache without storing anything, so every lookup is a miss. Saves are discarded,
 * clears report nothing removed and deletes report false.
 */
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;

namespace APIConnectorWeb.Startup
{
    public class DummyCache : ICache
    {
        public void ClearCache()
        {
        }

        /// <summary>
        /// Always reports zero items cleared, whatever the pattern or age.
        /// </summary>
        public int ClearCache(string searchPattern, TimeSpan? ifOlderThan)
        {
            return 0;
        }

        public void SaveToCache(string key, string data)
        {
        }

        public bool DeleteCacheItemIfOlderThan(string key, TimeSpan deleteIfOlderThan)
        {
            return false;
        }

        /// <summary>
        /// Null here means not found, so callers always fall back to their own source.
        /// </summary>
        public string GetFromCache(string key)
        {
            return null;
        }

        public ICachedItem GetCachedItem(string key)
        {
            return null;
        }
    }
}
