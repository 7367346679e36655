/*
 * Turns the configured Providers section into concrete services for users and connectors. For each
 * provider, the Config string has its app-root and user or connector tokens replaced, and
 * ProviderImpl selects the implementation. File-based providers convert the path for the platform,
 * create any missing folder, and use the mutex-based type unless the _NON_MUTEX_BASED variant is
 * named. Token caches, serialisation services and in-memory stores are cached per key in
 * concurrent dictionaries for the factory's lifetime. Settings storers, caches and usage trackers
 * are built new on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using APIConnectorEngine.Dalnebex;
using APIConnectorEngine.Dalnebex.Connector_Services;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.MiscHelpers;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using Common;
using CONSTS = APIConnectorInterfaces.CONSTS;

namespace APIConnectorWeb.Startup
{
	/// <summary>
	/// Builds per-user services from the configured providers; unknown provider names throw an
	/// DalnebexException rather than falling back.
	/// </summary>
	public class ProviderFactory
	{
		private readonly Providers _providers;
		private readonly string _appRoot;
		private readonly LoggerFactory _loggerFactory;
		private readonly ILogger _globalLogger;
		/// <summary>
		/// When false, the usage tracker method returns a NullApiUsageTracker without reading the
		/// log provider config.
		/// </summary>
		private readonly bool _logApiCalls;

		/// <summary>
		/// Each of these dictionaries maps a key to one instance shared by all callers of this
		/// factory.
		/// </summary>
		private readonly IDictionary<string, IInMemoryStore> _IInMemoryStores
			= new ConcurrentDictionary<string, IInMemoryStore>();

		private readonly IDictionary<string, ISerialisationService> _ISerialisationServices
			= new ConcurrentDictionary<string, ISerialisationService>();

		private readonly IDictionary<string, IOAuth2AccessTokenCachingService> _IOAuth2AccessTokenCachingServices
			= new ConcurrentDictionary<string, IOAuth2AccessTokenCachingService>();

		public ProviderFactory(Providers providers, string appRoot, LoggerFactory loggerFactory,
			ILogger globalLogger, bool logApiCalls)
		{
			_providers = providers;
			_appRoot = appRoot;
			_loggerFactory = loggerFactory;
			_globalLogger = globalLogger;
			_logApiCalls = logApiCalls;
		}

		public IFormsUserService GetFormsUsersService(bool enableUserManagement)
		{
			var formsUsersProvider = _providers.FormsUsers;
			// Only the app-root token is replaced here; no user id applies to the forms-users
			// config.
			var formsUsersConfig = WebEditionHelpers.ReplaceAppRootConfigToken(formsUsersProvider.Config, _appRoot);

			if (formsUsersProvider.ProviderImpl == "FileBasedFormsUsersProvider")
			{
			    var formsUsersDir = PathHelper.PlatformDependentPath(formsUsersConfig);
				var formsUserService = new FormsUserService(formsUsersDir, enableUserManagement, CONSTS.MAX_LOGINS,
					_globalLogger);
				_globalLogger.Trace(this, $"FileBasedFormsUsersProvider created, path={formsUsersDir}");
				return formsUserService;
			}
			else
			{
				throw new DalnebexException($"FormsUsers provider {formsUsersProvider.ProviderImpl} not supported.");
			}
		}

		/// <summary>
		/// The optional callback runs only when the settings file did not exist before this call,
		/// letting callers seed a new store.
		/// </summary>
		public ISettingsStorer GetUserSettingsService(string userId, Action<ISettingsStorer> firstTime = null)
		{
			var userSettingsProvider = _providers.UserSettings;
			var userSettingsConfig = WebEditionHelpers.ReplaceConfigTokens(userSettingsProvider.Config, _appRoot, userId);

			switch (userSettingsProvider.ProviderImpl)
			{
				case "FileBasedSettingsProvider":
					return CreateFileBasedSettingsStorer(userSettingsConfig, firstTime);

				case "FileBasedSettingsProvider_NON_MUTEX_BASED":
					return CreateFileBasedSettingsStorer(userSettingsConfig, firstTime, true);

				default:
					throw new DalnebexException($"UserSettings provider {userSettingsProvider.ProviderImpl} not supported.");
			}
		}

		/// <summary>
		/// The first request for a key runs the create delegate and stores the result; later
		/// requests return the stored instance. Both paths log a trace line.
		/// </summary>
		public T GetCachedService<T>(string key, IDictionary<string, T> dict, Func<T> create)
		{
			if (!dict.ContainsKey(key))
			{
				var newService = create();
				dict[key] = newService;
				_globalLogger.Trace(this, "Created new " + typeof(T).Name + " for " + key + ".");
				return newService;
			}
			else
			{
				_globalLogger.Trace(this, "Retrieving existing " + typeof(T).Name + " for " + key + ".");
				return dict[key];
			}
		}

		public IOAuth2AccessTokenCachingService GetOAuth2AccessTokenCachingService(string connectorId, string userId)
		{
			// Key starts with the connector id's length, so each connector and user pair maps to
			// its own token cache.
			var key = connectorId?.Length + ":" + connectorId + "_" + userId;
			// For connector "ab" and user "u", the key is "2:ab_u". A null connector id gives an
			// empty length and id, so the key becomes ":_u".
			return GetCachedService(key, _IOAuth2AccessTokenCachingServices,
				() => new InMemoryOAuth2AccessTokenCachingService());
		}

		public ISerialisationService GetISerializationService(string key)
		{
			// The key is also passed to the new service's constructor.
			return GetCachedService(key, _ISerialisationServices,
				() => new InMemorySerialisationService(key));
		}

		public IInMemoryStore GetIInMemoryStore(string key)
		{
			return GetCachedService(key, _IInMemoryStores,
				() => new InMemoryStore());
		}

		public ISettingsStorer GetUsersConnectorSettingsService(string userId, Action<ISettingsStorer> firstTime = null)
		{
			var connectorSettingsProvider = _providers.ConnectorSettings;
			var connectorSettingsConfig = WebEditionHelpers.ReplaceConfigTokens(connectorSettingsProvider.Config, _appRoot,
				userId);

			switch (connectorSettingsProvider.ProviderImpl)
			{
				case "FileBasedSettingsProvider":
					return CreateFileBasedSettingsStorer(connectorSettingsConfig, firstTime);

				case "FileBasedSettingsProvider_NON_MUTEX_BASED":
					return CreateFileBasedSettingsStorer(connectorSettingsConfig, firstTime, true);

				default:
					throw new DalnebexException(
						$"ConnectorSettings provider {connectorSettingsProvider.ProviderImpl} not supported.");
			}
		}

		public IAPIUsageTracker GetUsersAPIUsageTrackerService(string userId, string connectorId, ILogger userLogger)
		{
			// No tracker is written to disk when API call logging is off.
			if (!_logApiCalls) return new NullApiUsageTracker();

			Provider apiLogProvider = _providers.UserAPICallLogs;
			var apiLogConfig = WebEditionHelpers.ReplaceConfigTokens(apiLogProvider.Config, _appRoot, userId);

			IAPIUsageTracker result = null;
			switch (apiLogProvider.ProviderImpl)
			{
				case "FileBasedLogger":
					result = CreateFileBasedAPIUsageTracker(apiLogConfig, connectorId, userLogger);
					break;

				case "FileBasedLogger_NON_MUTEX_BASED":
					result = CreateFileBasedAPIUsageTracker(apiLogConfig, connectorId, userLogger, true);
					break;

				default:
					throw new DalnebexException($"FileBasedLogger provider {apiLogProvider.ProviderImpl} not supported.");
			}

			return result;
		}

		public ICache GetUsersConnectorCacheService(string userId, string connectorId)
		{
			var cacheProvider = _providers.Cache;
			// Unlike the other providers, the cache config receives both the connector id and the
			// user id.
			string cacheFolder = WebEditionHelpers.ReplaceConfigTokens(cacheProvider.Config, _appRoot, connectorId, userId);

			switch (cacheProvider.ProviderImpl)
			{
				case "FileBasedCacheProvider":
					return CreateFileBasedCacheProvider(cacheFolder);

				case "FileBasedCache_NON_MUTEX_BASED":
					return CreateFileBasedCacheProvider(cacheFolder, true);

				case "DummyCacheProvider":
					// The dummy cache uses no folder and is not wrapped in encryption.
					var dummyCache = new DummyCache();
					_globalLogger.Trace(this, "DummyCache created");
					return dummyCache;

				default:
					throw new DalnebexException($"Cache provider {cacheProvider.ProviderImpl} not supported.");
			}
		}

		public ILogger GetUserLogger(string userId)
		{
			return _loggerFactory.GetUserLogger(_providers, _appRoot, userId, _globalLogger);
		}

		private ISettingsStorer CreateFileBasedSettingsStorer(string filePath, Action<ISettingsStorer> firstTime,
			bool forceNonMutexBasedVersion = false)
		{
		    filePath = PathHelper.PlatformDependentPath(filePath);

			// Creates the parent folder first, so the storer can place its file there.
			var parentFolder = System.IO.Path.GetDirectoryName(filePath);
			if (!Directory.Exists(parentFolder))
			{
				Directory.CreateDirectory(parentFolder);
			}

			// Existence is checked before the storer is constructed, so the callback decision
			// reflects the state before this call.
			bool didNotExist = !File.Exists(filePath);
			ISettingsStorer settings;
			if (forceNonMutexBasedVersion)
			{
				settings = new XmlFileSettingsStorer(filePath, _globalLogger);
			}
			else
			{
				settings = new XmlFileSettingsStorerWithMutex(filePath, _globalLogger);
			}

			if (didNotExist && firstTime != null)
			{
				firstTime(settings);
			}

			_globalLogger.Trace(this,
				$"{settings.GetType().Name} created, path={filePath}, didNotExist={didNotExist}");

			return settings;
		}

		private ICache CreateFileBasedCacheProvider(string cacheFolder, bool forceNonMutexBasedVersion = false)
		{
		    cacheFolder = PathHelper.PlatformDependentPath(cacheFolder);

            if (!Directory.Exists(cacheFolder))
			{
				Directory.CreateDirectory(cacheFolder);
			}

			ICache cache;
			if (forceNonMutexBasedVersion)
			{
				cache = new FileBasedCache(cacheFolder, _globalLogger);
			}
			else
			{
				cache = new FileBasedCacheWithMutex(cacheFolder, _globalLogger);
			}

			// Every file-based cache, with or without a mutex, is wrapped in
			// EncryptedCacheWrapper, so the logged type name below is the wrapper's.
			cache = new EncryptedCacheWrapper(cache, _globalLogger);

			_globalLogger.Trace(this, cache.GetType().Name + " created, folder=" + cacheFolder);

			return cache;
		}

		private IAPIUsageTracker CreateFileBasedAPIUsageTracker(string logDir, string connectorId, ILogger userLogger,
			bool forceNonMutexBasedVersion = false)
		{
		    logDir = PathHelper.PlatformDependentPath(logDir);

			if (!Directory.Exists(logDir))
			{
				Directory.CreateDirectory(logDir);
			}

			IAPIUsageTracker apiUsageTracker;
			if (forceNonMutexBasedVersion)
			{
				apiUsageTracker = new FileBasedAPIUsageTracker(logDir, connectorId, userLogger);
			}
			else
			{
				apiUsageTracker = new FileBasedAPIUsageTrackerWithMutex(logDir, connectorId, userLogger);
			}

			// The tracker's folder is created above if missing; the trace records which variant
			// was chosen.
			_globalLogger.Trace(this, apiUsageTracker.GetType().Name + " created, folder=" + logDir);

			return apiUsageTracker;
		}
	}
}
