using APIConnectorInterfaces.Interfaces;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// Proxy address and credentials handed to Web.SetupProxy.
    /// </summary>
    public class ProxyConfig : IProxyConfig
    {
        public string proxyAddress { get; }
        public string proxyUsername { get; }
        public string proxyDomain { get; }
        public string proxyPassword { get; }

        public ProxyConfig(string address, string username, string domain, string password)
        {
            proxyAddress = address;
            proxyUsername = username;
            proxyDomain = domain;
            proxyPassword = password;
        }
    }
}
