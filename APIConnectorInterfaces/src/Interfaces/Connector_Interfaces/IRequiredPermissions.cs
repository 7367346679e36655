/*
 * Returns the API endpoints a connector needs, as a list.
 */
using System.Collections.Generic;

namespace APIConnectorInterfaces.Interfaces.Connector_Interfaces
{
    public interface IRequiredPermissions
    {
        IList<APIEndPoint> GetAPIEndPoints();
    }
}
