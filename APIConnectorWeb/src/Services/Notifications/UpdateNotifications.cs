/*
 * Gets and filters update notices. HttpFileDownloader reads a URL as text through the configured
 * proxy. Notifications is the root object that XML deserialisation fills with app and connector
 * updates. NotificationsHelper keeps only the connector notices whose versions string matches the
 * installed version of a known connector.
 */
namespace APIConnectorWeb.Services.Notifications
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;

    using APIConnectorWeb.Interfaces;

    using APIConnectorInterfaces.Helpers;
    using APIConnectorInterfaces.Interfaces.Connector_Services;

    public class HttpFileDownloader : IHttpFileDownloader
    {
        public string Download(string url)
        {
            using (var webClient = new WebClient())
            {
                webClient.Proxy = Web.GetProxy();
                return webClient.DownloadString(url);
            }
        }
    }

    public class Notifications
    {
        /// <summary>
        /// The notifications that the app will fetch from time to time and then display/do stuff with.
        /// </summary>

        // Keep all notifications in a class so that this object can be de-serialised in one operation.
        [System.Xml.Serialization.XmlArray("AppUpdates")]
        [System.Xml.Serialization.XmlArrayItem("AppUpdate")]
        public List<AppUpdate> AppUpdates { get; set; }

        [System.Xml.Serialization.XmlArray("ConnectorUpdates")]
        [System.Xml.Serialization.XmlArrayItem("ConnectorUpdate")]
        public List<ConnectorUpdate> ConnectorUpdates { get; set; }


        /// <summary>
        /// Both lists start empty, so a new instance never has a null list.
        /// </summary>
        public Notifications()
        {
            AppUpdates = new List<AppUpdate>();
            ConnectorUpdates = new List<ConnectorUpdate>();
        }
    }

    public static class NotificationsHelper
    {
        /// <summary>
        /// Accepts "*" for any version, one version for an exact match, or "from-to" for an
        /// inclusive range. For example, "1.2-1.5" matches 1.3 and 1.5 but not 1.6. A null string
        /// never matches. Text that the Version constructor cannot parse makes it throw.
        /// </summary>
        public static bool IsMatch(string notificationVersions, System.Version installedConnectorVersion)
        {
            if (notificationVersions == null)
            {
                return false;
            }

            if (notificationVersions.Trim() == "*")
            {
                return true;
            }

            if (!notificationVersions.Contains("-"))
            {
                var singleNotificationVersion = new System.Version(notificationVersions);
                return installedConnectorVersion.Equals(singleNotificationVersion);
            }

            var bits = notificationVersions.Split(new[] { "-" }, 2, System.StringSplitOptions.RemoveEmptyEntries);
            var from = new System.Version(bits[0]);
            var to = new System.Version(bits[1]);
            return from <= installedConnectorVersion && installedConnectorVersion <= to;
        }

        /// <summary>
        /// Looks up each connector ID from the notices in the installed map. An unknown ID logs a
        /// warning and keeps none of its notices, because the first Where then rejects every one. A
        /// known ID keeps the notices whose Versions match that connector's version. ToList runs
        /// the query now, so the warnings are logged during this call rather than on later
        /// enumeration.
        /// </summary>
        public static IEnumerable<IConnectorNotification> Filter(Dictionary<string, System.Version> connectorIdsToVersion, Dictionary<string, IEnumerable<IConnectorNotification>> allConnectorNotifications, ILogger logger)
        {
            var toReturn = allConnectorNotifications.SelectMany(connectorNotifications =>
            {
                var connectorIdToVersion = connectorIdsToVersion.SingleOrDefault(c => c.Key == connectorNotifications.Key);
                

                // A missing ID gives the default pair, whose Key is null.
                if (connectorIdToVersion.Key == null)
                {
                    logger.Warn(typeof(NotificationsHelper), $"Could not retrieve {connectorNotifications.Key} notifications.");
                }

                return connectorNotifications.Value.
                    Where(connectorNotification => connectorIdToVersion.Key != null).
                    Where(connectorNotification => IsMatch(connectorNotification.Versions, connectorIdToVersion.Value)); // this was hardcoded as the engine version, seems more logical to use the connector version not engine version
            });

            return toReturn.ToList();
        }
    }
}
