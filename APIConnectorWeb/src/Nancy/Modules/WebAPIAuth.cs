/*
 * Registers every route of a Nancy module in its constructor, serving the React shell pages, the
 * EULA pages and a JSON web API for the signed-in user. The API covers log files, connector lists,
 * per-table input parameters, personal and system settings, diagnostics, forms-user management,
 * URL encoding, about information and table runs. Each route resolves the caller through
 * CurrentUserId or CurrentUser and fetches that user's connector wrappers, settings storers and
 * loggers from the injected UsersObjectManager. Most routes wrap their result in
 * UncachedAPIResponse or dontCache, and pass any exception to HandleException with a
 * route-specific message. A table run is started by POST run, which returns a task id, and that id
 * is then used with the status, data and cancel routes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using APIConnectorEngine.Dalnebex;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Dalnebex;
using static APIConnectorInterfaces.CONSTS;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorWeb.ApiTypes;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Interfaces.ITask;
using APIConnectorWeb.MiscHelpers;
using APIConnectorWeb.MiscHelpers.ProcessHelper;
using APIConnectorWeb.Nancy.Modules.Custom_Responses;
using APIConnectorWeb.Nancy.PageModel;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using Nancy;
using Nancy.Responses;
using Nancy.Security;
using System.Collections.Generic;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Rendering;
using APIConnectorWeb.ApiTypes.InputParameters;
using APIConnectorWeb;
using APIConnectorWeb.Nancy.Modules;
using System.Text;

namespace APIConnectorWeb.Nancy.Modules
{
    /// <summary>
    /// Holds no per-request state of its own: the three readonly fields keep the user manager, the
    /// user settings manager and the deployment, and everything else is captured by the route
    /// lambdas built in the constructor.
    /// </summary>
    public class WebAPIAuth : WebAPIAuthBase
    {
        /// <summary>
        /// Used only by the forms-user routes to list, create, save and delete users and to
        /// generate passwords and tokens.
        /// </summary>
        private readonly IUserManager _userManager;
        /// <summary>
        /// Per-user settings keyed by user Guid and request IP: accepted main and beta EULA
        /// versions, AllowSensitiveContent and the IP whitelist.
        /// </summary>
        private readonly IUserSettingsManager _userSettingsManager;
        /// <summary>
        /// Same Deploy instance as the constructor's deploy parameter; the route lambdas use the
        /// captured parameter, while GetSenseDataConnectionUrl reads this field.
        /// </summary>
        private readonly Deploy _deploy;

        /// <summary>
        /// Nancy runs each registered lambda once per matching request, so Context, Request,
        /// CurrentUserId and UserSpecificLogger read inside a lambda refer to the request being
        /// served, not to the moment of construction.
        /// </summary>
        public WebAPIAuth(IInstalledConnectors installedConnectors,
            ITaskFactory taskFactory,
            ITaskService taskService,
            Deploy deploy,
            FileSystemAccess fileSystemAccess,
            UsersObjectManager usersObjectManager,
            IUserManager userManager,
            IUserSettingsManager userSettingsManager,
            ISystemSettingsManager systemSettingsManager,
            IErrorPageModelFactory errorPageModelFactory
        ) : base(deploy, userManager, usersObjectManager)
        {
            _userManager = userManager;
            _userSettingsManager = userSettingsManager;
            _deploy = deploy;

            //  Returns a list of API_LogFile objects from a logger that implements ILoggerReadable
            //      GetIDs sorts then reverses to get latest first
            Func<ILogReader, IList<API_LogFile>> getLogFilesListObject = (logReader) =>
            {
                // OrderBy sorts oldest first and Reverse flips it, so files written at 10:00 and
                // 11:00 come back as 11:00 then 10:00; LastWritten is formatted with the invariant
                // date-time format so the text does not vary with server culture.
                return logReader.GetIDs().OrderBy(a => a.LastWritten).Reverse().ToList()
                    .Select(fi => new API_LogFile
                    {
                        Name = fi.ID,
                        Size = fi.Size,
                        LastWritten = fi.LastWritten.EXT_ToStringInvariant(FormatStrings.DATE_TIME_FORMAT_STRING)
                    }).ToList();
            };

            // Static third-party page rendered with no model and no EULA check.
            Get["/web/thirdparty"] = o =>
            {
                return View["thirdparty.htm"];
            };

            Get["/web/eula"] = o =>
            {
                // Only traced; the main EULA text is served to any caller of this route without
                // checking acceptance.
                UserSpecificLogger.Trace(this, "Get eula", AdditionalInfoBuilder.FromContext(Context));

                var result = EulaHelper.GetEulaAsHtml();

                // The charset in the content type makes the browser decode the HTML as UTF-8
                // instead of guessing the encoding.
                return Response.AsText(result).WithContentType("text/html; charset=utf-8");
            };

            Get["/web/betaEula"] = o =>
            {
                // Same as the main EULA route, but for the beta EULA text that gates Beta
                // price-band connectors.
                UserSpecificLogger.Trace(this, "Get beta eula", AdditionalInfoBuilder.FromContext(Context));

                var result = EulaHelper.GetBetaEulaAsHtml();

                return Response.AsText(result).WithContentType("text/html; charset=utf-8");
            };

            Get["/web"] = o =>
            {
                // A request whose path ends in a slash gets a 303 See Other to "/web", so the app
                // is only ever rendered at the one path.
                if (Request.Url.Path.EndsWith("/"))
                {
                    return Response.AsRedirect("/web", RedirectResponse.RedirectType.SeeOther);
                }

                // The model is built before the EULA check because both the EULA page and the
                // index page are rendered from it.
                var model = getModelFunc(Context);

                // ShowEula is true when the user's stored AcceptedEulaVersion is not a valid main
                // EULA version, so a user who never accepted sees the EULA page instead of the
                // app.
                if (ShowEula())
                {
                    return View["react/eula.html", model];
                }

                return View["react/index.html", model];
            };

            // Checks run in a fixed order: main EULA first, then whether the deployment disables
            // the connector, then the beta EULA for Beta price-band connectors; only after all
            // three pass is the connector's name placed on the model.
            Get["/web/connector/{connectorId}"] = x =>
            {
                var model = getModelFunc(Context);

                if (ShowEula())
                {
                    return View["react/eula.html", model];
                }

                // Route captures are dynamic, so the cast turns the captured segment into a plain
                // string before it is used as a lookup key.
                var connectorId = (string) x.connectorId;

                // Disabled connectors are refused before GetInstalledConnector is called, so their
                // details never reach the page.
                if (DeployHelper.IsConnectorDisabled(deploy, connectorId))
                {
                    // The error page model carries the request URL and a user-facing message, and
                    // is rendered with error_user.html.
                    ErrorPageModel errorModel = errorPageModelFactory.Create(Request.Url, "This connector has been disabled in this deployment.");
                    return View["error_user.html", errorModel];
                }

                model.ConnectorId = connectorId;

                var installedConnector = installedConnectors.GetInstalledConnector(connectorId);
                // The beta EULA is checked only for Beta price-band connectors; the accepted
                // version comes from the user's settings for this request IP and is validated by
                // EulaHelper.IsValidBetaEula.
                if (installedConnector.GetPriceBand() == ePriceBand.Beta && !EulaHelper.IsValidBetaEula(UserSpecificLogger, _userSettingsManager.GetSettings(CurrentUserId, Request.UserHostAddress).AcceptedBetaEulaVersion))
                {
                    ErrorPageModel errorModel = errorPageModelFactory.Create(Request.Url, "Please accept the beta connector EULA in order to use this connector.");
                    return View["error_user.html", errorModel];
                }

                //  For iPad browsers we need to shorten the truncated size so it doesn't wrap onto two lines
                var friendlyName = installedConnector.Name;
                // The full and truncated names start equal, and the truncated one changes only
                // when useLength decides the name is too long.
                model.ConnectorFriendlyName = friendlyName;
                model.ConnectorFriendlyNameTruncated = friendlyName;
                // A name at least maxLength long keeps its first maxLength - 3 characters plus
                // "...", so the result is exactly maxLength long; a 40-character name with limit
                // 35 becomes 32 characters plus "...", and a name of exactly 35 also has its last
                // three characters replaced.
                Action<int> useLength = (maxLength) =>
                {
                    if (friendlyName.Length >= maxLength)
                    {
                        model.ConnectorFriendlyNameTruncated = friendlyName.Substring(0, maxLength - 3) + "...";
                    }
                };
                var userAgent = Request.Headers.UserAgent;
                // The user agent is matched by case-sensitive substring, so any agent containing
                // "iPad" or "Android" gets the 35-character limit and every other agent gets 48.
                if ((userAgent.Contains("iPad")) || (userAgent.Contains("Android")))
                {
                    useLength(35);
                }
                else
                {
                    useLength(48);
                }

                return View["react/index.html", model];
            };

            // LOGS

            Func<string, ILogReader> getLoggerFromType = type =>
            {
				// The bundle is looked up per call, so each request only ever reads the current
				// user's own loggers.
				var usersBundle = usersObjectManager.GetUsersBundle(CurrentUserId);
                // Only "APICallLogs" and "UserLogs" are accepted; any other type throws, and the
                // calling route's catch returns it through HandleException.
                switch (type)
                {
                    case "APICallLogs":
                        return usersBundle.APICallLogger;
                    case "UserLogs":
						// The "as" cast yields null when the user logger is not an ILogReader, and
						// each log route checks for that null.
						return usersBundle.UsersLogger as ILogReader;
                    default:
                        throw new DalnebexException("Unexpected logger type " + type + " requested.");
                }
            };

            // List
            Get["/web/api/logs/{type}/list"] = x =>
            {
                try
                {
                    // The {type} route segment selects which of the user's two loggers is listed.
                    ILogReader logger = getLoggerFromType(x.type);

                    // A null reader means the logger cannot be read, which is turned into an
                    // exception so the caller gets the same error response as for any other
                    // failure.
                    if (logger != null)
                    {
                        // Same newest-first listing as the one returned after a delete.
                        return new UncachedAPIResponse(getLogFilesListObject(logger));
                    }

                    throw new DalnebexException("Logger was not ILoggerReadable.");
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not list user's log file.", Context, false);
                }
            };

            // Contents
            Get["/web/api/logs/{type}"] = x =>
            {
                try
                {
                    // The log file id comes from the "id" query string parameter, not from the
                    // route.
                    string id = Request.Query["id"];

                    ILogReader logger = getLoggerFromType(x.type);

                    if (logger != null)
                    {
                        // GetContents returns null when there is nothing for that id, which is
                        // handled separately below.
                        var contents = logger.GetContents(id);
                        if (contents == null)
                        {
                            // A missing LatestError.html is expected before any error has been
                            // recorded, so it gets a readable text message instead of a 404.
                            if (id.EXT_AreSameLetters("LatestError.html", true))
                            {
                                return Response.AsText("No " + id +
                                                       " file found. It looks like there are no recorded errors yet.");
                            }

                            // Any other missing file is logged with its id and logger type before
                            // the 404 is returned.
                            UserSpecificLogger.Warn(this, "Null returned for requested log file " + id + " of type " +
                                                          x.type, AdditionalInfoBuilder.FromContext(Context));

                            //  Dont care about the content type here since there is issue at all
                            return HttpStatusCode.NotFound;
                        }

                        // Content type follows the file extension: ".html" files are served as
                        // text/html, while ".txt" and everything else stay text/plain.
                        string contentType = "text/plain";
                        if (id.EndsWith(".html"))
                        {
                            contentType = "text/html";
                        }
                        else if (id.EndsWith(".txt"))
                        {
                            // API call log text holds XML fragments without a single root, so it
                            // is wrapped in an "<xml>" element to make one document that
                            // ConvertXMLToIndentedPlainText can indent.
                            if (x.type == "APICallLogs")
                            {
                                //  Pretty-print the XML, indented with spaces.
                                contents = WebEditionHelpers.ConvertXMLToIndentedPlainText("<xml>" + contents + "</xml>");
                            }
                        }

                        // Log contents change as the logger writes, so the response is marked as
                        // not cacheable.
                        return dontCache(Response.AsText(contents).WithContentType(contentType));
                    }

                    throw new DalnebexException("Logger was not ILoggerReadable.");
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not retrieve user's log file.", Context, false);
                }
            };

            // Delete
            Post["/web/api/logs/{type}/delete"] = x =>
            {

                try
                {
                    // The id is read from the query string, as for the contents route.
                    string id = Request.Query["id"];

                    ILogReader logger = getLoggerFromType(x.type);

                    if (logger != null)
                    {
                        // After the delete the route returns the refreshed newest-first list, so
                        // the caller gets the new list from the same request.
                        logger.Delete(id);
                        return new UncachedAPIResponse(getLogFilesListObject(logger));
                    }

                    throw new DalnebexException("Logger was not ILoggerReadable.");
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not delete user's log file.", Context, false);
                }
            };

            //  USER

            Get["/web/api/user"] = x =>
            {
                try
                {
                    // Admin status is decided by comparing each of the current user's claims with
                    // ADMIN_CLAIM.
                    var isAdmin = Context.CurrentUser.Claims.Any(c => c.Equals(Claims.ADMIN_CLAIM));

                    // The tab needs only auth and user management enabled plus admin; its content
                    // also needs IsUserManagementAPIEnabled, which adds the SSL-or-local-IP rule,
                    // so an admin on a remote plain-HTTP connection sees the tab but not its
                    // content.
                    bool enableUserManagementTab = (deploy.AuthAndUserManagementEnabled) && isAdmin;
                    bool enableUserManagementTabContent = IsUserManagementAPIEnabled(deploy, Request.UserHostAddress) && isAdmin;

                    // The system settings and licence tabs follow isAdmin alone.
                    return new UncachedAPIResponse(new API_User
                    {
                        UserName = Context.CurrentUser.UserName,
                        IsAdmin = isAdmin,
                        EnableSystemSettingsTab = isAdmin,
                        EnableUserManagementTab = enableUserManagementTab,
                        EnableUserManagementTabContent = enableUserManagementTabContent,
						ShowLicenceTab = isAdmin
                    });
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load user info.", Context, false);
                }
            };

            //  CONNECTOR LISTS

            Get["/web/api/connectors"] = x =>
            {
                try
                {
                    // Every installed connector is converted to its API form and sorted by
                    // friendly name for the connector list.
                    return new UncachedAPIResponse(installedConnectors.GetInstalledConnectors().Select(c => API_Connector.FromIAPIConnector(c)).OrderBy(c => c.FriendlyName));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load connectors.", Context, false);
                }
            };

            Get["/web/api/connectors/{connectorId}"] = x =>
            {
                try
                {
                    var connectorId = (string)x.connectorId;

                    // GetInstalledConnector is given the raw route value; any failure it raises is
                    // returned through HandleException.
                    return new UncachedAPIResponse(API_Connector.FromIAPIConnector(installedConnectors.GetInstalledConnector(connectorId)));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load connector.", Context, false);
                }
            };

            Get["/web/api/connectorTables/{connectorId}"] = x =>
            {
                try
                {
                    var connectorId = (string)x.connectorId;
                    // Linked tables are included alongside ordinary tables, and any table flagged
                    // DontShowInUIList is left out of the list.
                    var connectorTables = installedConnectors.GetInstalledConnector(connectorId).GetTableSet().TablesAndLinkedTables.Where(a => !a.DontShowInUIList).Select(a => API_Table.From(a));
                    return new UncachedAPIResponse(new API_ConnectorTables { Tables = connectorTables });
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load connector tables.", Context, false);
                }
            };

            Post["/web/api/clearCache/{connectorId}"] = x =>
            {
                try
                {
                    string connectorId = x.connectorId.ToString();
                    // The cache belongs to this user's wrapper for the connector, so clearing it
                    // does not touch other users' caches.
                    var cache = usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId).ConnectorServices.Cache;

                    // A null cache and a NotACache instance are both reported as a connector that
                    // caches nothing, through the exception path.
                    if ((cache == null) || (cache is NotACache))
                    {
                        throw new DalnebexException("This connector does not cache any data.");
                    }

                    cache.ClearCache();
                    return new UncachedAPIResponse(new API_Result(true));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not clear cache.", Context, false);
                }
            };

            Post["/web/api/clearSettings/{connectorId}"] = x =>
            {
                try
                {
                    string connectorId = x.connectorId.ToString();
                    var settingsManager = usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId).ConnectorServices.Settings;
                    // All keys are read first and then deleted one by one; a connector with no
                    // stored settings still gets a success result.
                    var settingsKeys = settingsManager.GetAllKeys();

                    foreach (var key in settingsKeys)
                    {
                        settingsManager.DeleteSetting(key);
                    }

                    return new UncachedAPIResponse(new API_Result(true));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not clear settings.", Context, false);
                }
            };

            Get["/web/api/changelog/{connectorId}"] = x =>
            {
                try
                {
                    string connectorId = x.connectorId.ToString();
                    var installedConnector = installedConnectors.GetInstalledConnector(connectorId);

                    // A connector without a change log yields an empty string, so the HTML
                    // conversion and link insertion always get a non-null input.
                    var changelog = installedConnector.ChangeLog ?? "";
                    var result = new API_ChangeLog(changelog.ConvertChangeLogToHTML().AddLinks());
                    return new UncachedAPIResponse(result);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load change log.", Context, false);
                }
            };

            //  CONNECTOR INPUT PARAMETERS

            Get["/web/api/connectorTableParameters/{connectorId}/{tableId}"] = x =>
            {
                try
                {
                    var connectorId = (string) x.connectorId;
                    var tableId = (string) x.tableId;
                    var connectorWrapper = usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId);
                    var settingsStorer = connectorWrapper.ConnectorServices.Settings;
                    var encryptor = connectorWrapper.ConnectorServices.ParamEncryptor;

                    IList<API_InputParameter> returnList = new List<API_InputParameter>();
                    // Single throws when no table, or more than one, has the requested name, and
                    // that exception reaches HandleException.
                    foreach (var item in connectorWrapper.Connector.GetTableSet().TablesAndLinkedTables.Single(a => a.Name == tableId).ParameterSets)
                    {
                        // Every parameter in a MustContain set is reported as mandatory.
                        var treatAsMandatory = item is MustContain;

                        // Hidden parameters are never sent, and only simple, OAuth1 token and
                        // OAuth2 token parameters are added to the list.
                        foreach (var param in item.Parameters.Where(a => !a.Hidden))
                        {
                            if (param is ParameterSimple)
                            {
                                // SIMPLE

                                var simpleParam = param as ParameterSimple;

                                API_InputParameterSimple apiParam = API_InputParameterSimple.FromParam(simpleParam, treatAsMandatory, UserSpecificLogger);
                                // Tooltip text depends on whether the deployment allows connectors
                                // file system access.
                                apiParam.Notes = simpleParam.GetToolTipText(deploy.AllowConnectorsFileSystemAccess);

                                // GetValueToReturn masks an encrypted setting: a stored non-empty
                                // string becomes the placeholder and anything else becomes null,
                                // so the stored secret itself is never returned.
                                var currentSetting = settingsStorer.GetSetting(simpleParam.SettingsFileKey);
                                var currentValue = GetValueToReturn(simpleParam.Encrypted, currentSetting);

                                // A null current value falls through to the parameter's
                                // InitialUIValue; this includes an encrypted setting that is empty
                                // or missing.
                                if (currentValue != null)
                                {
                                    apiParam.CurrentValue = currentValue;
                                }
                                else
                                {
                                    var initialUiValue = simpleParam.InitialUIValue;
                                    if (!string.IsNullOrEmpty(initialUiValue))
                                    {
                                        // bool types passed into java script evaluator must be lower case
                                        if (simpleParam.Type == eInputParameterType.Bool)
                                        {
                                            // Bool defaults are sent as real booleans; an initial
                                            // value that matches neither "true" nor "false" leaves
                                            // CurrentValue unset.
                                            if (initialUiValue.EXT_AreSameLetters("true", true))
                                            {
                                                apiParam.CurrentValue = true;
                                            }
                                            else if (initialUiValue.EXT_AreSameLetters("false", true))
                                            {
                                                apiParam.CurrentValue = false;
                                            }
                                        }
                                        else
                                        {
                                            apiParam.CurrentValue = initialUiValue;
                                        }
                                    }
                                }

                                returnList.Add(apiParam);
                            }
                            else if (param is ParameterOAuth1Token)
                            {
                                // OAUTH TOKEN

                                var oAuth1Param = param as ParameterOAuth1Token;

                                API_InputParameterOAuth1Token apiParam =
                                    API_InputParameterOAuth1Token.FromParam(oAuth1Param,
                                        treatAsMandatory);

                                // The stored flag is compared with true.ToString(), which is
                                // "True", and the string comparison is case-sensitive, so only a
                                // stored "True" turns the option on.
                                apiParam.IncludeTokensInUrlCurrentValue =
                                    (settingsStorer
                                        .GetSetting(WellKnownSettingsKeys.INCLUDE_OAUTH_TOKEN_IN_URL, "")
                                        .ToString() == true.ToString());

                                // Both OAuth1 values are read only to test for presence; neither
                                // is copied to the response.
                                var token = settingsStorer.GetSetting(WellKnownSettingsKeys.OAUTH1_TOKEN_ENCRYPTED, "")
                                    .ToString();
                                var tokenSecret = settingsStorer
                                    .GetSetting(WellKnownSettingsKeys.OAUTH1_TOKEN_SECRET_ENCRYPTED, "").ToString();

                                // An OAuth1 token counts as present only when both the token and
                                // the token secret are non-empty.
                                var tokenPresent = ((!string.IsNullOrEmpty(token)) && (!string.IsNullOrEmpty(tokenSecret)));

                                // The UI receives the placeholder when a token exists and an empty
                                // string otherwise, never the token.
                                apiParam.TokenToShowInUI = (tokenPresent ? APIConnectorInterfaces.CONSTS.SENSITIVE_PARAM_VALUE_PLACEHOLDER : "");

                                var accessTokenExtraInfoToShowInUI = settingsStorer.GetSetting(WellKnownSettingsKeys.OAUTH_TOKEN_EXTRA_INFO, "").ToString();
                                // Extra token information is copied only when it is non-empty, so
                                // an empty value leaves ExtraInfoStringForUI at the default that
                                // FromParam gave it.
                                if (!String.IsNullOrEmpty(accessTokenExtraInfoToShowInUI))
                                {
                                    apiParam.ExtraInfoStringForUI = accessTokenExtraInfoToShowInUI;
                                }

                                returnList.Add(apiParam);
                            }
                            else if (param is ParameterOAuth2Token)
                            {
                                // OAUTH TOKEN

                                var oAuth2Param = param as ParameterOAuth2Token;

                                API_InputParameterOAuth2Token apiParam =
                                    API_InputParameterOAuth2Token.FromParam(oAuth2Param,
                                        treatAsMandatory);

                                apiParam.IncludeTokensInUrlCurrentValue =
                                    (settingsStorer
                                        .GetSetting(WellKnownSettingsKeys.INCLUDE_OAUTH_TOKEN_IN_URL, "")
                                        .ToString() == true.ToString());

                                var encryptedRefreshToken = settingsStorer.GetSetting(WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN, "")
                                    .ToString();
                                var encryptedAccessToken = settingsStorer
                                    .GetSetting(WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN, "").ToString();

                                // An OAuth2 token counts as present when either the refresh token
                                // or the access token is non-empty.
                                var tokenPresent = ((!string.IsNullOrEmpty(encryptedRefreshToken)) ||
                                                    (!string.IsNullOrEmpty(encryptedAccessToken)));
                                // With no OAuth2 token the UI value is null, where the OAuth1
                                // branch uses an empty string.
                                apiParam.TokenToShowInUI = (tokenPresent ? APIConnectorInterfaces.CONSTS.SENSITIVE_PARAM_VALUE_PLACEHOLDER : null);

                                var accessTokenExtraInfoToShowInUI = settingsStorer.GetSetting(WellKnownSettingsKeys.OAUTH_TOKEN_EXTRA_INFO, "").ToString();
                                if (!String.IsNullOrEmpty(accessTokenExtraInfoToShowInUI))
                                {
                                    apiParam.ExtraInfoStringForUI = accessTokenExtraInfoToShowInUI;
                                }

                                returnList.Add(apiParam);
                            }
                        }
                    }

                    return new UncachedAPIResponse(returnList);
                }
                catch (Exception e)
                {
                    return HandleException(e, "Could not load connector table parameters.", Context, false);
                }
            };

            Post["/web/api/connectorTableParameters/{connectorId}/{tableId}"] = x =>
            {
                // The reply is an array of saved pairs: a pair holds the submitted value and its
                // validation errors, or the masked read-back of what is now stored.
                try
                {
                    var connectorId = (string)x.connectorId;
                    var tableId = (string) x.tableId;
                    var connectorWrapper = usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId);
                    // A null wrapper is turned into an exception naming the connector.
                    if (connectorWrapper == null)
                    {
                        throw new DalnebexException("Cannot find connector " + connectorId);
                    }
                    var settingsStorer = connectorWrapper.ConnectorServices.Settings;
                    var encryptor = connectorWrapper.ConnectorServices.ParamEncryptor;

                    // The body is read as an array of key/value pairs; a null result leaves
                    // returnPairs empty, so an empty array is returned.
                    API_KeyValuePair[] pairs = WebEditionHelpers.DeserializeRequest<API_KeyValuePair[]>(Request.Body);

                    var returnPairs = new List<API_SavedKeyValuePair>();

                    if (pairs != null)
                    {
                        // get all param defs for table
                        ParameterOnTable[] paramDefForTable =
                            connectorWrapper.Connector.GetTableSet().GetAllParametersOnTable().Where(a => a.Table.Name == tableId).ToArray();

                        // process pairs
                        foreach (var keyValuePair in pairs)
                        {
                            // The include-token-in-URL flag has no parameter definition, so it is
                            // saved as sent, with no validation and no entry in the response.
                            if (keyValuePair.Key == WellKnownSettingsKeys.INCLUDE_OAUTH_TOKEN_IN_URL)
                            {
                                // save these settings without checking a param def exists for it
                                settingsStorer.SaveSetting(keyValuePair.Key, keyValuePair.Value);
                            }
                            else
                            {
                                // find param def
                                var paramDef =
                                paramDefForTable.Where(a => a.Parameter is ParameterSimple)
                                    .FirstOrDefault(a =>
                                                    (a.Parameter as ParameterSimple).SettingsFileKey == keyValuePair.Key);

                                ParameterSimple simpleParam = null;
                                if (paramDef != null)
                                {
                                    simpleParam = paramDef.Parameter as ParameterSimple;
                                }

                                // Unmatched keys are only logged and get no entry in the response.
                                if (simpleParam == null)
                                {
                                    var message = string.Format("No parameter found with key='{0}'! Ignoring.", keyValuePair.Key);
                                    UserSpecificLogger.Warn(this, message, AdditionalInfoBuilder.FromContext(Context));
                                }
                                else
                                {
                                    // Validation uses the submitted value, the table-specific
                                    // Mandatory flag and the file system access object.
                                    IEnumerable<string> validationErrors = simpleParam.GetValidationErrors(keyValuePair.Value, paramDef.Mandatory, fileSystemAccess);

                                    // On validation errors nothing is saved, and the submitted
                                    // value is echoed back with its errors.
                                    if (validationErrors.Any())
                                    {
                                        // there are issues
                                        returnPairs.Add(new API_SavedKeyValuePair(
                                                           new API_KeyValuePair(keyValuePair.Key, keyValuePair.Value),
                                                           validationErrors));

                                    }
                                    else
                                    {
                                        // save keyValuePair
                                        object valueToSave = keyValuePair.Value;
                                        // Encrypted parameters are stored as the encryptor's
                                        // output, and a null value is saved as null without
                                        // encryption.
                                        if (simpleParam.Encrypted && (valueToSave != null))
                                        {
                                            valueToSave = encryptor.Encrypt(valueToSave.ToString());
                                        }

                                        // An encrypted field whose value is the placeholder from
                                        // the GET route is left untouched; saving it would
                                        // overwrite the real secret with the encrypted placeholder
                                        // text.
                                        if ((simpleParam.Encrypted) && (keyValuePair.Value?.ToString() == SENSITIVE_PARAM_VALUE_PLACEHOLDER))
                                        {
                                            UserSpecificLogger.Trace(this, $"skipped saving setting {keyValuePair.Key}", AdditionalInfoBuilder.FromContext(Context));
                                        }
                                        else
                                        {
                                            settingsStorer.SaveSetting(keyValuePair.Key, valueToSave);
                                            // The log line uses the masked value, so a secret
                                            // being saved appears only as the placeholder.
                                            object valueToReturn = GetValueToReturn(simpleParam.Encrypted, keyValuePair.Value);
                                            UserSpecificLogger.Trace(this, string.Format("saved setting {0}={1}", keyValuePair.Key, valueToReturn), AdditionalInfoBuilder.FromContext(Context));
                                        }

                                        // read back the setting we just saved and update return obj
                                        object savedValue = settingsStorer.GetSetting(keyValuePair.Key);
                                        object valueToReturn1 = GetValueToReturn(simpleParam.Encrypted, savedValue);
                                        returnPairs.Add(new API_SavedKeyValuePair(new API_KeyValuePair(keyValuePair.Key, valueToReturn1)));
                                    }
                                }
                            }
                        }
                    }
                    return new UncachedAPIResponse(returnPairs.ToArray());
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not save connector table parameters.", Context, false);
                }
            };

            // MY SETTINGS

            Get["/web/api/mysettings"] = x =>
            {
                try
                {
                    // GetUserSettings builds the view from the user's stored settings, the
                    // deployment and the request's IP address.
                    return new UncachedAPIResponse(GetUserSettings(CurrentUser, deploy));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load my settings.", Context, false);
                }

            };

            Post["/web/api/mysettings"] = x =>
            {
                try
                {
                    var userId = CurrentUserId;
                    // The stored settings are loaded first and only two fields are overwritten, so
                    // values such as the accepted EULA versions are kept when saving.
                    var settings = _userSettingsManager.GetSettings(userId, Request.UserHostAddress);

                    var postedSettings = WebEditionHelpers.DeserializeRequest<API_MySettings>(Request.Body);

                    settings.AllowSensitiveContent = postedSettings.AllowSensitiveContent;
                    // The comma-separated IP text from the client is split into the whitelist
                    // list.
                    settings.IpAddresses = CsvHelper.FromCommaSeparatedString(postedSettings.IpAddresses);
	                
                    _userSettingsManager.SaveSettings(userId, settings, Request.UserHostAddress);
                    UserSpecificLogger.Trace(this, $"saved my settings", AdditionalInfoBuilder.FromContext(Context));

                    // The reply is rebuilt from what was just saved instead of echoing the
                    // request.
                    return new UncachedAPIResponse(GetUserSettings(CurrentUser, deploy));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not save my settings.", Context, false);
                }
            };

            Get["/web/api/connectorsettings"] = x =>
            {
                try
                {
                    var pairs = new List<API_KeyValuePair>();

                    // This storer covers all of the user's connector settings, not one
                    // connector's.
                    var settingsStorer = usersObjectManager.GetUserConnectorSettingsStorer(CurrentUserId);
                    var allKeys = settingsStorer.GetAllKeys();
                    foreach (var key in allKeys)
                    {
                        // hide setting if it has no value
                        if (!string.IsNullOrEmpty(settingsStorer.GetSetting(key, "").ToString()))
                        {
                            pairs.Add(new API_KeyValuePair(key, settingsStorer.GetSetting(key)));
                        }
                    }

                    // Sorting by key gives a stable order for display.
                    pairs = pairs.OrderBy(a => a.Key).ToList();

                    return new UncachedAPIResponse(pairs);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load my settings.", Context, false);
                }
            };

            // DELETE MY SETTINGS

            Post["/web/api/mysettings/deleteconnectorsettings"] = x =>
            {
                try
                {
                    var settingsStorer = usersObjectManager.GetUserConnectorSettingsStorer(CurrentUserId);

                    // Removes every connector setting of the current user in one call; user
                    // settings such as EULA acceptance are held by the user settings manager and
                    // are not part of this storer.
                    settingsStorer.DeleteAllSettings();

                    UserSpecificLogger.Trace(this, $"Deleted all connector settings", AdditionalInfoBuilder.FromContext(Context));

                    return new UncachedAPIResponse(new API_DeleteAllConnectorSettingsResult { Deleted = true });
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not delete all connector settings.", Context, false);
                }
            };

            //  SYSTEM SETTINGS

            Get["/web/api/systemsettings"] = x =>
            {
                try
                {
                    // RequiresClaims throws when the admin claim is missing; the inner catch turns
                    // that into a response with an access-specific message, and the outer catch
                    // handles any other failure.
                    try
                    {
                        this.RequiresClaims(Claims.ADMIN);
                    }
                    catch (Exception e1)
                    {
                        return HandleException(e1, $"Viewing the system settings requires administrator access.", Context, false);
                    }

                    return new UncachedAPIResponse(systemSettingsManager.Load());
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load system settings", Context, false);
                }
            };

            Post["/web/api/systemsettings"] = x =>
            {
                try
                {
                    try
                    {
                        this.RequiresClaims(Claims.ADMIN);
                    }
                    catch (Exception e1)
                    {
                        return HandleException(e1, $"Saving the system settings requires administrator access.", Context, false);
                    }

                    var postedSystemSettings = WebEditionHelpers.DeserializeRequest<API_SystemSettings>(Request.Body);

                    // When Validate returns false nothing is saved; the posted object is echoed
                    // back either way.
                    if (systemSettingsManager.Validate(postedSystemSettings))
                    {
                        systemSettingsManager.Save(postedSystemSettings);
                    }

                    return new UncachedAPIResponse(postedSystemSettings);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not save system settings", Context, false);
                }
            };

            //  CONFIGURATION

             Get["/web/api/deploy"] = x =>
            {
                 try
                 {
                    try
                    {
                        this.RequiresClaims(Claims.ADMIN);
                    }
                    catch (Exception e1)
                    {
                        return HandleException(e1, $"Viewing the contents of deploy.config requires administrator access.", Context, false);
                    }

                    // The placeholder text is replaced by the sanitised file contents when loading
                    // succeeds.
                    var deployConfigContents = "Not loaded";
                    try
                    {
                        // Contents pass through DeploySanitiser before they are returned to the
                        // admin.
                        deployConfigContents = DeploySanitiser.Sanitise(deploy.LoadPath);
                    }
                    catch (Exception e1)
                    {
                        // A load failure is logged and the route still returns a normal response,
                        // with a message in place of the contents and the load path alongside it.
                        UserSpecificLogger.Error(this, e1, "Could not load deploy from " + deploy.LoadPath, AdditionalInfoBuilder.FromContext(Context));
                        deployConfigContents = "Could not load configuration.";
                    }
                    
                    return new UncachedAPIResponse(new API_DeployConfig(deployConfigContents, deploy.LoadPath));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load configuration.", Context, false);
                }
            };

            //  DIAGNOSTICS

            Get["/web/api/diagnostics/metrics"] = x =>
            {
                 try
                 {
					try
					{
						this.RequiresClaims(Claims.ADMIN);
					}
					catch (Exception e1)
					{
                        return HandleException(e1, $"Getting diagnostics requires administrator access.", Context, false);
                    }

                    // The counter values start at zero and are only reported when
                    // processStatsCaptured is set, so a failure to create or read the counters
                    // hides these metrics instead of showing zeros.
                    var cpu = 0f;
                    var ramPrivateBytesKilobytes = 0f;
                    var ramWorkingSetKilobytes = 0f;
                    var cpuTotal = 0f;
                    var ramMemAvailableMb = 0f;
                    var processStatsCaptured = false;

                    try
                    {
                        // The process counters are named by the current process's instance name;
                        // the processor and memory counters read machine-wide values.
                        var perfCounterProcessCPU = new PerformanceCounter("Process", "% Processor Time", ProcessHelper.CurrentProcessInstanceName);
                        var perfCounterProcessRAMPrivateBytes = new PerformanceCounter("Process", "Private Bytes", ProcessHelper.CurrentProcessInstanceName);
                        var perfCounterProcessRAMWorkingSet = new PerformanceCounter("Process", "Working Set", ProcessHelper.CurrentProcessInstanceName);
                        var perfCounterCPUTotal = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                        var perfCounterRAMAvailable = new PerformanceCounter("Memory", "Available MBytes");

                        // The first NextValue of a rate counter such as % Processor Time returns
                        // 0, so each counter is sampled once, the thread waits one second, and the
                        // second sample gives the average over that second; the request is blocked
                        // for that second.
                        perfCounterProcessCPU.NextValue();
                        perfCounterProcessRAMPrivateBytes.NextValue();
                        perfCounterProcessRAMWorkingSet.NextValue();
                        perfCounterCPUTotal.NextValue();
                        perfCounterRAMAvailable.NextValue();

                        Thread.Sleep(1000);

                        // Per-process CPU can reach 100 per core, so it is divided by the core
                        // count: 200 on a 4-core machine reports as 50%.
                        cpu = perfCounterProcessCPU.NextValue() / Environment.ProcessorCount;
                        // Private Bytes and Working Set are in bytes, so dividing by 1024 gives
                        // kilobytes.
                        ramPrivateBytesKilobytes = perfCounterProcessRAMPrivateBytes.NextValue() / 1024;
                        ramWorkingSetKilobytes = perfCounterProcessRAMWorkingSet.NextValue() / 1024;
                        cpuTotal = perfCounterCPUTotal.NextValue();
                        ramMemAvailableMb = perfCounterRAMAvailable.NextValue();
                        processStatsCaptured = true;
                    }
                    catch (Exception e2)
                    {
                        // Counter failures are logged as warnings and the remaining metrics are
                        // still returned.
                        UserSpecificLogger.Warn(this, e2, $"Unexpected exception while getting PerformanceCounters for {Environment.MachineName}", AdditionalInfoBuilder.FromContext(Context));
                    }

                    // LastUpdated uses local server time formatted with the invariant date-time
                    // format.
                    var connectorDiagnostics = new API_Diagnostics { LastUpdated = DateTime.Now.EXT_ToStringInvariant(FormatStrings.DATE_TIME_FORMAT_STRING) };
                    var metrics = new List<API_Metric>();

                    // machine
                    metrics.Add(new API_Metric { Name = "MachineName", Value = Environment.MachineName, Units = "N/A" });

                    // process
                    metrics.Add(new API_Metric { Name = "Process Id", Value = ProcessHelper.CurrentProcessId.ToString(), Units = "N/A" });
                    if (processStatsCaptured)
                    {
                        // "N0" rounds to a whole number with the current culture's group
                        // separators, so 12345.6 becomes "12,346" under en-US.
                        metrics.Add(new API_Metric { Name = "Process CPU usage", Value = cpu.ToString("N0"), Units = "%" });
                        metrics.Add(new API_Metric { Name = "Process private bytes", Value = ramPrivateBytesKilobytes.ToString("N0"), Units = "KB" });
                        metrics.Add(new API_Metric { Name = "Process working set", Value = ramWorkingSetKilobytes.ToString("N0"), Units = "KB" });
                    }

                    // .net
                    metrics.Add(new API_Metric { Name = "Process thread count", Value = Process.GetCurrentProcess().Threads.Count.ToString(), Units = "N/A", Notes = "" });
                    // Available and maximum thread pool counts are reported for both worker and
                    // completion port threads.
                    int workerThreads;
                    int portThreads;
                    ThreadPool.GetAvailableThreads(out workerThreads, out portThreads);
                    int maxWorkerThreads;
                    int maxPortThreads;
                    ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxPortThreads);
                    metrics.Add(new API_Metric { Name = "Available worker threads", Value = workerThreads.ToString(), Units = "N/A" });
                    metrics.Add(new API_Metric { Name = "Max worker threads", Value = maxWorkerThreads.ToString(), Units = "N/A" });
                    metrics.Add(new API_Metric { Name = "Available port threads", Value = portThreads.ToString(), Units = "N/A" });
                    metrics.Add(new API_Metric { Name = "Max port threads", Value = maxPortThreads.ToString(), Units = "N/A" });

                    // cpu + ram
                    if (processStatsCaptured)
                    {
                        metrics.Add(new API_Metric { Name = "CPU usage", Value = cpuTotal.ToString("N0"), Units = "%" });
                        metrics.Add(new API_Metric { Name = "Available physical memory", Value = ramMemAvailableMb.ToString("N0"), Units = "MB" });
                    }

                    connectorDiagnostics.Metrics = metrics;

                    return new UncachedAPIResponse(connectorDiagnostics);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not get diagnostics", Context, false);
                }
            };

            //  FORMS USERS

            Get["/web/api/formsusers"] = x =>
            {
                try
                {
					// Every forms-user route checks in the same order: user management must be
					// enabled (auth on, and SSL required or a local request), then the caller must
					// hold the admin claim.
					if (!IsUserManagementAPIEnabled(deploy, Request.UserHostAddress))
					{
						throw new DalnebexException("User Management API is not enabled.");
					}

					try
					{
						this.RequiresClaims(Claims.ADMIN);
					}
					catch (Exception e1)
					{
						return HandleException(e1, $"Getting users requires administrator access.", Context, false);
					}

					// The caller's own user record is passed to Convert together with the
					// MAX_LOGINS constant and the full user list.
					var user = _userManager.GetUserFromName(Context.CurrentUser.UserName);

                    var usersInfoList = _userManager.GetUsers();

                    var usersToReturn = API_FormsUsers.Convert(CONSTS.MAX_LOGINS, usersInfoList, user);

                    return new UncachedAPIResponse(usersToReturn);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not get users", Context, false);
                }
            };

            Get["/web/api/formsuser/create"] = x =>
            {
                try
                {
					if (!IsUserManagementAPIEnabled(deploy, Request.UserHostAddress))
					{
						throw new DalnebexException("User Management API is not enabled.");
					}

					try
					{
						this.RequiresClaims(Claims.ADMIN);
					}
					catch (Exception e1)
					{
						return HandleException(e1, $"Creating a user requires administrator access.", Context, false);
					}

                    // The new user from the manager is converted with a null second argument
                    // before it is returned.
                    var newUser = _userManager.CreateUser();

                    var apiUser = API_FormsUser.Convert(newUser, null);

                    return new UncachedAPIResponse(apiUser);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not create user", Context, false);
                }
            };

            Get["/web/api/formsuser/generate/password"] = x =>
            {
                try
                {
					if (!IsUserManagementAPIEnabled(deploy, Request.UserHostAddress))
					{
						throw new DalnebexException("User Management API is not enabled.");
					}

					try
					{
						this.RequiresClaims(Claims.ADMIN);
					}
					catch (Exception e1)
					{
						return HandleException(e1, $"Regenerating a password requires administrator access.", Context, false);
					}

                    // The generated password is returned to the admin as a value.
                    return new UncachedAPIResponse(new API_NewValue(_userManager.GeneratePassword()));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not generate password", Context, false);
                }
            };

            Get["/web/api/formsuser/generate/token"] = x =>
            {
                try
                {
					if (!IsUserManagementAPIEnabled(deploy, Request.UserHostAddress))
					{
						throw new DalnebexException("User Management API is not enabled.");
					}

					try
					{
						this.RequiresClaims(Claims.ADMIN);
					}
					catch (Exception e1)
					{
						return HandleException(e1, $"Regenerating a token requires administrator access.", Context, false);
					}

                    return new UncachedAPIResponse(new API_NewValue(_userManager.GenerateToken()));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not generate token", Context, false);
                }
            };

            Post["/web/api/formsuser/save"] = x =>
            {
                try
                {
					if (!IsUserManagementAPIEnabled(deploy, Request.UserHostAddress))
					{
						throw new DalnebexException("User Management API is not enabled.");
					}

					try
					{
						this.RequiresClaims(Claims.ADMIN);
					}
					catch (Exception e1)
					{
						return HandleException(e1, $"Saving a user requires administrator access.", Context, false);
					}

                    // The posted API user is converted into a FormsUser before it is validated.
                    var postedUser = WebEditionHelpers.DeserializeRequest<API_FormsUser>(Request.Body);
                    var userToUpdate = API_FormsUser.Convert(postedUser);

                    // simulate addition/edit of the user so it can be checked against the existing users
                    var users = new List<FormsUser>(_userManager.GetUsers());

                    var existingUser = users.SingleOrDefault(u => u.Guid == userToUpdate.Guid);
                    if (existingUser == null)
                    {
                        users.Add(userToUpdate);
                    }

                    // Error texts are written onto the posted object, so the client gets its own
                    // submission back with the messages attached.
                    postedUser.UserNameErrorText = FormsAuthUserValidator.GetNameError(userToUpdate, users);
                    postedUser.PasswordErrorText = FormsAuthUserValidator.GetPasswordError(userToUpdate, userToUpdate.RequiresPassword);
                    postedUser.TokenErrorText = FormsAuthUserValidator.GetTokenError(userToUpdate, users);

                    // The user is saved only when all three checks pass; otherwise nothing changes
                    // and the errors are returned.
                    if (!postedUser.HasValidationErrors)
                    {
                        _userManager.SaveUser(userToUpdate);
                    }

                    return new UncachedAPIResponse(postedUser);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not save user", Context, false);
                }
            };

            Post["/web/api/formsuser/delete"] = x =>
            {
                try
                {
					if (!IsUserManagementAPIEnabled(deploy, Request.UserHostAddress))
					{
						throw new DalnebexException("User Management API is not enabled.");
					}

					try
					{
						this.RequiresClaims(Claims.ADMIN);
					}
					catch (Exception e1)
					{
						return HandleException(e1, $"Deleting a user requires administrator access.", Context, false);
					}

                    var userToDelete = WebEditionHelpers.DeserializeRequest<API_FormsUser>(Request.Body);

                    // Deletion removes the user's settings, then their connector settings, then
                    // the user record, all keyed by the Guid from the posted body.
                    _userSettingsManager.DeleteAllSettings(userToDelete.Guid, Request.UserHostAddress);

                    usersObjectManager.GetUserConnectorSettingsStorer(userToDelete.Guid).DeleteAllSettings();

                    _userManager.Delete(userToDelete.Guid);
                    return new UncachedAPIResponse(new API_Result(true));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not delete user", Context, false);
                }
            };

            // URLENCODE

            Post["/web/api/urlencode"] = x =>
            {
                try
                {
                    string body;
                    // The raw body is read as text; disposing the reader also disposes the request
                    // body stream.
                    using (var reader = new StreamReader(Request.Body))
                    {
                        body = reader.ReadToEnd();
                    }
                    // The whole body is URL-encoded as one string and returned as a value.
                    return new UncachedAPIResponse(new API_NewValue(Web.UrlEncode(body)));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not encode url.", Context, false);
                }
            };

            Post["/web/api/urldecode"] = x =>
            {
                try
                {
                    string body;
                    using (var reader = new StreamReader(Request.Body))
                    {
                        body = reader.ReadToEnd();
                    }
                    // The inverse of the encode route, applied to the whole raw body.
                    return new UncachedAPIResponse(new API_NewValue(Web.UrlDecode(body)));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not decode url.", Context, false);
                }
            };
            
			//  ABOUT PAGE

            Get["/web/api/changelog"] = x =>
            {
                try
                {
                    // The application change log is read from the changelog.txt resource found
                    // relative to GeneralHelpers' assembly, then turned into HTML with links
                    // added.
                    var changelog = Changelogs.GetChangeLog(typeof(GeneralHelpers), "changelog.txt", true);
                    var result = new API_ChangeLog(changelog.ConvertChangeLogToHTML().AddLinks());
                    return new UncachedAPIResponse(result);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load change log.", Context, false);
                }
            };

            Get["/web/api/aboutinfo"] = x =>
            {
                try
                {
                    // LatestVersion and UpdateUrl are always empty strings in this response.
                    var connectorAboutInfo = new API_AboutInfo
                    {
                        MonthYearVersion = APIConnectorInterfaces.CONSTS.MonthYearVersion,
                        EngineVersion = APIConnectorEngine.Dalnebex.GeneralHelpers.GetEngineVersion().ToString(),
						LatestVersion = String.Empty,
                        UpdateUrl = String.Empty
                    };

                    return new UncachedAPIResponse(connectorAboutInfo);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load app info.", Context, false);
                }
            };

            Get["/web/api/connectoraboutinfo/{connectorId}"] = x =>
            {
                try
                {
                    string connectorId = x.connectorId.ToString();
					var connectorWrapper = usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId);
					
                    // Required permissions are optional: endpoints stay null unless the connector
                    // implements IGetRequiredPermissions and returns a non-null permissions
                    // object.
                    var permissionsInfo = (connectorWrapper.Connector as IGetRequiredPermissions);
                    IEnumerable<string> endPoints = null;
                    if (permissionsInfo != null)
                    {
                        var requiredPermissions = permissionsInfo.GetRequiredPermissions();

                        if (requiredPermissions != null)
                        {
                            endPoints = requiredPermissions.GetAPIEndPoints().Select(a => a.Url);
                        }
                    }

                    // Each link list is mapped only when the connector implements
                    // IUsefulLinksForUI and the list is non-null; otherwise that field stays null
                    // in the response.
                    var usefulInfo = connectorWrapper.Connector as IUsefulLinksForUI;
                    IEnumerable<API_UsefulLink> apiDocs = null;
                    IEnumerable<API_UsefulLink> apiStatusPage = null;
                    IEnumerable<API_UsefulLink> demoApps = null;
                    IEnumerable<API_UsefulLink> apiTermsOfUse = null;
                    IEnumerable<API_UsefulLink> apiChangeLog = null;
                    IEnumerable<API_UsefulLink> revokeAccessUrlList = null;
                    string apiRssFeedUrl = null;
                    if (usefulInfo != null)
                    {
                        var links = usefulInfo.GetAPIDocs();
                        if (links != null)
                        {
                            apiDocs = links.Select(doc => new API_UsefulLink { Name = doc.Name, Link = doc.Url });
                        }

                        links = usefulInfo.GetAPIStatusPage();
                        if (links != null)
                        {
                            apiStatusPage = links.Select(doc => new API_UsefulLink { Name = doc.Name, Link = doc.Url });
                        }

                        links = usefulInfo.GetAPITermsOfUse();
                        if (links != null)
                        {
                            apiTermsOfUse = links.Select(doc => new API_UsefulLink { Name = doc.Name, Link = doc.Url });
                        }

                        links = usefulInfo.GetDemoApps();
                        if (links != null)
                        {
                            demoApps = links.Select(doc => new API_UsefulLink { Name = doc.Name, Link = doc.Url });
                        }

                        links = usefulInfo.GetAPIChangeLog();
                        if (links != null)
                        {
                            apiChangeLog = links.Select(doc => new API_UsefulLink { Name = doc.Name, Link = doc.Url });
                        }

                        links = usefulInfo.GetRevokeAccessUrlList();
                        if (links != null)
                        {
                            revokeAccessUrlList = links.Select(doc => new API_UsefulLink { Name = doc.Name, Link = doc.Url });
                        }

                        apiRssFeedUrl = usefulInfo.GetRSSFeedForAPI();
                    }

                    var connectorAboutInfo = new API_ConnectorAboutInfo
                    {
                        Permissions = endPoints,
                        IsBeta = (connectorWrapper.Connector.Version < API_ConnectorAboutInfo.V1),
                        Version = connectorWrapper.Connector.Version.ToString(),
                        WikiPage = connectorWrapper.Connector.HelpUrl,
                        ApiDocs = apiDocs,
                        ApiStatusPage = apiStatusPage,
                        DemoApps = demoApps,
                        ApiTermsOfUse = apiTermsOfUse,
                        ApiChangeLog = apiChangeLog,
                        RevokeAccessList = revokeAccessUrlList,
                        ApiRssFeedUrl = apiRssFeedUrl
                    };

                    return new UncachedAPIResponse(connectorAboutInfo);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load change log.", Context, false);
                }
            };

            //  TASKS

            Post["/web/api/{connectorId}/{tableName}/run"] = x =>
            {
                try
                {
                    var connectorId = (string)x.connectorId;
                    var tableName = (string)x.tableName;
                    // The wrapper is this user's, so the task runs with that user's settings and
                    // credentials.
                    var connectorWrapper = usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId);
                    if (connectorWrapper == null)
                    {
                        throw new DalnebexException("Cannot find connector " + connectorId);
                    }

                    // The beta EULA is checked here as well as on the connector page, so calling
                    // this route directly cannot bypass it.
                    if (connectorWrapper.Connector.GetPriceBand() == ePriceBand.Beta && !EulaHelper.IsValidBetaEula(UserSpecificLogger, _userSettingsManager.GetSettings(CurrentUserId, Request.UserHostAddress).AcceptedBetaEulaVersion))
                    {
                        const string message = "Beta connector EULA not accepted";
                        UserSpecificLogger.Warn(this, message, AdditionalInfoBuilder.FromContext(Context));
                        throw new APIConnectorException(message, this);
                    }

                    var id = Guid.NewGuid();
                    // The task is limited to the deployment's MaxRowsInUI rows and handed to the
                    // task service, and the new id is returned at once for the status, data and
                    // cancel routes.
                    var task = taskFactory.Create(id, tableName, connectorWrapper.Connector, deploy.MaxRowsInUI);
                    taskService.Execute(task);
                    UserSpecificLogger.Trace(this, $"executing task (id={id})", AdditionalInfoBuilder.FromContext(Context));
                    return new UncachedAPIResponse(new API_StartRun(id.ToString()));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not start load.", Context, false);
                }
            };

            Post["/web/api/connector/run/cancel/{id}"] = x =>
            {
                try
                {
                    Guid id;
                    try
                    {
                        // A malformed id becomes a DalnebexException that quotes the id, keeping
                        // the FormatException as its inner exception.
                        id = Guid.Parse(x.id);
                    }
                    catch (FormatException fe)
                    {
                        throw new DalnebexException($"Could not parse id '{x.id}'", fe);
                    }

                    // When cancel succeeds, the partial data collected so far is fetched, and a
                    // load script is built only if that data has at least one column.
                    if (taskService.Cancel(id))
                    {
                        UserSpecificLogger.Trace(this, $"cancelled task (id={id})", AdditionalInfoBuilder.FromContext(Context));
                        var data = taskService.GetData(id);

                        API_CancelRun apiCancelRun = null;
                        if ((data != null) && (data.QvDataTable != null) && data.QvDataTable.Columns.Any())
                        {
                            LoadScriptTemplate loadScriptInfo = GetLoadScriptInfo(id, data, CurrentUser, usersObjectManager, deploy);

                            string loadUrl = loadScriptInfo.LoadUrl.ToHTMLUrl(true);
                            // AsHtml is called twice on the same template, once with toString2
                            // set; the plain load URL is sent alongside both.
                            apiCancelRun = new API_CancelRun(loadScriptInfo.AsHtml(true, loadUrl), loadScriptInfo.LoadUrl.ToBasicUrl(), loadScriptInfo.AsHtml(true, loadUrl, toString2: true));
                        }
                        else
                        {
                            apiCancelRun = new API_CancelRun();
                        }

                        return new UncachedAPIResponse(apiCancelRun);
                    }
                    UserSpecificLogger.Warn(this, $"could not cancel task (id={id})", AdditionalInfoBuilder.FromContext(Context));
                    // A task that cannot be cancelled is logged and answered with an empty cancel
                    // result, not an error.
                    return new UncachedAPIResponse(new API_CancelRun());
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not cancel load.", Context, false);
                }
            };

            Get["/web/api/connector/run/status/{id}"] = x =>
            {
                try
                {
                    // Unlike the cancel route, a bad id here is not wrapped, so the raw
                    // FormatException goes to HandleException.
                    Guid id = Guid.Parse(x.id);
                    var status = taskService.GetStatus(id);
                    if (status != null)
                    {
                        UserSpecificLogger.Trace(this, $"got status for task (id={id})", AdditionalInfoBuilder.FromContext(Context));
                        return new UncachedAPIResponse(new API_RunStatus(status));
                    }
                    UserSpecificLogger.Warn(this, $"could not get status for task (id={id})", AdditionalInfoBuilder.FromContext(Context));
                    // An unknown task id gets the status text "Error" rather than an error
                    // response.
                    return new UncachedAPIResponse(new API_RunStatus("Error"));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not get load status.", Context, false);
                }
            };

            Get["/web/api/connector/run/data/{id}"] = x =>
            {

                try
                {
                    Guid id = Guid.Parse(x.id);
                    var data = taskService.GetData(id);
                    // Data and exception are fetched together, so a failed run can return its
                    // partial rows along with the error.
                    var exception = taskService.Exception(id);
                    if (data != null)
                    {
                        UserSpecificLogger.Trace(this, $"got data for task (id={id})", AdditionalInfoBuilder.FromContext(Context));

                        var returnColumns = new List<API_KeyValuePair>();
                        var returnRows = new List<Dictionary<string, object>>();

                        if (data.QvDataTable != null)
                        {
                            foreach (var col in data.QvDataTable.Columns)
                            {
                                returnColumns.Add(new API_KeyValuePair(col.Key, col.Label));
                            }
                            // User settings are read once, before the row loop, not once per cell.
                            var userSettings = _userSettingsManager.GetSettings(CurrentUserId, Request.UserHostAddress);
                            foreach (var row in data.QvDataTable.Rows)
                            {
                                var returnRow = new Dictionary<string, object>();

                                foreach (var col in data.QvDataTable.Columns)
                                {
                                    var renderer = col.Renderer;
                                    object renderedValue = "";
                                    if (renderer != null)
                                    {
                                        // A renderer that may create sensitive content is bypassed
                                        // when the user has not allowed it, and the raw value is
                                        // HTML-encoded instead; a column without a renderer is
                                        // always encoded.
                                        if (renderer.MayCreateSensitiveContent && !userSettings.AllowSensitiveContent)
                                        {
                                            renderedValue = sanitiseHtml(row[col.Key]);
                                        }
                                        else
                                        {
                                            renderedValue = renderer.CreateHtml(row[col.Key]);
                                        }
                                    }
                                    else
                                    {
                                        renderedValue = sanitiseHtml(row[col.Key]);
                                    }

                                    returnRow.Add(col.Key, renderedValue);
                                }

                                returnRows.Add(returnRow);
                            }
                        }

                        LoadScriptTemplate scriptTemplate = null;
                        // The load script is built only when the task has completed, so polls
                        // during a run carry empty script fields.
                        if (data.IsComplete)
                        {
                            scriptTemplate = GetLoadScriptInfo(id, data, CurrentUser, usersObjectManager, deploy);
                        }

                        var exceptionMessageToReturn = "";
                        var outerExceptionMessageToReturn = "";
                        if (exception != null)
                        {
                            UserSpecificLogger.Error(this, exception, $"failed to get data for task (id={id})", AdditionalInfoBuilder.FromContext(Context));
                            exceptionMessageToReturn = exception.Message;

                            // When the exception wraps a web error whose body is JSON, or whose
                            // content type is JSON or XML, the body is appended straight after the
                            // message with no separator, so "Bad Request" and a JSON body become
                            // one string.
                            var webExceptionDetails = WebExceptionDetails.FindAndParseWebException(exception);
                            if (webExceptionDetails != null)
                            {
                                if (!string.IsNullOrWhiteSpace(webExceptionDetails.ResponseBody))
                                {
                                    if (Json.IsJson(webExceptionDetails.ResponseBody) || 
											((webExceptionDetails.ContentType != null) && (webExceptionDetails.ContentType.StartsWith("application/json") || webExceptionDetails.ContentType.StartsWith("text/xml") || webExceptionDetails.ContentType.StartsWith("application/xml"))))
                                    {
                                        exceptionMessageToReturn += webExceptionDetails.ResponseBody;
                                    }
                                }
                            }

                            // The outer message is fixed, while the inner message carries the
                            // detail.
                            outerExceptionMessageToReturn = "There was an error running the table";
                        }

                        API_RunData returnData = null;
                        if (scriptTemplate == null)
                        {
                            // Without a script template the three load-script fields are empty
                            // strings; the Qlik Sense data connection URL is sent either way.
                            returnData = new API_RunData(returnColumns, returnRows, data.ExtraInfo, data.IsComplete, "", "", "", GetSenseDataConnectionUrl(), exception == null ? null : new API_Exception(exceptionMessageToReturn, outerExceptionMessageToReturn));
                        }
                        else
                        {
                            string loadUrl = scriptTemplate.LoadUrl.ToHTMLUrl(true);
                            returnData = new API_RunData(returnColumns, returnRows, data.ExtraInfo, data.IsComplete, scriptTemplate.AsHtml(true, loadUrl), scriptTemplate.LoadUrl.ToBasicUrl(), scriptTemplate.AsHtml(true, loadUrl, toString2: true), GetSenseDataConnectionUrl(), exception == null ? null : new API_Exception(exceptionMessageToReturn, outerExceptionMessageToReturn));
                        }

                        return new UncachedAPIResponse(returnData);
                    }

                    var message = $"could not get data for task (id={id})";
                    UserSpecificLogger.Warn(this, message, AdditionalInfoBuilder.FromContext(Context));
                    // A missing task is reported as an API_Exception inside a normal response, not
                    // through HandleException.
                    return new UncachedAPIResponse(new API_Exception(message, "Could not get data"));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not fetch load data.", Context, false);
                }
            };

            Get["/web/api/{connectorId}/{tableName}/runRawLoadUrl"] = x =>
            {

                try
                {
                    var connectorId = (string)x.connectorId;
                    var tableName = (string)x.tableName;
                    var user = this.CurrentUser;
					// The user's access token goes into the URL only when it differs from the
					// default Nancy user's token, so anonymous use yields a URL with no token.
					var accessToken = user.AccessToken != DefaultNancyUser.Instance.AccessToken ? user.AccessToken : null;
					var connectorWrapper = usersObjectManager.GetUsersConnectorWrapper(user.Guid, connectorId);
					
                    // Builds a raw binary load URL for the table from the deployment's SSL
                    // setting, host and port.
                    var loadUrl = LoadScriptTemplate.CreateLoadURL(deploy.RequireSSL, deploy.Hostname, deploy.Port, tableName.ToString(), connectorWrapper.Connector, true, eResponseFormat.rawBinary, accessToken);

                    return dontCache(loadUrl);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not get raw data load url.", Context, false);
                }
            };

            Get["/web/api/{connectorId}/{tableName}/runRaw"] = x =>
            {
                try
                {
                    var connectorId = (string)x.connectorId;
                    var tableName = (string)x.tableName;
                    var connectorWrapper = usersObjectManager.GetUsersConnectorWrapper(CurrentUserId, connectorId);
                    if (connectorWrapper == null)
                    {
                        throw new DalnebexException("Cannot find connector " + connectorId);
                    }

                    if (connectorWrapper.Connector.GetPriceBand() == ePriceBand.Beta && !EulaHelper.IsValidBetaEula(UserSpecificLogger, _userSettingsManager.GetSettings(CurrentUserId, Request.UserHostAddress).AcceptedBetaEulaVersion))
                    {
                        const string message = "Beta connector EULA not accepted";
                        UserSpecificLogger.Warn(this, message, AdditionalInfoBuilder.FromContext(Context));
                        throw new APIConnectorException(message, this);
                    }
                    
                    var taskId = Guid.NewGuid();
                    var task = taskFactory.Create(taskId, tableName, connectorWrapper.Connector, deploy.MaxRowsInUI);

                    AdditionalInfo additionalInfo = AdditionalInfoBuilder.FromContext(Context).Add("connectorId", connectorId, false).Add("tableName", tableName, false);
                    UserSpecificLogger.Trace(this, $"executing task (raw) (id={taskId})", additionalInfo);
                    // Unlike the run route, the task runs on the request thread and is not
                    // registered with the task service, so it cannot be polled or cancelled.
                    task.Execute();

                    if (task.Exception == null)
                    {
                        UserSpecificLogger.Trace(this, $"executed task (raw) (id={taskId})", additionalInfo);                    
                        var data = task.GetData();
                        var normalTable = data.QvDataTable;
                        var column = normalTable.Columns.First();
                        var row = normalTable.Rows.First();
                        // The raw result is the value in the RAW column of the first row; an empty
                        // table makes First throw, which is handled by the outer catch.
                        var rawValue = row[CONSTS.RAW_Table_Column_Name];
                        var value = rawValue;
                        var mimeType = data.RawResponseMimeType;
                        // Binary and stream-writer results are not previewed; a text message is
                        // returned instead.
                        if (value is byte[])
                        {
                           return dontCache(Response.AsText("No preview available for binary files."));
                        }
                        if (value is Action<Stream>)
                        {
                            return dontCache(Response.AsText("No preview available for this file."));
                        }
                        if (!string.IsNullOrEmpty(mimeType))
                        {
                            var lowerMimeType = mimeType.ToLowerInvariant();
                            // A MIME type containing html, xml or svg, in any case, counts as
                            // active content; "image/svg+xml" is active, while "application/json"
                            // is not and is served with its own type.
                            var activeContent = lowerMimeType.Contains("html") || lowerMimeType.Contains("xml") || lowerMimeType.Contains("svg");
                            // Active content keeps its MIME type only when the user allows
                            // sensitive content; otherwise it falls through to a plain text
                            // response.
                            if (!activeContent || _userSettingsManager.GetSettings(CurrentUserId, Request.UserHostAddress).AllowSensitiveContent)
                            {
                                return dontCache(Response.AsText(value.ToString()).WithContentType(mimeType));
                            }
                        }
                        return dontCache(Response.AsText(value.ToString()));
                    }
                    UserSpecificLogger.Error(this, task.Exception, $"There was an error running the table, failed to execute task (raw) (id={taskId})", additionalInfo);
                    // A task failure goes to HandleException with the last argument true, unlike
                    // the other routes in this module.
                    return HandleException(task.Exception, $"There was an error running the table", Context, true);
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not load raw data.", Context, false);
                }
            };

            // NOTIFICATIONS
            Get["/web/api/notifications/app"] = x =>
            {
                try
                {
                    // Returns an empty list; a failure is logged as a warning and answered with an
                    // empty array, so the UI's notification area never shows an error.
                    return new UncachedAPIResponse(new List<API_AppNotification>());
                }
                catch (Exception e)
                {
                    UserSpecificLogger.Warn(this, e, $"Could not retrieve app notifications.", AdditionalInfoBuilder.FromContext(Context));
                    return UncachedAPIResponse.CreateEmptyArrayResponse();
                }
            };

            Get["/web/api/notifications/connectors"] = x =>
            {
                try
                {
                    return new UncachedAPIResponse(new List<API_ConnectorNotification>());
                }
                catch (Exception e)
                {
                    UserSpecificLogger.Warn(this, e, $"Could not retrieve connector notifications.", AdditionalInfoBuilder.FromContext(Context));
                    return UncachedAPIResponse.CreateEmptyArrayResponse();
                }
            };

            // Also returns an empty list, but failures here go through HandleException like the
            // other routes.
            Get["/web/api/notifications/connector/{connectorId}"] = x =>
            {
                try
                {
                    return new UncachedAPIResponse(new List<API_ConnectorNotification>());
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not get notifications.", Context, false);
                }
            };

            // Accept latest eula

            Post["/web/api/eula/accept/latest"] = x =>
            {
                try
                {
                    var userId = CurrentUserId;
                    var settings = _userSettingsManager.GetSettings(userId, Request.UserHostAddress);
                    // The latest main EULA version is stored as text, then read back, so the reply
                    // shows what the settings manager actually kept.
                    settings.AcceptedEulaVersion = EulaHelper.LatestMainEulaVersion.ToString();

                    _userSettingsManager.SaveSettings(userId, settings, Request.UserHostAddress);
                    UserSpecificLogger.Trace(this, "saved setting AcceptedEulaVersion=" + settings.AcceptedEulaVersion, AdditionalInfoBuilder.FromContext(Context));

                    var savedSettings = _userSettingsManager.GetSettings(userId, Request.UserHostAddress);

                    return new UncachedAPIResponse(new API_SavedKeyValuePair(new API_KeyValuePair("AcceptedEulaVersion", savedSettings.AcceptedEulaVersion)));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not accept EULA.", Context, false);
                }
            };

            // BETA CONNECTORS

            Get["/web/api/beta/eula/accepted"] = x =>
            {
                try
                {
                    var settings = _userSettingsManager.GetSettings(CurrentUserId, Request.UserHostAddress);
                    var eulaVersion = settings.AcceptedBetaEulaVersion;
                    UserSpecificLogger.Trace(this, "AcceptedBetaEulaVersion=" + eulaVersion, AdditionalInfoBuilder.FromContext(Context));

                    // The reply is a boolean saying whether the stored beta EULA version is valid,
                    // under the key "betaEulaAccepted".
                    return new UncachedAPIResponse(new API_KeyValuePair("betaEulaAccepted", EulaHelper.IsValidBetaEula(UserSpecificLogger, eulaVersion)));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not get beta EULA.", Context, false);
                }
            };

            Post["/web/api/beta/eula/accept/latest"] = x =>
            {
                try
                {
                    var userId = CurrentUserId;
                    var settings = _userSettingsManager.GetSettings(userId, Request.UserHostAddress);
                    // Same save-and-read-back steps as the main EULA route, applied to the beta
                    // version field.
                    settings.AcceptedBetaEulaVersion = EulaHelper.LatestBetaEulaVersion.ToString();

                    _userSettingsManager.SaveSettings(userId, settings, Request.UserHostAddress);
                    UserSpecificLogger.Trace(this, "saved setting AcceptedBetaEulaVersion=" + settings.AcceptedBetaEulaVersion, AdditionalInfoBuilder.FromContext(Context));

                    var savedSettings = _userSettingsManager.GetSettings(userId, Request.UserHostAddress);

                    return new UncachedAPIResponse(new API_SavedKeyValuePair(new API_KeyValuePair("AcceptedBetaEulaVersion", savedSettings.AcceptedBetaEulaVersion)));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not accept beta EULA.", Context, false);
                }
            };

            Get["/web/api/beta/expiry"] = x =>
            {
                try
                {
                    // The expiry date is always an empty string; it is logged and returned under
                    // the key "betaExpiryDateAsString".
                    var betaExpiryDateAsString = string.Empty;
                    UserSpecificLogger.Trace(this, "betaExpiryDateAsString=" + betaExpiryDateAsString, AdditionalInfoBuilder.FromContext(Context));

                    return new UncachedAPIResponse(new API_KeyValuePair("betaExpiryDateAsString", betaExpiryDateAsString));
                }
                catch (Exception e)
                {
                    return HandleException(e, $"Could not get beta expiry date.", Context, false);
                }
            };

            // Test handling of exception at top level (normally it would be caught)
            Get["/web/handle_exception"] = _ =>
            {
                // Sends a constructed exception through HandleException so the top-level error
                // response can be exercised on demand.
                DalnebexException topLevelException = new DalnebexException("Test handle_exception");
                return HandleException(topLevelException, "Test user message", Context, false);
            };

        }

        // if parameter is encrypted, it must not be returned
        // return value if it is empty
        // return placeholder value otherwise
        static object GetValueToReturn(bool encrypted, object value)
        {
            // An encrypted value that is a non-empty string becomes the placeholder; an empty
            // string, null or any non-string value becomes null. An unencrypted value is returned
            // unchanged, so ("abc", encrypted) gives the placeholder and (5, not encrypted) gives
            // 5.
            object returnValue = null;
            if (encrypted)
            {
                if (!String.IsNullOrEmpty(value as string))
                {
                    returnValue = SENSITIVE_PARAM_VALUE_PLACEHOLDER;
                }
            }
            else
            {
                returnValue = value;
            }
            return returnValue;
        }

        private string GetSenseDataConnectionUrl()
        {
            string protocol = (_deploy.RequireSSL) ? "https" : "http";
            return $"{protocol}://{_deploy.Hostname}:{_deploy.Port}/";
        }

		private bool IsUserManagementAPIEnabled(Deploy deploy, string requestIpAddress)
		{
			// Needs auth and user management enabled, and then either SSL required by the
			// deployment or a request coming from a local address.
			return deploy.AuthAndUserManagementEnabled && (deploy.RequireSSL || IpHelper.IsLocal(requestIpAddress));
		}

        private API_MySettings GetUserSettings(IUser user, Deploy deploy)
        {
			// Settings are looked up by the given user's Guid, while the IP facts describe the
			// current request; the whitelist is sent both as comma-separated text and as an array.
			var userSettings = _userSettingsManager.GetSettings(user.Guid, Request.UserHostAddress);
			return new API_MySettings
			{
				AuthenticationInUse = (deploy.Auth.Type != eAuthType.None),
				AuthenticationName = GetAuthenticationName(deploy.Auth.Type),
				AllowRemoteAccess = deploy.AllowRemoteAccess,
				AccessToken = user.AccessToken,
				AllowSensitiveContent = userSettings.AllowSensitiveContent,
				YourIpAddress = Request.UserHostAddress,
				YourIpAddressIsLocal = IpHelper.IsLocal(Request.UserHostAddress),
				YourIpIsInWhitelist = IpHelper.IpIsInWhitelist(Request.UserHostAddress, userSettings.IpAddresses),
				IpAddresses = CsvHelper.ToCommaSeparatedString(userSettings.IpAddresses),
				IpAddressesArray = userSettings.IpAddresses.ToArray()
			};
        }

        private string GetAuthenticationName(eAuthType type)
        {
            // Unknown auth types are logged and shown by their enum name instead of failing.
            switch (type)
            {
                case eAuthType.None:
                    return "no";
                case eAuthType.FormsAuthentication:
                    return "Forms";
                case eAuthType.WindowsAuthentication:
                    return "Windows";
                default:
                    UserSpecificLogger.Warn(this, $"Unsupported authentication type {type}!", AdditionalInfoBuilder.FromContext(Context));
                    return type.ToString();
            }
        }

        private bool ShowEula()
        {
            // Reads the user's accepted main EULA version for this request IP and traces it before
            // validating it.
            var eulaVersion = _userSettingsManager.GetSettings(CurrentUserId, Request.UserHostAddress).AcceptedEulaVersion;
            UserSpecificLogger.Trace(this, "AcceptedEulaVersion=" + eulaVersion, AdditionalInfoBuilder.FromContext(Context));

            return !EulaHelper.IsValidMainEula(UserSpecificLogger, eulaVersion);
        }

        private static object sanitiseHtml(object cellValue)
        {
            // Only strings are HTML-encoded; numbers, dates and other cell values pass through as
            // they are.
            if (cellValue is string)
            {
                return Web.HtmlEncode((string) cellValue);
            }
            return cellValue;
        }

        private LoadScriptTemplate GetLoadScriptInfo(Guid taskId, ITaskData taskData, IUser user, UsersObjectManager usersObjectManager, Deploy deploy)
        {
			UserSpecificLogger.Trace(this, $"getting load script info for task (id={taskId})", AdditionalInfoBuilder.FromContext(Context));

            // The wrapper comes from the task's own ConnectorId, so the script matches the
            // connector that produced the data.
            var connectorWrapper = usersObjectManager.GetUsersConnectorWrapper(user.Guid, taskData.ConnectorId);
			var connector = connectorWrapper.Connector;

            var columns = new List<string>();
            // Column keys are collected in table order; a task without a table gets a script with
            // no columns.
            if (taskData.QvDataTable != null)
            {
                foreach (var col in taskData.QvDataTable.Columns)
                {
                    columns.Add(col.Key);
                }
            }

            var accessToken = user.AccessToken != DefaultNancyUser.Instance.AccessToken ? user.AccessToken : null;

            // The template uses the table name plus "_" as a prefix, CSV format and a row limit,
            // and applies the same rule for including the access token as the raw load URL route.
            var loadScriptTemplate =
                LoadScriptTemplate.CreateLoadScriptTemplate(taskData.TableName, columns.ToArray(),
                    $"{taskData.TableName}_",
                    deploy.Port, deploy.Hostname, deploy.RequireSSL, connector,
                    responseFormat: eResponseFormat.csv, useRowLimit: true, 
                    accessToken: accessToken);

            return loadScriptTemplate;
        }
    }
}
