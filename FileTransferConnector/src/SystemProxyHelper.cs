using System;
using System.Net;

namespace FileTransferConnector
{
    /// <summary>
    /// For a proxy that the settings enable without an address: the system's proxy (as the runtime reads it, e.g. from
    /// http_proxy), used as an HTTP CONNECT proxy by the file transfer client.
    /// </summary>
    public static class SystemProxyHelper
    {
        /// <summary>The address asked for: the client's host is not known before it connects.</summary>
        private static readonly Uri Probe = new Uri("http://www.example.com/");

        public static void UseSystemProxy(Rebex.Net.FileTransferClient client, Action<string> log)
        {
            var proxy = WebRequest.GetSystemWebProxy();
            var uri = proxy?.GetProxy(Probe);
            if (proxy == null || uri == null || proxy.IsBypassed(Probe) || uri == Probe)
            {
                log("No system proxy is set.");
                return;
            }

            log("Using the system proxy " + uri.Host + ", port = " + uri.Port);
            client.Proxy.ProxyType = Rebex.Net.ProxyType.HttpConnect;
            client.Proxy.Host = uri.Host;
            client.Proxy.Port = uri.Port;
            var credentials = proxy.Credentials?.GetCredential(uri, "Basic");
            if (credentials != null && !string.IsNullOrEmpty(credentials.UserName))
            {
                client.Proxy.UserName = credentials.UserName;
                client.Proxy.Password = credentials.Password;
                client.Proxy.Domain = credentials.Domain;
            }
        }
    }
}
