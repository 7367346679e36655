/*
 * Assembles per-user service objects from ProviderFactory: settings storers, loggers, connector
 * wrappers and UsersConnectorBundle instances. GetUsersConnectorWrapper and GetUsersBundle both
 * fetch the user's logger and connector settings storer and pass them to CreateConnectorWrapper.
 * That method builds a ConnectorCfg from the deployment's file-system and localhost rules plus
 * factory delegates scoped by connector and user id, and the ConnectorFactory makes the wrapper
 * from it. GetUsersBundle may omit the connector, in which case the bundle carries a null wrapper.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;

namespace APIConnectorWeb.Nancy.Users
{
    public class UsersObjectManager
    {
        private readonly ILogger _globalLogger;
        private readonly Services.Deploy.Deploy _deploy;
        private readonly APIConnectorEngine.Dalnebex.ConnectorFactory _connectorFactory;
        private readonly Startup.ProviderFactory _providerFactory;
        private readonly IConnectorSettings _connectorSettings;

        public UsersObjectManager(ILogger globalLogger, Services.Deploy.Deploy deploy, APIConnectorEngine.Dalnebex.ConnectorFactory connectorFactory, Startup.ProviderFactory provFactory, IConnectorSettings connectorSettings)
        {
            _globalLogger = globalLogger;
            _deploy = deploy;
            _connectorFactory = connectorFactory;
            _providerFactory = provFactory;
            _connectorSettings = connectorSettings;
        }

        internal ISettingsStorer GetUserConnectorSettingsStorer(string userId)
        {
            return _providerFactory.GetUsersConnectorSettingsService(userId, null);
        }

        internal ILogger GetUsersLogger(string userId)
        {
            return _providerFactory.GetUserLogger(userId);
        }

        /// <summary>
        /// Both ids are required; a null or empty value throws ArgumentNullException naming that
        /// parameter.
        /// </summary>
        internal IAPIConnectorWrapper GetUsersConnectorWrapper(string userId, string connectorId)
        {
            if (String.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException("userId");
            }

            if (String.IsNullOrEmpty(connectorId))
            {
                throw new ArgumentNullException("connectorId");
            }

            var settingsStorer = _providerFactory.GetUsersConnectorSettingsService(userId, null);
            var logger = _providerFactory.GetUserLogger(userId);

            return CreateConnectorWrapper(connectorId, userId, settingsStorer, logger);
        }

        /// <summary>
        /// Only userId is checked. A null connectorId skips wrapper creation, but any non-null
        /// value goes to CreateConnectorWrapper. Each call creates a new QwcWebServer and usage
        /// tracker.
        /// </summary>
        internal UsersConnectorBundle GetUsersBundle(string userId, string connectorId = null)
        {
            if (String.IsNullOrEmpty(userId))
            {
                throw new ArgumentNullException("userId","userId must have a value");
            }

            var logger = _providerFactory.GetUserLogger(userId);
            var settingsStorer = _providerFactory.GetUsersConnectorSettingsService(userId, null);

            IAPIConnectorWrapper connectorWrapper = null;
            if (connectorId != null )
            {
                connectorWrapper = CreateConnectorWrapper(connectorId, userId, settingsStorer, logger);
            }

            var webServer = new APIConnectorEngine.Dalnebex.WebServer.QwcWebServer(logger);
            var usageTracker = _providerFactory.GetUsersAPIUsageTrackerService(userId, "", logger);

            var usersBundle = new UsersConnectorBundle(connectorWrapper, webServer, logger, usageTracker, settingsStorer);
            var additionalInfo = new AdditionalInfo().Add("connectorId", connectorId, false);
            _globalLogger.Trace(this, "Created new UsersConnectorBundle for user = " + userId + " connector = " + connectorId, additionalInfo);
            return usersBundle;
        }


        /// <summary>
        /// With AllowConnectorsFileSystemAccess off, the checker is SimpleChecker.ALLOW_NONE;
        /// otherwise it is limited to FileSystemAccessAllowedPaths. The same flag is also passed to
        /// FileSystemAccess alongside the checker.
        /// </summary>
        private IAPIConnectorWrapper CreateConnectorWrapper(string connectorId, string userId, APIConnectorInterfaces.Interfaces.Connector_Services.ISettingsStorer settingsStorer, ILogger logger)
        {
            APIConnectorInterfaces.Interfaces.IPathPermissionChecker checker;
            if (!_deploy.AllowConnectorsFileSystemAccess)
            {
                checker = SimpleChecker.ALLOW_NONE;
            }
            else
            {
                var tmp= new APIConnectorInterfaces.PathPermissionChecker(_deploy.FileSystemAccessAllowedPaths);
                checker = tmp;
            }

            // The deployment settings decide localhost access separately for each connector id.
            var allowLocalHostAccess = _deploy.AllowLocalHostAccess(connectorId);

            // Most members are delegates, so caches, stores, trackers and serialization services
            // are fetched when the connector calls them, not here; OAuth2AccessTokenCachingService
            // and ParamEncryptor are resolved now. Keys are ids joined with underscores: connector
            // "c1", user "u1" and scope "s" give "c1_u1_s" for the user-scoped serialization
            // service and "c1_s" for the connector-scoped one, and the settings storer is re-keyed
            // with the prefix "c1_".
            var cfg = new ConnectorCfg()
            {
                IsRunningIntegratedInSense = false,
                UserID=userId,
                GetUserSpecificSettingsStorer = () => new Services.Settings.SettingsStorerReKeyer(settingsStorer, connectorId + "_"),
                GetUserSpecificCache = () => _providerFactory.GetUsersConnectorCacheService(userId, connectorId),
                GetUserSpecificAPICallLogger = () => _providerFactory.GetUsersAPIUsageTrackerService(userId, connectorId, logger),
                FileSystemAccess = new FileSystemAccess(_deploy.AllowConnectorsFileSystemAccess, checker),
                GetLogger = () => logger,
                GetConnectorScopedInMemoryStore = () => _providerFactory.GetIInMemoryStore(connectorId),

                GetConnectorAndUserScopedInMemoryStore = () => _providerFactory.GetIInMemoryStore(connectorId + "_" + userId),
                GetConnectorAndUserScopedSerializationServiceCreator = scope => _providerFactory.GetISerializationService(connectorId + "_" + userId + "_" + scope),
                GetConnectorScopedSerializationServiceCreator = scope => _providerFactory.GetISerializationService(connectorId + "_" + scope),
                OAuth2AccessTokenCachingService = _providerFactory.GetOAuth2AccessTokenCachingService(connectorId, userId),
                AllowLocalHostAccess = allowLocalHostAccess,
                ConnectorSettings = _connectorSettings,
                ParamEncryptor = APIConnectorEngine.Dalnebex.QwcHelpers.GetMasterEncryptor()
            };

            return _connectorFactory.CreateConnectorWrapper(connectorId, cfg);
        }
    }
}
