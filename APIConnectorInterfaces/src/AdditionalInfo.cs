using System.Collections;
using System.Collections.Generic;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Named details that travel with a log entry or an exception, kept in the order they were added.
    /// </summary>
    public class AdditionalInfo : IEnumerable<KeyValuePair<string, object>>
    {
        public const string KEY_USERIP = "userIP";
        public const string KEY_REQUEST_URL = "requestUrl";

        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Adds the value under key; an existing value under the same key is replaced unless
        /// replaceExisting is false, in which case the first value is kept.
        /// </summary>
        public AdditionalInfo Add(string key, object value, bool replaceExisting = true)
        {
            int index = _items.FindIndex(kv => kv.Key == key);
            if (index < 0)
                _items.Add(new KeyValuePair<string, object>(key, value));
            else if (replaceExisting)
                _items[index] = new KeyValuePair<string, object>(key, value);
            return this;
        }

        /// <summary>
        /// Builds from alternating keys and values: key1, value1, key2, value2 …
        /// </summary>
        public static AdditionalInfo FromKeyValuePairArray(params object[] keysAndValues)
        {
            var result = new AdditionalInfo();
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
                result.Add(keysAndValues[i]?.ToString(), keysAndValues[i + 1]);
            return result;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
