/*
 * Reads app notifications and connector notifications, either all of them grouped by connector id
 * or only those for one id.
 */
using System.Collections.Generic;
using APIConnectorWeb.Services.Notifications;

namespace APIConnectorWeb.Interfaces
{
    public interface IAppNotifications
    {
        IEnumerable<IAppNotification> GetAppNotifications();
        Dictionary<string, IEnumerable<IConnectorNotification>> GetAllConnectorsNotifications();
        IEnumerable<IConnectorNotification> GetConnectorNotifications(string connectorId);
    }
}
