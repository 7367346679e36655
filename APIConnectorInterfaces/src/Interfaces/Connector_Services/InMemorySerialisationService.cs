/*
 * Stores objects by key in a dictionary, locking that dictionary on every read, write and removal
 * so that calls from several threads see one consistent map; nothing leaves the instance.
 */
using System.Collections.Generic;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    /// <summary>
    /// Keeps objects in this instance's memory only; the scope names what the store is for.
    /// </summary>
    public class InMemorySerialisationService : ISerialisationService
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public string Scope { get; }

        public InMemorySerialisationService(string scope)
        {
            Scope = scope;
        }

        public SerialisationServiceResult<T> GetObject<T>(string key)
        {
            lock (_objects)
            {
                // A key that holds a value of another type, or null, is reported as NotFound, the
                // same as a missing key.
                return _objects.TryGetValue(key, out var value) && value is T typed
                    ? new SerialisationServiceResult<T>(true, typed)
                    : SerialisationServiceResult<T>.NotFound();
            }
        }

        public void SaveObject<T>(string key, T obj)
        {
            lock (_objects)
                _objects[key] = obj;
        }

        public bool RemoveObject<T>(string key)
        {
            // The type argument is not checked, so any value stored under the key is removed.
            lock (_objects)
                return _objects.Remove(key);
        }
    }
}
