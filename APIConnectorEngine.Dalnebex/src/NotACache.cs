using System;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// The cache given to connectors that need none: it keeps nothing and always misses.
	/// </summary>
	public class NotACache : ICache
	{
		public static readonly NotACache Default = new NotACache();

		public void ClearCache()
		{
		}

		public int ClearCache(string searchPattern, TimeSpan? ifOlderThan) => 0;

		public void SaveToCache(string key, string data)
		{
		}

		public bool DeleteCacheItemIfOlderThan(string key, TimeSpan deleteIfOlderThan) => false;

		public string GetFromCache(string key) => null;

		public ICachedItem GetCachedItem(string key) => null;
	}
}
