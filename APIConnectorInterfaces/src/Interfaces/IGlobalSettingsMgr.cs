/*
 * Read-only settings for port and logging, with proxy details inherited from IProxyConfig.
 */
namespace APIConnectorInterfaces.Interfaces
{

    public interface IGlobalSettingsMgr : IProxyConfig
    {
        int Port { get; }

        bool UseProxy { get; }

        bool LogAPICalls { get; }

        string LoggingLevel { get; }
    }
}
