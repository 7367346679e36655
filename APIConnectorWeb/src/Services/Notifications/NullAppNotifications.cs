/*
 * Gives an empty notification source. Each call returns a new empty list or dictionary, so callers
 * can enumerate the result without a null check and no collection is shared between calls.
 */
namespace APIConnectorWeb.Services.Notifications
{
    using System.Collections.Generic;

    using APIConnectorWeb.Interfaces;

    public class NullAppNotifications : IAppNotifications
    {
        public IEnumerable<IAppNotification> GetAppNotifications()
        {
            return new List<IAppNotification>();
        }

        public Dictionary<string, IEnumerable<IConnectorNotification>> GetAllConnectorsNotifications()
        {
            return new Dictionary<string, IEnumerable<IConnectorNotification>>();
        }

        public IEnumerable<IConnectorNotification> GetConnectorNotifications(string connectorId)
        {
            return new List<IConnectorNotification>();
        }

    }
}
