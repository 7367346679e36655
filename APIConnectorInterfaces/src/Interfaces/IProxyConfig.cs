/*
 * Read-only proxy settings: address, user name, domain and password, all as strings.
 */
namespace APIConnectorInterfaces.Interfaces
{
    public interface IProxyConfig
    {
        string proxyAddress
        {
            get;
        }
        string proxyUsername
        {
            get;
        }
        string proxyDomain
        {
            get;
        }
        string proxyPassword
        {
            get;
        }
    }
}
