/*
 * Answers info/status requests that need a user but no particular connector. Under either sign-in
 * mode, a local caller with no token is treated as the default user, and remote callers cannot
 * present the default user's token. GetUser maps the default token straight to the default user
 * instance and sends every other token to the user manager. Process fetches the user's bundle with
 * a null connector id and hands the request to shared processing with that same null id. Unlike
 * the connector data handler, it makes no disabled-connector, EULA or IP-whitelist checks.
 */
using System;
using APIConnectorInterfaces.Dalnebex;
using Nancy;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using APIConnectorWeb.MiscHelpers;
using interfaces = APIConnectorInterfaces;

namespace APIConnectorWeb.Nancy.Modules.WebAPITableRequest
{
    internal class InfoHandler : Handler
    {
        /// <summary>
        /// Takes no connector id and no IP filter, because this handler serves no specific
        /// connector and does no whitelist filtering.
        /// </summary>
        public InfoHandler(
            interfaces.Dalnebex.IInstalledConnectors installedConnectors,
            UsersObjectManager connectorProvider,
            IUserManager userManager,
            IUserSettingsManager userSettingsManager,
            Deploy deploy,
            IBruteForceProtector bruteForceProtector)
            : base(installedConnectors, connectorProvider, userManager, bruteForceProtector, userSettingsManager, deploy)
        { }

        protected override string GetLoadAccessToken(Request request, Deploy deploy, interfaces.Interfaces.Connector_Services.ILogger logger)
        {
            switch (deploy.Auth.Type)
            {
                case eAuthType.None:
                    {
                        return DefaultNancyUser.Instance.AccessToken;
                    }
                case eAuthType.FormsAuthentication:
                case eAuthType.WindowsAuthentication:
                    {
                        var tokenFromScreenScrapeRequest = request.Query.loadAccessToken;
                        // A local caller that sends no token falls back to the default user even
                        // when sign-in is enabled. Remote callers with no token pass on the empty
                        // or null value, and remote callers may not use the default user's token.
                        if ((string.IsNullOrEmpty(tokenFromScreenScrapeRequest) &&
                             IpHelper.IsLocal(request.UserHostAddress)))
                        {
                            tokenFromScreenScrapeRequest = DefaultNancyUser.Instance.AccessToken;
                        }
                        else if (!IpHelper.IsLocal(request.UserHostAddress) &&
                                 (string)tokenFromScreenScrapeRequest == DefaultNancyUser.Instance.AccessToken)
                        {
                            tokenFromScreenScrapeRequest = null;
                        }
                        // For example, a local caller with an empty token gets the default token,
                        // and a remote caller sending the default token gets null. Any other token
                        // is returned unchanged.
                        return tokenFromScreenScrapeRequest;
                    }
                default:
                    {
                        logger.Warn(this, string.Format("Unsupported authentication mode '{0}'", deploy.Auth.Type));
                        return null;
                    }
            }
        }

        protected override IUser GetUser(string requestIp, string loadAccessToken)
        {
            // The default token resolves here without consulting UserManager. Every other token,
            // null included, goes to UserManager.
            if (loadAccessToken == DefaultNancyUser.Instance.AccessToken)
            {
                return DefaultNancyUser.Instance;
            }

            return UserManager.GetUserFromToken(loadAccessToken);
        }

        protected override Response Process(Request request, IUser user, interfaces.Interfaces.Connector_Services.ILogger logger)
        {
            // The null connector id gives a bundle with no connector attached. The same null is
            // passed on, so processing is not tied to any connector.
            var defaultBundleWithoutConnector = UsersObjectMgr.GetUsersBundle(user.Guid, null);
            var response = ProcessRequestViaEnhancedRequestOrNancy(null, request, defaultBundleWithoutConnector, logger);
            logger.Trace(this, string.Format("Processed " + APIConnectorInterfaces.CONSTS.ProductName + " info/status request for user {0}", user.Name), AdditionalLogInfo);
            return response;
        }
    }
}
