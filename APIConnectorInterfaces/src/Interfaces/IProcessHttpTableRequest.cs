/*
 * Handles one web table request for a connector wrapper, with access to the installed connectors
 * and optional extra config.
 */
using APIConnectorInterfaces.Dalnebex;

namespace APIConnectorInterfaces.Interfaces
{
    public interface IProcessHttpTableRequest
    {
        void ProcessHttpRequest(IInstalledConnectors installedConnectors, IWebRequestAndResponse req, IAPIConnectorWrapper connectorWrapper, AdditionalProcessHttpRequestCfg cfg = null);
    }
}
