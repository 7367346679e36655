/*
 * Serves data requests for one connector through the Handler overrides. GetLoadAccessToken picks
 * the access token by the deployment's auth mode, and GetUser turns a token into a user through
 * the user manager. Process runs checks in a fixed order: connector disabled, main EULA, beta
 * EULA, IP whitelist, then a null connector. It returns an error response at the first check that
 * fails and otherwise passes the request to the shared processing. The connector id given at
 * construction decides which connector bundle is fetched for every user.
 */
using APIConnectorInterfaces;
using System.Linq;
using Nancy;
using APIConnectorEngine.Dalnebex;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Nancy.Modules.Custom_Responses;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using APIConnectorWeb.MiscHelpers;
using interf = APIConnectorInterfaces;

namespace APIConnectorWeb.Nancy.Modules.WebAPITableRequest
{
    internal class ConnectorDataHandler : Handler
    {
        /// <summary>
        /// The connector id fixes the connector for every request this instance handles, and the IP
        /// filter is used only by the whitelist check in Process.
        /// </summary>
        public ConnectorDataHandler(string connectorId, interf.Dalnebex.IInstalledConnectors installedConnectors, UsersObjectManager connectorProvider, IUserManager userManager, IUserSettingsManager userSettingsManager, Deploy deploy, IBruteForceProtector bruteForceProtector, IIpFilter ipFilter)
            : base(installedConnectors, connectorProvider, userManager, bruteForceProtector, userSettingsManager, deploy)
        {
            _connectorId = connectorId;
            _ipFilter = ipFilter;
        }

        protected override string GetLoadAccessToken(Request request, Deploy deploy,
            interf.Interfaces.Connector_Services.ILogger logger)
        {
            // Unlike InfoHandler, neither sign-in mode falls back to the default user for local
            // callers, so a caller must always send loadAccessToken.
            switch (deploy.Auth.Type)
            {
                case eAuthType.None:
                {
                    return DefaultNancyUser.Instance.AccessToken;
                }
                case eAuthType.FormsAuthentication:
                {
                    return request.Query.loadAccessToken;
                }
                case eAuthType.WindowsAuthentication:
                {
                    return request.Query.loadAccessToken;
                }
                default:
                {
                    // An unknown auth mode yields a null token with a warning rather than an
                    // exception.
                    logger.Warn(this, string.Format("Unsupported authentication mode '{0}'", deploy.Auth.Type));
                    return null;
                }
            }
        }

        /// <summary>
        /// The request IP is ignored. Unlike InfoHandler, the default user's token gets no special
        /// case and is resolved by the user manager like any other token.
        /// </summary>
        protected override IUser GetUser(string requestIp, string loadAccessToken)
        {
            return UserManager.GetUserFromToken(loadAccessToken);
        }

        protected override Response Process(Request request, IUser user, interf.Interfaces.Connector_Services.ILogger logger)
        {
            var ipAddress = request.UserHostAddress;
            // The disabled check runs before any per-user bundle or settings lookup, so a disabled
            // connector is rejected without touching user state.
            if (DeployHelper.IsConnectorDisabled(Deploy, _connectorId))
            {
                logger.Warn(this, string.Format("{0} is disabled", _connectorId), AdditionalLogInfo);
                return ErrorMessage(eErrorCode.ERROR_CONNECTOR_DISABLED, ipAddress, null);
            }
            
            var connectorsBundle = UsersObjectMgr.GetUsersBundle(user.Guid, _connectorId);
            // From here on, warnings and traces go to the user's own logger from the bundle
            // instead of the logger that was passed in.
            logger = connectorsBundle.UsersLogger;
            var usersSettings = UserSettingsManager.GetSettings(user.Guid, ipAddress);

            if (!EulaHelper.IsValidMainEula(logger, usersSettings.AcceptedEulaVersion))
            {
                const string eulaMsg = "EULA not accepted";
                logger.Warn(this, eulaMsg, AdditionalLogInfo);
                return ErrorMessage(eErrorCode.ERROR_EULA_NOT_ACCEPTED, ipAddress, eulaMsg + ".");
            }

            // The beta EULA applies only when a connector is loaded and its price band is Beta.
            // The null check guards the cast, and a null connector falls through to the later
            // "Connector is null." response.
            if (connectorsBundle.ConnectorWrapper != null
                && ((interf.Interfaces.Connector_Interfaces.IPriceBand)connectorsBundle.ConnectorWrapper.Connector).GetPriceBand() == interf.Interfaces.Connector_Interfaces.ePriceBand.Beta
                && !EulaHelper.IsValidBetaEula(logger, usersSettings.AcceptedBetaEulaVersion))
            {
                const string betaEulaMsg = "Beta connector EULA not accepted";
                logger.Warn(this, betaEulaMsg, AdditionalLogInfo);
                return ErrorMessage(eErrorCode.ERROR_BETA_EULA_NOT_ACCEPTED, ipAddress, betaEulaMsg + ".");
            }

            var allowedIpAddresses = usersSettings.IpAddresses.ToList();
            if (allowedIpAddresses.Count == 1 && allowedIpAddresses.First() == "any")
            {
                logger.Warn(this, "User has allowed 'any' IP address.", AdditionalLogInfo);
            }
            else
            {
                try
                {
                    if (!_ipFilter.IsValid(ipAddress, allowedIpAddresses))
                    {
                        logger.Warn(this, "Request from non whitelisted IP address", AdditionalLogInfo);
                        return ErrorMessage(eErrorCode.ERROR_NON_WHITELISTED_IP, ipAddress,
                            "You should white list your IP address (" + ipAddress + ") in 'Settings -> My Settings -> Allowed IP Addresses'");
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure inside the IP filter becomes an ERROR_CHECKING_IP response instead
                    // of an exception escaping the handler.
                    logger.Error(this, ex, "Error checking if ip address is valid.", AdditionalLogInfo);
                    return ErrorMessage(eErrorCode.ERROR_CHECKING_IP, ipAddress, null);
                }
            }

            // This check comes after the EULA and IP checks, so a caller from a non-whitelisted
            // address gets the IP error even when no connector is loaded.
            if (connectorsBundle.ConnectorWrapper == null)
            {
                return new TableRequestErrorResponse("Connector is null.");
            }

            var response = ProcessRequestViaEnhancedRequestOrNancy(_connectorId, request, connectorsBundle, logger);
            logger.Trace(this, string.Format("Processed load/request for user '{0}', connector '{1}'", user.Name, _connectorId), AdditionalLogInfo);
            return response;
        }

        private readonly string _connectorId;
        private readonly IIpFilter _ipFilter;
    }
}
