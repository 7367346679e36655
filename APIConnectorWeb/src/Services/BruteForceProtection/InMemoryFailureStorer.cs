/*
 * Holds failure records per key in a concurrent dictionary that lives as long as this instance.
 * Get returns a new empty record for an unknown key without storing it, so the key counts toward
 * Count only after Set.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Services.BruteForceProtection
{
    public class InMemoryFailureStorer : IFailureStorer
    {
        /// <summary>
        /// The field is typed as IDictionary, so ContainsKey and the indexer are two separate
        /// calls.
        /// </summary>
        private readonly IDictionary<string, BruteForceFailures> _ipToFailures =
            new ConcurrentDictionary<string, BruteForceFailures>();

        public int Count
        {
            get { return _ipToFailures.Count; }
        }

        public BruteForceFailures Get(string key)
        {
            if (_ipToFailures.ContainsKey(key))
            {
                return _ipToFailures[key];
            }

            // empty
            return new BruteForceFailures();
        }

        public void Set(string key, BruteForceFailures failures)
        {
            _ipToFailures[key] = failures;
        }

        public void Remove(string key)
        {
			if (_ipToFailures.ContainsKey(key))
			{
				_ipToFailures.Remove(key);
			}
        }
    }
}
