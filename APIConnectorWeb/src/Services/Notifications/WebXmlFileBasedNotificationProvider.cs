/*
 * Serves app and connector notifications from an XML document that is fetched over HTTP and cached
 * in memory. Every public reader goes through GetNotifications, which works under a lock. It
 * downloads the text, replaces tokens, deserializes the result into Notifications and records the
 * refresh time. Until the refresh period passes, calls reuse that object. A failed refresh is
 * logged and leaves the last good data in place, or an empty Notifications if there is none yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Services.Notifications
{
    public class WebXmlFileBasedNotificationProvider : IAppNotifications
    {
        private readonly ILogger _logger;
        private readonly string _url;
        private IHttpFileDownloader _downloader;

        private Notifications _notifications;
        private readonly object _lockObject = new object();
        private TimeSpan _refreshPeriod = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Set at construction, but the first call still downloads because _notifications is null;
        /// only a successful parse moves it forward.
        /// </summary>
        private DateTime _lastRefreshTime = DateTime.Now;
        /// <summary>
        /// Maps a token to a function whose result replaces every occurrence of that token in the
        /// downloaded XML before parsing.
        /// </summary>
        private readonly IDictionary<string, Func<string>> _tokenToResolver = new Dictionary<string, Func<string>>();

        public WebXmlFileBasedNotificationProvider(string url, ILogger logger)
        {
            _logger = logger;
            _url = url;
            _downloader = new HttpFileDownloader();
        }

        public IEnumerable<IAppNotification> GetAppNotifications()
        {
            return GetNotifications().AppUpdates;
        }

        public Dictionary<string, IEnumerable<IConnectorNotification>> GetAllConnectorsNotifications()
        {
            var notifications = GetNotifications().ConnectorUpdates;
            var dictionary = new Dictionary<string, IEnumerable<IConnectorNotification>>();

            foreach (var notification in notifications)
            {
                // Groups by ConnectorId in input order; for ids A, B, A the result is A with the
                // first and third items and B with the second. The cast below holds because every
                // value added here is a List.
                if (!dictionary.TryGetValue(notification.ConnectorId, out _))
                {
                    dictionary.Add(notification.ConnectorId, new List<IConnectorNotification>());
                }
                ((List<IConnectorNotification>)dictionary[notification.ConnectorId]).Add(notification);
            }

            return dictionary;
        }

        public IEnumerable<IConnectorNotification> GetConnectorNotifications(string connectorId)
        {
            // Where is lazy, so the filter runs when the caller enumerates the collection returned
            // by this refresh.
            return GetNotifications().ConnectorUpdates.Where((c) => c.ConnectorId == connectorId);
        }

        private Notifications GetNotifications()
        {
            lock (_lockObject)
            {
                // With the default 30 minutes and a last refresh at 10:00, a call at 10:31
                // downloads again; a failure leaves the time unchanged, so each later call
                // retries.
                if (_notifications == null || DateTime.Now > _lastRefreshTime + _refreshPeriod)
                {
                    _logger.Info(this, $"Downloading notifications from {_url}", null);
                    try
                    {
                        var xml = _downloader.Download(_url);
                        var newValues = ReplaceTokens(xml);
                        var serializer = new XmlSerializer(typeof(Notifications));
                        // DOCTYPE declarations are skipped and, with no resolver, no external
                        // resources are fetched while parsing.
                        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                        using (var reader = new StringReader(newValues))
                        using (var xmlReader = XmlReader.Create(reader, settings))
                        {
                            _notifications = (Notifications)serializer.Deserialize(xmlReader);
                            _lastRefreshTime = DateTime.Now;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in download, token replacement or parsing ends up here and
                        // keeps the previous notifications.
                        _logger.Error(this, ex, $"Could not get notifications from {_url}", null);
                        // if the error was on the first try, no value will be in _notifications, so I have to create it
                        if (_notifications == null)
                        {
                            _notifications = new Notifications();
                        }
                    }
                    
                }
                return _notifications;
            }
        }

        private string ReplaceTokens(string s)
        {
            foreach (var token in _tokenToResolver.Keys)
            {
                s = s.Replace(token, _tokenToResolver[token]());
            }
            return s;
        }

        public IAppNotifications SetDownloaderForTest(IHttpFileDownloader downloader)
        {
            // Swaps the downloader used by later refreshes and returns this, so the test setters
            // can be chained.
            _downloader = downloader;
            return this;
        }

        public IAppNotifications SetRefreshPeriodForTest(TimeSpan refreshPeriod)
        {
            _refreshPeriod = refreshPeriod;
            return this;
        }
    }
}
