using APIConnectorInterfaces.Interfaces;

namespace APIConnectorInterfaces.Dummy_Implementations
{
    public class DummyGlobalSettings : IGlobalSettingsMgr
    {
        public bool LogAPICalls { get; set; } = true;

        public int Port { get; private set; } = 5555;

        public string LoggingLevel { get; private set; } = "Trace";

        public DummyGlobalSettings()
        {
            UseProxy = false;
        }

        /// <summary>
        /// Copies every value from the source except UseProxy, which stays at its default of false;
        /// Port and LoggingLevel have private setters, so outside the declarations only a
        /// constructor can change them.
        /// </summary>
        public DummyGlobalSettings(IGlobalSettingsMgr cloneSource)
        {
            LogAPICalls = cloneSource.LogAPICalls;
            LoggingLevel = cloneSource.LoggingLevel;
            Port = cloneSource.Port;
            proxyAddress = cloneSource.proxyAddress;
            proxyDomain = cloneSource.proxyDomain;
            proxyUsername = cloneSource.proxyUsername;
            proxyPassword = cloneSource.proxyPassword;
        }


        #region IProxyConfig

        public bool UseProxy { get; set; }

        public string proxyAddress { get; set; }

        public string proxyDomain { get; set; }

        public string proxyPassword { get; set; }

        public string proxyUsername { get; set; }

        #endregion IProxyConfig
    }
}
