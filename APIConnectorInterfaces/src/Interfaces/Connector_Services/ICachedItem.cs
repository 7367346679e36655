/*
 * A cached string together with the time it was created.
 */
using System;

namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface ICachedItem
    {
        DateTime CreatedAt { get; }

        string Data { get; }
    }
}
