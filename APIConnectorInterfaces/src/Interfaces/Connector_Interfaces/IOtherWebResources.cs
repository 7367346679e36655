/*
 * Lets a connector list further web resources as UsefulLink entries.
 */
using System.Collections.Generic;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IOtherWebResources : IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        IEnumerable<UsefulLink> GetResources();
    }
}
