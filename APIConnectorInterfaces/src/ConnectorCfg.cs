/*
 * Bundles the per-user services a host hands a connector: plain settable flags and values, plus
 * factories as Func delegates in place of ready instances. Nothing here checks that a member was
 * set, so an unset delegate or reference stays null and an unset flag stays false.
 */
using System;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// What the host gives a connector's services: the user, and how to reach that user's cache,
    /// settings, logs, stores and secrets.
    /// </summary>
    public class ConnectorCfg
    {
        public bool IsRunningIntegratedInSense { get; set; }
        public string UserID { get; set; }
        public Func<ICache> GetUserSpecificCache { get; set; }
        public Func<ISettingsStorer> GetUserSpecificSettingsStorer { get; set; }
        public Func<IAPIUsageTracker> GetUserSpecificAPICallLogger { get; set; }
        public Func<ILogger> GetLogger { get; set; }
        /// <summary>
        /// Both store factories return the same interface, so which scope a caller gets depends
        /// only on which property it reads; mixing them up still compiles.
        /// </summary>
        public Func<IInMemoryStore> GetConnectorAndUserScopedInMemoryStore { get; set; }
        public Func<IInMemoryStore> GetConnectorScopedInMemoryStore { get; set; }
        public FileSystemAccess FileSystemAccess { get; set; }
        /// <summary>
        /// Unlike the other factories, these two take a string argument when called.
        /// </summary>
        public Func<string, ISerialisationService> GetConnectorAndUserScopedSerializationServiceCreator { get; set; }
        public Func<string, ISerialisationService> GetConnectorScopedSerializationServiceCreator { get; set; }
        public IOAuth2AccessTokenCachingService OAuth2AccessTokenCachingService { get; set; }
        public bool AllowLocalHostAccess { get; set; }
        public IConnectorSettings ConnectorSettings { get; set; }
        public IEncryptor ParamEncryptor { get; set; }
    }
}
