using System;
using System.Collections.Concurrent;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// Objects kept in this process by key; the first Get of a key builds its value once, even
	/// when several threads ask at the same time.
	/// </summary>
	public class InMemoryStore : IInMemoryStore
	{
		private readonly ConcurrentDictionary<string, Lazy<object>> _items = new ConcurrentDictionary<string, Lazy<object>>();

		public T Get<T>(string key, Func<T> buildDefaultValue)
		{
			var lazy = _items.GetOrAdd(key, _ => new Lazy<object>(() => buildDefaultValue()));
			return (T)lazy.Value;
		}

		/// <summary>
		/// Keyed by the type, so there is one value per T.
		/// </summary>
		public T Get<T>(Func<T> buildDefaultValue) => Get(typeof(T).FullName, buildDefaultValue);
	}
}
