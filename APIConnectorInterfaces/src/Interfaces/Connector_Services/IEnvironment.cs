/*
 * Describes where the connector runs: hosting mode, file system access, proxy use and settings,
 * current user id, localhost permission and connector settings.
 */
namespace APIConnectorInterfaces.Interfaces.Connector_Services
{
    public interface IEnvironment
    {
        bool IsRunningIntegratedInSense { get; }

        FileSystemAccess FileSystemAccess { get; }

        bool IsProxyEnabled { get; }

        IProxyConfig ProxyConfig { get; }

        string UserID { get; }

        bool AllowLocalHostAccess { get; }

        IConnectorSettings ConnectorSettings { get; }
    }
}
