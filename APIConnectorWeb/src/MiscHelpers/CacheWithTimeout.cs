/*
 * Keeps one value from a getter delegate and hands it out until a fixed time span has passed, then
 * calls the getter again. All reads and refreshes run under one lock, so concurrent callers never
 * run the getter at the same time.
 */
using System;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.MiscHelpers
{
    public sealed class CacheWithTimeout<T> : IGenericCache<T> where T : class
    {
        /// <summary>
        /// Called on the first Get and after each expiry; it must not return null.
        /// </summary>
        private readonly Func<T> _getter;
        private readonly TimeSpan _timeSpan;
        private T _cachedValue;
        private readonly object _lock = new object();
        /// <summary>
        /// Set at construction, but the first Get still refreshes because the cached value starts
        /// null.
        /// </summary>
        private DateTime _lastRefresh = DateTime.Now;

        public CacheWithTimeout(Func<T> getter, TimeSpan timeSpan)
        {
            _getter = getter;
            _timeSpan = timeSpan;
        }

        public T Get()
        {
            lock (_lock)
            {
                var now = DateTime.Now;
                // Example with a one-minute span: refreshed at t, a call at exactly t+60s still
                // returns the cached value, and a call at t+61s refreshes it.
                if (_cachedValue == null || HasExpired(now))
                {
                    _cachedValue = _getter();
                    _lastRefresh = now;

                    // A null result is stored and the refresh time is updated before the throw, so
                    // the next Get sees null and retries the getter.
                    if (_cachedValue == null)
                    {
                        throw new InvalidOperationException($"Getter returned null!");
                    }
                }

                return _cachedValue;
            }
        }

        private bool HasExpired(DateTime when)
        {
            // Re-entering the same lock from Get is allowed because C# locks are re-entrant per
            // thread.
            lock (_lock)
            {
                return when > _lastRefresh + _timeSpan;
            }
        }
    }
}
