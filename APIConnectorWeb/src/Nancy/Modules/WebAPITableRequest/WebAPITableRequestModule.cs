using APIConnectorInterfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using Nancy;
using interf = APIConnectorInterfaces;

namespace APIConnectorWeb.Nancy.Modules.WebAPITableRequest
{
    /// <summary>
    /// Serves load URLs: /data with a connectorID goes to that connector's table through
    /// ConnectorDataHandler; /data without one is an info/status request for InfoHandler. Both
    /// check the load access token themselves, so no sign-in is required here.
    /// </summary>
    public class WebAPITableRequestModule : NancyModule
    {
        public WebAPITableRequestModule(interf.Dalnebex.IInstalledConnectors installedConnectors, UsersObjectManager usersObjectManager,
            IUserManager userManager, IUserSettingsManager userSettingsManager, Deploy deploy, IBruteForceProtector bruteForceProtector,
            IIpFilter ipFilter, ILogger logger)
        {
            Get["/data"] = x =>
            {
                string connectorId = Request.Query[CONSTS.ReservedParameterNames.connectorID];
                Handler handler = string.IsNullOrEmpty(connectorId)
                    ? (Handler)new InfoHandler(installedConnectors, usersObjectManager, userManager, userSettingsManager, deploy, bruteForceProtector)
                    : new ConnectorDataHandler(connectorId, installedConnectors, usersObjectManager, userManager, userSettingsManager, deploy, bruteForceProtector, ipFilter);
                return handler.Handle(Context, logger);
            };
        }
    }
}
