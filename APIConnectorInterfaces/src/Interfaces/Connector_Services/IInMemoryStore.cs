/*
 * Typed in-memory lookup, either by key or by type alone, taking a factory that builds the default
 * value.
 */
using System;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IInMemoryStore
    {
        T Get<T>(string key, Func<T> buildDefaultValue);

        T Get<T>(Func<T> buildDefaultValue);
    }
}
