/*
 * Builds ConnectorCfg objects wired to null, in-memory or no-op services, with no file system
 * access and no localhost access. The objects differ only in user id, the Sense-integration flag
 * and the connector settings. Two fixed test configurations are held in static fields, and
 * BuildInstalledConnectorsCfg builds a fresh one on each call using the caller's settings.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	public static class ConnectorCfgBuilder
	{
		public static readonly ConnectorCfg StandaloneTestServices;
		public static readonly ConnectorCfg SenseIntegratedTestServices;

		/// <summary>
		/// Both test configurations are built once, on first use of the class, and share the same
		/// master encryptor from DalnebexHelpers.
		/// </summary>
		static ConnectorCfgBuilder()
		{
			StandaloneTestServices = BuildCfg("StandaloneTestServices_UserID", false, new NullConnectorSettings());
			SenseIntegratedTestServices = BuildCfg("SenseIntegratedTestServices_UserID", true, new NullConnectorSettings());
		}

		/// <summary>
		/// Each Get delegate creates a new instance on every call, except the cache, which always
		/// returns NotACache.Default. A single OAuth2 token caching service is shared within each
		/// cfg.
		/// </summary>
		private static ConnectorCfg BuildCfg(string userId, bool runningInSense, IConnectorSettings connectorSettings)
		{
			return new ConnectorCfg
			{
				IsRunningIntegratedInSense = runningInSense,
				UserID = userId,
				GetUserSpecificCache = () => NotACache.Default,
				GetUserSpecificSettingsStorer = () => new NullSettingsStorer(),
				GetUserSpecificAPICallLogger = () => new Dalnebex.Connector_Services.NullApiUsageTracker(),
				GetLogger = () => new NullLogger(),
				GetConnectorAndUserScopedInMemoryStore = () => new InMemoryStore(),
				GetConnectorScopedInMemoryStore = () => new InMemoryStore(),
				FileSystemAccess = FileSystemAccess.NONE,
				GetConnectorAndUserScopedSerializationServiceCreator = scope => new InMemorySerialisationService(scope),
				GetConnectorScopedSerializationServiceCreator = scope => new InMemorySerialisationService(scope),
				OAuth2AccessTokenCachingService = new InMemoryOAuth2AccessTokenCachingService(),
				AllowLocalHostAccess = false,
				ConnectorSettings = connectorSettings,
				ParamEncryptor = DalnebexHelpers.GetMasterEncryptor()
			};
		}

		/// <summary>
		/// Uses a fixed user id and is never Sense-integrated; only the settings come from the
		/// caller.
		/// </summary>
		public static ConnectorCfg BuildInstalledConnectorsCfg(IConnectorSettings connectorSettings)
		{
			return BuildCfg("NA_UserIndependentInMemoryList_UserID", false, connectorSettings);
		}
	}
}
