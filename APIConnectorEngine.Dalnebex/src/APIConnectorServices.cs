using System;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorEngine.Dalnebex
{
	/// <summary>
	/// The services one connector instance is initialised with, built from a ConnectorCfg. The
	/// per-user services (logger, settings, API-call tracker, stores) are created once, when the
	/// services are built; each GetHttpHelper call gives a new helper.
	/// </summary>
	public class APIConnectorServices : IAPIConnectorServices
	{
		private readonly ConnectorCfg _cfg;

		/// <param name="cacheRequirer">The connector, when it implements IRequireACache; null otherwise.</param>
		public APIConnectorServices(IRequireACache cacheRequirer, ConnectorCfg cfg)
		{
			_cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));

			Logger = cfg.GetLogger?.Invoke() ?? new NullLogger();
			Settings = cfg.GetUserSpecificSettingsStorer?.Invoke() ?? new NullSettingsStorer();
			APICallTracker = cfg.GetUserSpecificAPICallLogger?.Invoke() ?? new Connector_Services.NullApiUsageTracker();
			// Only a connector that says it needs a cache gets the user's cache; the rest get
			// NotACache, which the host recognises as "no cache".
			Cache = cacheRequirer != null && cacheRequirer.NeedCache
				? cfg.GetUserSpecificCache?.Invoke() ?? NotACache.Default
				: NotACache.Default;
			ConnectorAndUserScopedInMemoryStore = cfg.GetConnectorAndUserScopedInMemoryStore?.Invoke() ?? new InMemoryStore();
			ConnectorWideInMemoryStore = cfg.GetConnectorScopedInMemoryStore?.Invoke() ?? new InMemoryStore();
			GetConnectorAndUserScopedSerializationServiceCreator = cfg.GetConnectorAndUserScopedSerializationServiceCreator ?? (scope => new InMemorySerialisationService(scope));
			GetConnectorScopedSerializationServiceCreator = cfg.GetConnectorScopedSerializationServiceCreator ?? (scope => new InMemorySerialisationService(scope));
			OAuth2AccessTokenCachingService = cfg.OAuth2AccessTokenCachingService ?? new InMemoryOAuth2AccessTokenCachingService();
			ParamEncryptor = cfg.ParamEncryptor;
			DataHelper = new DataHelper();
			Environment = new ConnectorEnvironment(cfg);
		}

		public IEnvironment Environment { get; }
		public IEncryptor ParamEncryptor { get; }
		public ICache Cache { get; }
		public IDataHelper DataHelper { get; }
		public ISettingsStorer Settings { get; }
		public ILogger Logger { get; }
		public IAPIUsageTracker APICallTracker { get; }
		public IOAuth2AccessTokenCachingService OAuth2AccessTokenCachingService { get; }
		public IInMemoryStore ConnectorAndUserScopedInMemoryStore { get; }
		public IInMemoryStore ConnectorWideInMemoryStore { get; }
		public Func<string, ISerialisationService> GetConnectorAndUserScopedSerializationServiceCreator { get; }
		public Func<string, ISerialisationService> GetConnectorScopedSerializationServiceCreator { get; }

		/// <summary>
		/// The helper logs its final error itself.
		/// </summary>
		public IHttpHelper GetHttpHelper() => GetHttpHelper(true);

		public IHttpHelper GetHttpHelper(bool logErrorsInternally) => new HttpHelper(Logger, logErrorsInternally, _cfg.AllowLocalHostAccess);

		public IOAuth1APIHelper GetOAuth1APIHelper(IOAuth1Implementation oAuth1Implementation)
			=> new OAuth1APIHelper(oAuth1Implementation, APICallTracker, _cfg.AllowLocalHostAccess);

		public IOAuth2APIHelper GetOAuth2APIHelperNoRefreshToken()
			=> new OAuth2APIHelper(GetHttpHelper(), APICallTracker);

		public IOAuth2WithRefreshTokenAPIHelper GetOAuth2WithRefreshTokenAPIHelper(IOAuth2ImplementationRefreshToken oauthImpl)
			=> new OAuth2WithRefreshTokenAPIHelper(oauthImpl, GetHttpHelper(), OAuth2AccessTokenCachingService, APICallTracker);

		/// <summary>
		/// Goes through the host's handler (Injected.SetShowBalloon); without one, nothing is shown.
		/// </summary>
		public void AttemptToShowUserBalloon(string message)
		{
			if (!Injected.ShowBalloon(message))
				Logger.Trace(this, "No balloon shown: " + message);
		}

		/// <summary>
		/// The connector's view of the host: the cfg's flags, and the proxy as the host set it up
		/// through Web.SetupProxy (read at each call, so a later change is seen).
		/// </summary>
		private class ConnectorEnvironment : IEnvironment
		{
			private readonly ConnectorCfg _cfg;

			public ConnectorEnvironment(ConnectorCfg cfg)
			{
				_cfg = cfg;
			}

			public bool IsRunningIntegratedInSense => _cfg.IsRunningIntegratedInSense;
			public FileSystemAccess FileSystemAccess => _cfg.FileSystemAccess ?? FileSystemAccess.NONE;
			public bool IsProxyEnabled => Web.IsProxyEnabled;
			public IProxyConfig ProxyConfig => Web.ProxyConfig;
			public string UserID => _cfg.UserID;
			public bool AllowLocalHostAccess => _cfg.AllowLocalHostAccess;
			public IConnectorSettings ConnectorSettings => _cfg.ConnectorSettings;
		}
	}
}
