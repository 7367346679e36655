using System;
using APIConnectorInterfaces.Interfaces;

namespace APIConnectorInterfaces
{
    /// <summary>
    /// The proxy settings split into the parts that a socket client's HTTP CONNECT proxy takes: the address
    /// ("http://host:port" as Web.SetupProxy reads it, or "host:port") gives Host and Port.
    /// </summary>
    public class ProxyConfigHelper
    {
        public string Host { get; }
        public int Port { get; }
        public string Domain { get; }
        public string Username { get; }
        public string Password { get; }

        public ProxyConfigHelper(IProxyConfig proxyConfig)
        {
            var address = proxyConfig.proxyAddress ?? "";
            var uri = new Uri(address.Contains("://") ? address : "http://" + address);
            Host = uri.Host;
            Port = uri.Port;
            Domain = proxyConfig.proxyDomain;
            Username = proxyConfig.proxyUsername;
            Password = proxyConfig.proxyPassword;
        }
    }
}
