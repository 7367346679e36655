/*
 * Exposes Graph API insights as tables for a host connector framework. PopulateTableSet runs
 * first. It chooses an OAuth2 flow from connector settings, builds the shared parameters, and
 * registers one table for each metric from InsightsHelper and each app insights metric from
 * AppInsightsHelper, recording each table's period parameter in tableNameVsPeriodParam.
 * onRequestTable copies validated parameter values into an Inputs object and answers the special
 * tables itself. Metric tables go to processAppInsightsTable or processNonAppInsightsTable, which
 * split the date range into chunks of up to 30 days, fetch each chunk through getInsightsEx
 * (cache, throttle, page access token), drop repeated data nodes and write rows.
 * getFacebookPagesForUser pages through the user's accounts to fill the Page ID dropdown, both for
 * the UI and through RunCommand.
 */
using System;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Collections.Specialized;

using APIConnectorInterfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1;
using APIConnectorInterfaces.Interfaces;
using static APIConnectorInterfaces.CONSTS;

namespace FacebookInsightsConnector
{
    public class FacebookInsightsConnector : APIConnectorBase, ICanRunCommand
    {
        /// <summary>
        /// The version string is used in the root URL, in the metric lists loaded in
        /// PopulateTableSet, in the documentation links and in the required permissions, so
        /// changing it moves all of them together.
        /// </summary>
        public static readonly string API_VERSION = "v8.0";

        /// <summary>
        /// The form without a slash is the prefix for custom requests, and user input that already
        /// starts with it is cut back to the part after it.
        /// </summary>
        private static readonly string ROOT_URL_WITHOUT_TRAILING_SLASH = "https://graph.facebook.com/" + API_VERSION;
        private static readonly string ROOT_URL_WITH_TRAILING_SLASH = ROOT_URL_WITHOUT_TRAILING_SLASH + "/";

        /// <summary>
        /// Used only when the optional Max API Calls/Second parameter has no value; the number is
        /// turned into a wait interval by Throttling.MsFromMaxCallsPerSecond in getCallThrottler.
        /// </summary>
        private static readonly int DEFAULT_MAX_API_CALLS_PER_SEC = 5;

        /// <summary>
        /// Every cache key built in getInsightsEx starts with this value, so changing it makes all
        /// previously saved responses unreachable.
        /// </summary>
        private const string CACHE_VERSION = "2";

        /// <summary>
        /// Filled inside the thread-safe validation callback in onRequestTable, so the rest of the
        /// request reads this snapshot rather than the shared parameter objects, whose current
        /// values belong to whichever request validated last.
        /// </summary>
        private class Inputs
        {
            /// <summary>
            /// Chosen by table kind in onRequestTable: the application ID for app insights tables,
            /// the page ID for names starting with page_, the post ID for post_, otherwise the
            /// generic object ID; an empty choice falls back to objectId.
            /// </summary>
            internal string idToUse;
            internal string objectId;
            internal string tableName;
            internal string accessToken;
            internal string period;
            internal string appInsightsBreakdowns;
            /// <summary>
            /// Raw text of the Custom API Request parameter; CustomRequestAsXml strips the root URL
            /// from it if present and appends the rest directly to the root.
            /// </summary>
            internal string urlPartAfterRootUrl;
            /// <summary>
            /// When set, CustomRequestAsXml swaps the user token for a page access token obtained
            /// for this page ID.
            /// </summary>
            internal string objectIdForPageAccessToken;
            /// <summary>
            /// Defaulted to DEFAULT_MAX_API_CALLS_PER_SEC when the parameter is empty, so after
            /// onRequestTable it always has a value.
            /// </summary>
            internal int? maxAPICallsPerSecond;
            internal DateTime? startDate;
            internal DateTime? endDate;
        }

        /// <summary>
        /// Maps a metric table name to the period dropdown registered for it; tables whose period
        /// lists are identical strings share one parameter object, and onRequestTable reads the
        /// period from here instead of customPeriod.
        /// </summary>
        private readonly IDictionary<string, ParameterSimple> tableNameVsPeriodParam = new Dictionary<string, ParameterSimple>();

        /// <summary>
        /// Columns of the single-row result written for CanAuthenticate; the connection check
        /// declared in PopulateTableSet compares status with "OK" and shows reason.
        /// </summary>
        private readonly List<Selector> TOKEN_SELS = new List<Selector>
        {
            new SelectorXPath("status", "status")
            {
                DefaultValue = "OK"
            },
            new SelectorXPath("reason", "reason")
        };

        /// <summary>
        /// Holds every registered metric, including app insights metrics wrapped as InsightsMetric
        /// with Group "Application", and is the sole source of rows for the TableNames table.
        /// </summary>
        private readonly List<InsightsHelper.InsightsMetric> _allTablesList = new List<InsightsHelper.InsightsMetric>();

        /// <summary>
        /// Set in PopulateTableSet; when running integrated, its hash forms the throttle key, so
        /// all requests made with this client ID share one throttler.
        /// </summary>
        private string _clientId = "";

        /// <summary>
        /// Chosen in PopulateTableSet from the Flow setting and used both by the OAuth2 token
        /// parameter and by GetRequiredPermissions.
        /// </summary>
        private IOAuth2Implementation _oauth2;
        /// <summary>
        /// Configured to send the token as the access_token URL parameter; every Graph request in
        /// this class goes through it, and the page access token cache uses the same instance.
        /// </summary>
        private IOAuth2APIHelper _oauth2APIHelper;

        private ParameterOAuth2Token pOAuth2;

        private ParameterSimple pStartDate;
        private ParameterSimple pEndDate;

        private ParameterSimple pObjectId;
        private ParameterSimple pTableName;
        private ParameterSimple pPageId;
        private ParameterSimple pAppId;
        private ParameterSimple pPostId;
        private ParameterSimple pCustomPeriod;
        private ParameterSimple pMaxAPICallsPerSecond;
        private ParameterSimple pAppInsightsBreakdowns;
        private ParameterSimple pCustomRequest;
        private ParameterSimple pObjectIdForPageAccessToken;

        /// <summary>
        /// Names of app insights metrics; onRequestTable treats a table as app insights when its
        /// name, with any "_AsXml" removed, is in this list.
        /// </summary>
        private IList<string> _appInsightsTables;

        /// <summary>
        /// Column order must match the argument order of every dt.Rows.Add call in
        /// getInsightsDaily.
        /// </summary>
        private static readonly string[] INSIGHTS_COLS =
        {
            "id", "name", "title", "period", "end_time", "sub_name", "value", "description"
        };

        public override string Name
        {
            get { return "Garvovex Facebook Insights Connector"; }
        }

        public override string HelpUrl
        {
            get { return ConvertHelpIdToURL("helpid:Facebook_insights_connector"); }
        }

        public override string APIVersion
        {
            get { return API_VERSION; }
        }

        public override DateTime? SunsetDate
        {
            get { return new DateTime(2022, 08, 04); }
        }

        /// <summary>
        /// Returning true lets getInsightsEx store and reuse insights responses through Cache.
        /// </summary>
        public override bool NeedCache
        {
            get { return true; }
        }

        /// <summary>
        /// Created in PopulateTableSet; supplies page access tokens for page_ and post_ metrics and
        /// for custom requests that name a page.
        /// </summary>
        private FacebookPageAccessTokenCache _pageAccessTokenCache;

        /// <summary>
        /// Must run before any request: it sets the OAuth2 objects, the API helper, the page token
        /// cache, every parameter and _appInsightsTables, all of which onRequestTable relies on.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            var scopes = new[]
            {
                "read_insights",
                "manage_pages"
            };

            // Client ID and secret are read per ConnectorId from the host's connector settings and
            // handed to the OAuth2 implementation.
            _clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);

            var flow = HostServices.Environment.ConnectorSettings.Get(ConnectorId, "Flow");

            // TokenInRedirect builds the implementation without a redirect URL; CodeInRedirect
            // passes true and the configured redirect URL; any other value, including a missing
            // setting, stops table set creation with an exception.
            switch (flow)
            {
                case "TokenInRedirect":
                    _oauth2 = new FacebookOAuth2Implementation(_clientId, clientSecret, scopes, HostServices.APICallTracker);
                    break;
                case "CodeInRedirect":
                    string redirectUrl = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);
                    _oauth2 = new FacebookOAuth2Implementation(true, _clientId, clientSecret, redirectUrl, scopes, HostServices.APICallTracker);
                    break;
                default:
                    throw new APIConnectorException("Unknown OAuth flow type '" + flow + "'.", this);
            }

            // The helper is told to place the token in the access_token query parameter, matching
            // how the Graph API accepts tokens on GET requests.
            _oauth2APIHelper = HostServices.GetOAuth2APIHelperNoRefreshToken();
            _oauth2APIHelper.SetAccessTokenMode(eOAuth2AccessTokenPlacement.UrlParam, "access_token");
            // The cache receives the root URL with a trailing slash, the same helper and the
            // host's token caching service.
            _pageAccessTokenCache = new FacebookPageAccessTokenCache(ROOT_URL_WITH_TRAILING_SLASH, _oauth2APIHelper, HostServices.OAuth2AccessTokenCachingService, Logger);

            pOAuth2 = new ParameterOAuth2Token(_oauth2);

            pStartDate = new ParameterSimple("startDate")
            {
                Label = "Start Date",
                Notes = "NOTE: Dates are based on midnight pacific time.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.DateTime,
		        InitialUIValue = InitialParamValues.DateOneMonthAgo()
            };

            pEndDate = new ParameterSimple("endDate")
            {
                Label = "End Date",
                Notes = "NOTE: Dates are based on midnight pacific time.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.DateTime,
		        InitialUIValue = InitialParamValues.DateToday()
            };

            // The end date carries a rule built with the start date parameter, so the two dates
            // are validated as a pair.
            pEndDate.AddValidationRule(new ValidateStartDate(pStartDate));

            // Only CustomTable uses this free-text period; named metric tables get a dropdown
            // period parameter built further down.
            pCustomPeriod = new ParameterSimple("customPeriod")
            {
                Label = "Period",
                Notes = "This should usually be day, week, month, days_28 or lifetime.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String
            };

            pTableName = new ParameterSimple("tableName")
            {
                Label = "Insights Table Name",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String
            };

            pObjectId = new ParameterSimple("objectId")
            {
                Label = "Object ID",
                Notes = "ID of the Page, Application, or Post. You will need to be an owner/admin of this object.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String
            };

            // Minimum 0 lets a user enter 0, which getCallThrottler treats as no per-token
            // throttling outside integrated mode.
            pMaxAPICallsPerSecond = new ParameterSimple("maxAPICallsPerSecond")
            {
                Label = "Max API Calls/Second",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.Int32,
                Minimum = 0
            };

            // Filled on demand from the user's pages; values are page IDs and display text is
            // "page name (id)".
            pPageId = new ParameterSimple("pageId")
            {
                Label = "Page ID",
                Notes = "ID of the Page.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.DropDown,
                PossibleValueSource = ParameterSimple.ePossibleValueSource.WhenRequired
            };

            // Outside integrated mode the dropdown is filled here from the stored encrypted token;
            // in integrated mode the host asks for the list through RunCommand instead.
            if (!HostServices.Environment.IsRunningIntegratedInSense)
            {
                pPageId.PopulatePossibleValues = () =>
                {
                    // A missing setting becomes an empty string, which getFacebookPagesForUser
                    // answers with a missing-credentials entry rather than a call.
                    var encryptedAccessToken = Settings.GetSetting(WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN, "").ToString();
                    var pageNames = getFacebookPagesForUser(encryptedAccessToken);
                    pPageId.SetPossibleValues(pageNames.ToArray());
                };
            }

            pPageId.AddValidationRule(new PopulateDropdownValidationRule());

            pCustomRequest = new ParameterSimple("customRequest")
            {
                Label = "Custom API Request",
                Notes = "You should only enter the part after " + ROOT_URL_WITHOUT_TRAILING_SLASH + ", e.g. /123456789/app_insights/app_event?event_name=fb_mobile_first_app_launch&aggregateBy=USERS",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String
            };

            pObjectIdForPageAccessToken = new ParameterSimple("objectIdForPageAccessToken")
            {
                Label = "Object ID",
                Notes = "ID of the Page. You will need to be an owner/admin of the page. This is used to get a page access token which is required for requests that contain 'page_'.",
                ParameterMode = eInputParameterMode.Required
            };

            pPostId = new ParameterSimple("postId")
            {
                Label = "Post ID",
                Notes = "You will need to be an owner/admin of this page which this post is on. Note: The Graph API object {post-id} needs to be entered as {page-id}_{post-id}.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
            };

            pAppId = new ParameterSimple("applicationId")
            {
                Label = "Application ID",
                Notes = "You will need to be an owner/admin of this application.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String
            };

            /*
            From here https://developers.facebook.com/docs/graph-api/reference/v2.5/application/app_insights

            Field 	                            Description 	                        Supports
            breakdowns 	                        Optional argument for breakdown of the 
                                                data by one or more partitioning dimensions. 
                                                A comma separated list of breakdowns. 
                                                Note not every breakdown will be available 
                                                for each metric. See Breakdowns for details. 	
            date_preset 	                    Optional argument. 	                    
            until 	                            Optional argument. 	                    
            since 	                            Optional argument. 	                    
            */

            pAppInsightsBreakdowns = new ParameterSimple("breakdowns")
            {
                Label = "App Insights Breakdowns",
                Notes = "A comma separated list of breakdowns. Note not every breakdown will be available for each metric. See table description for link to breakdowns.",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
            };

            // Maps an InsightsMetric Group to the parameter that supplies its object ID; a metric
            // whose Group is neither key throws inside the registration loop's try and is only
            // logged.
            var objectIdTableVsObjectParameter = new Dictionary<string, ParameterSimple>
            {
                { "Page", pPageId },
                { "Post", pPostId }
            };

            // Connection check table: the host reads its status column, expects "OK" and shows
            // reason otherwise.
            tableSet
                .AddTableDefinition("CanAuthenticate")
                .AsRequired(pOAuth2)
                .SetIsConnectionCheckTable("status", "OK", "reason")
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            // Has no parameters besides being required, and is answered from _allTablesList
            // without any API call.
            tableSet
                .AddTableDefinition("TableNames")
                .AsRequired()
                .SetNotes("Lists all the preconfigured/known table names. These are taken from <a target='_blank' href='https://developers.facebook.com/docs/graph-api/reference/insights'>this page</a>.");

            // Lets a user query a metric by name; onRequestTable passes the entered table name as
            // the metric and keeps the free-text period.
            tableSet
                .AddTableDefinition("CustomTable")
                .AddParameterSets(
                    ParameterSetCreator.Required(pOAuth2, pTableName, pObjectId, pCustomPeriod, pStartDate, pEndDate),
                    ParameterSetCreator.Optional(pMaxAPICallsPerSecond))
                .SetNotes("If for some reason the table you require is not available in one of the other named tables, you can try entering the table name here.<br /><br />Note that this table is not intended for use with application insights.")
                .SetTags("Advanced");

            // Shared by both registration loops so that one period parameter is created per
            // distinct period string.
            Dictionary<string, ParameterSimple> periodLookup = new Dictionary<string, ParameterSimple>();

            // For a period string such as "day,week,days_28" it creates a required dropdown with
            // key suffix period_day,week,days_28, the three values as choices, validation against
            // them and "day" as the initial value; a later metric with the same exact string gets
            // the same object back, while a string that differs only in spacing gets a new
            // parameter.
            Func<string, ParameterSimple> PerioddsLookupCreator = (period) =>
            {
                var possiblePeriods = period.EXT_SplitCSVAndTrim();
                ParameterSimple periodParam = null;

                if (!periodLookup.ContainsKey(period))
                {
                    periodParam = new ParameterSimple("period", "period_" + period)
                    {
                        Label = "Period",
                        ParameterMode = eInputParameterMode.Required,
                        UiType = eParameterExUIType.DropDown
                    };

                    periodParam.SetPossibleValues(possiblePeriods.ToArray());
                    periodParam.SetValidateAgainstPossibleVals();
                    periodParam.InitialUIValue = possiblePeriods.First();

                    periodLookup[period] = periodParam;
                }
                else
                {
                    periodParam = periodLookup[period];
                }

                return periodParam;
            };

            // Each metric is registered in its own try, so a failure in one metric is logged and
            // the loop continues with the next.
            foreach (var metric in InsightsHelper.GetInsightsTables(API_VERSION))
            {
                try
                {
                    // Added before the table definition is built, so a metric that fails later in
                    // this block still appears in TableNames.
                    _allTablesList.Add(metric);

                    ParameterSimple periodParam = PerioddsLookupCreator(metric.Periods);
                    var possiblePeriods = metric.Periods.EXT_SplitCSVAndTrim();

                    var td = tableSet
                        .AddTableDefinition(metric.MetricName, metric.NameWithOrWithoutRealtimeStar);

                    // Recorded so onRequestTable can read the period chosen in this table's
                    // dropdown.
                    tableNameVsPeriodParam[metric.MetricName] = periodParam;

                    // Page and post metrics require the token, the matching object ID parameter,
                    // both dates and the period; throttling is optional.
                    td.AsRequired(pOAuth2, objectIdTableVsObjectParameter[metric.Group], pStartDate, pEndDate, periodParam)
                      .AsOptional(pMaxAPICallsPerSecond);

                    td.Notes = "<strong>" + metric.NameWithOrWithoutRealtimeStar + "</strong>: " + metric.Desc;

                    // Tags start with the metric group and gain "Realtime Tables" for realtime
                    // metrics and one "Period: x" tag per allowed period.
                    var groups = new List<string>();
                    groups.Add(metric.Group);

                    if (metric.Realtime)
                    {
                        td.Notes += "<br /><br />This is a realtime table meaning it is refreshed approximately every 15 minutes.";
                        groups.Add("Realtime Tables");
                    }
                    else
                    {
                        td.Notes += "<br /><br />The data in most non realtime tables will update once every 24 hours.";
                    }

                    possiblePeriods.ToList().ForEach((p) => groups.Add("Period: " + p));

                    td.SetTags(groups.ToArray());

                    // The suffix notes are added by substring match on the display name, so a name
                    // containing several of these parts gets several notes.
                    if (metric.NameWithOrWithoutRealtimeStar.Contains("_unique"))
                    {
                        td.Notes += "<br /><br />The _unique suffix indicates that this metric shows the number of unique users who performed a specific action.";
                    }

                    if (metric.NameWithOrWithoutRealtimeStar.Contains("_login"))
                    {
                        td.Notes += "<br /><br />The _login suffix indicate whether someone was logged into Facebook.";
                    }

                    if (metric.NameWithOrWithoutRealtimeStar.Contains("_logout"))
                    {
                        td.Notes += "<br /><br />The _logout suffix indicate whether someone was logged out of Facebook.";
                    }

                    if (metric.NameWithOrWithoutRealtimeStar.Contains("_source"))
                    {
                        td.Notes += "<br /><br />The _source suffix indicates that the metric will be broken down into a list of referral sources. External referrals are broken down by domain. Internal referrals are broken down by Facebook-specific features such as 'Profile', 'Search', 'Requests', 'Suggestions', 'Stream', etc. In these case the value returned will be an object containing a series of key-value pairs where the key is the source name and the value is the metric for that source.";
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged with the metric and skipped, so table set creation never
                    // fails because of a single bad metric.
                    Logger.Error(this, ex, "Error processing table " + metric);
                }
            }

            // Rebuilt on every call, so repeated population does not accumulate stale names.
            _appInsightsTables = new List<string>();

            // App insights metrics come from an embedded resource for the current API version; all
            // are grouped as Application and keyed by the application ID parameter.
            foreach (var line in AppInsightsHelper.GetMetricsFromEmbeddedResource(API_VERSION))
            {
                _appInsightsTables.Add(line.Metric);

                ParameterSimple periodParam = PerioddsLookupCreator(line.Periods);

                // Same lookup as for page and post metrics, so onRequestTable reads the period the
                // same way for both kinds.
                tableNameVsPeriodParam[line.Metric] = periodParam;

                var possiblePeriods = line.Periods.EXT_SplitCSVAndTrim();
                var groups = new List<string>();

                groups.Add("Application");
                possiblePeriods.ToList().ForEach((p) => groups.Add("Period: " + p));

                var td = tableSet.AddTableDefinition(line.Metric, line.Metric);

                // Wrapped as an InsightsMetric with Realtime false so the TableNames table can
                // list app metrics alongside the others.
                _allTablesList.Add(new InsightsHelper.InsightsMetric
                {
                    NameWithOrWithoutRealtimeStar = line.Metric,
                    Desc = line.Desc,
                    Group = "Application",
                    Realtime = false,
                    Periods = line.Periods
                });

                // Breakdowns are optional here and only take effect in getInsightsEx for app
                // insights requests.
                td.AsRequired(pOAuth2, pAppId, pStartDate, pEndDate, periodParam)
                  .AsOptional(pAppInsightsBreakdowns, pMaxAPICallsPerSecond);

                td.Notes = "<strong>" + line.Metric + "</strong>: " + line.Desc +
                           "<br /><br />See <a href='https://developers.facebook.com/docs/graph-api/reference/" + API_VERSION + "/application/app_insights#breakdowns' target='_blank'>this page</a> for a list of possible breakdowns.";

                td.SetTags(groups.ToArray());
            }

            // Returns the converted JSON as raw XML rather than a table; the page object ID is
            // optional and only changes which token is sent.
            tableSet
                .AddTableDefinition("CustomRequestAsXml")
                .SetIsRaw(TableDefinition.eRawDataType.XML)
                .AddParameterSets(
                    ParameterSetCreator.Required(pOAuth2, pCustomRequest),
                    ParameterSetCreator.Optional(pObjectIdForPageAccessToken))
                .SetNotes("Runs a custom API request and converts the results to XML.<br /><br />" +
                            "Note that there is no need to include the access_token in your request. You can also exclude the base part of the URL (e.g. https://graph.facebook.com/v2.X), this will be automatically inserted using the current version of the Facebook Insights API which the connector is using." +
                            "<br /><br />Note that for requests that contain 'page_' you need to enter the " + pObjectIdForPageAccessToken.Label + " - this is used to get a page access token for the custom API request.")
                .SetTags("Advanced");

            // Every registered table and linked table is marked as not supporting asynchronous
            // requests.
            foreach (var td in tableSet.TablesAndLinkedTables)
            {
                td.SupportAsyncRequests = false;
            }
        }

        /// <summary>
        /// Routes a request: it validates parameters into an Inputs snapshot, checks for a token,
        /// handles CanAuthenticate, CustomRequestAsXml, APIStatus and TableNames here, and passes
        /// every other table to one of the two insights processors.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            // CheckAccessToken is accepted as another name for CanAuthenticate and renamed before
            // any other check.
            if (r.TableName.EXT_AreSameLetters("CheckAccessToken", true))
            {
                r.TableName = "CanAuthenticate";
            }

            var i = new Inputs();
            // Evaluated before validation so the callback can choose the application ID;
            // "foo_AsXml" is treated the same as "foo".
            var isAppInsights = _appInsightsTables.Contains(r.TableName.Replace("_AsXml", ""));

            // All parameter reads happen in this callback, after the request's values have been
            // validated and applied to the shared parameters.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.urlPartAfterRootUrl = pCustomRequest.CurrentValue;
                i.objectIdForPageAccessToken = pObjectIdForPageAccessToken.CurrentValue;
                i.objectId = pObjectId.CurrentValue;
                i.startDate = pStartDate.CurrentValueAsDate();
                i.endDate = pEndDate.CurrentValueAsDate();
                i.tableName = pTableName.CurrentValue;
                i.accessToken = pOAuth2.access_token;
                i.period = pCustomPeriod.CurrentValue;

                i.appInsightsBreakdowns = pAppInsightsBreakdowns.CurrentValue;
                i.maxAPICallsPerSecond = pMaxAPICallsPerSecond.CurrentValueAsInt();

                // An empty throttle parameter means the default rate rather than no throttling.
                if (i.maxAPICallsPerSecond.HasValue == false)
                    i.maxAPICallsPerSecond = DEFAULT_MAX_API_CALLS_PER_SEC;

                // The order of checks matters: app insights wins first, then the page_ and post_
                // prefixes of the table name, then the generic object ID.
                if (isAppInsights)
                {
                    i.idToUse = pAppId.CurrentValue;
                }
                else if (r.TableName.StartsWith("page_"))
                {
                    i.idToUse = pPageId.CurrentValue;
                }
                else if (r.TableName.StartsWith("post_"))
                {
                    i.idToUse = pPostId.CurrentValue;
                }
                else
                {
                    i.idToUse = pObjectId.CurrentValue;
                }

                // Covers tables such as CustomTable whose specific ID parameter is not part of
                // their parameter set.
                if (string.IsNullOrEmpty(i.idToUse)) i.idToUse = i.objectId;

                // For registered metric tables the dropdown period replaces customPeriod;
                // CustomTable is not in the map and keeps the free-text value.
                if (tableNameVsPeriodParam.ContainsKey(r.TableName))
                {
                    var periodParam = tableNameVsPeriodParam[r.TableName];

                    i.period = periodParam.CurrentValue;
                }
            });

            // Only tables that include the OAuth2 parameter are checked; CanAuthenticate is let
            // through so it can report the missing token as a row instead of failing.
            if (string.IsNullOrEmpty(i.accessToken) && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");

                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                {
                    throw new APIConnectorException("No access_token found for " + Name, this);
                }
            }

            if (r.TableName == "CanAuthenticate")
            {
                var url = "";

                if (string.IsNullOrEmpty(i.accessToken))
                {
                    // Built without a default row and filled with status "false", which fails the
                    // connection check that expects "OK".
                    var dt = DataHelper.CreateDataTable(TOKEN_SELS, false);
                    dt.Rows.Add("false", "No access_token found.");
                    r.WriteSingle(dt);
                    return;
                }

                // Try make a call to where we can get the current user id and if there is one set status to OK, otherise ERROR
                try
                {
                    // Calls the me endpoint; a response with a non-empty id means the token works.
                    url = ROOT_URL_WITH_TRAILING_SLASH + "me/?access_token=" + i.accessToken;

                    var json = _oauth2APIHelper.RequestWithAccessToken(eHTTPMethod.GET, url, i.accessToken, TrackingInfo.Table(r.TableName)).ReadString();
                    var transform = DataHelper.ConvertJsonToXml(json);
                    // If DATA or id is absent from the converted response, the indexer yields null
                    // and reading InnerText throws, which the catch below turns into an Error row.
                    var id = transform["DATA"]["id"].InnerText;

                    using (var dt = DataHelper.CreateDataTable(TOKEN_SELS, true))
                    {
                        var dr = dt.Rows[0];

                        if (string.IsNullOrEmpty(id))
                        {
                            dr["status"] = "Error";
                            dr["reason"] = "Could not find authenticated user's id in response.";
                        }
                        else
                        {
                            dr["status"] = "OK";
                            dr["reason"] = "NA";
                        }

                        r.WriteSingle(dt);
                    }
                }
                catch (Exception ex)
                {
                    // The API's response body, when one can be found in the exception chain, is
                    // appended to the message so the reason shows the error text returned by the
                    // API.
                    var details = WebExceptionDetails.FindAndParseWebException(ex);

                    var err = "";

                    if (details != null && !string.IsNullOrEmpty(details.ResponseBody))
                    {
                        err = ex.Message + ": " + details.ResponseBody;
                    }
                    else
                    {
                        err = ex.Message;
                    }

                    using (var dt = DataHelper.CreateDataTable(TOKEN_SELS, true))
                    {
                        dt.Rows[0]["status"] = "Error";
                        dt.Rows[0]["reason"] = err;
                        r.WriteSingle(dt);
                    }
                }
            }
            else if (r.TableName == "CustomRequestAsXml")
            {
                // Case-insensitive prefix check; a value made of the root URL followed by
                // /123/insights becomes /123/insights.
                if (i.urlPartAfterRootUrl.StartsWith(ROOT_URL_WITHOUT_TRAILING_SLASH, true, null))
                    i.urlPartAfterRootUrl = i.urlPartAfterRootUrl.Substring(ROOT_URL_WITHOUT_TRAILING_SLASH.Length, i.urlPartAfterRootUrl.Length - ROOT_URL_WITHOUT_TRAILING_SLASH.Length);

                var accessToken = i.accessToken;

                // A non-blank page object ID exchanges the user token for that page's access token
                // through the cache.
                if (!string.IsNullOrWhiteSpace(i.objectIdForPageAccessToken))
                {
                    accessToken = _pageAccessTokenCache.GetPageAccessToken(i.accessToken, i.objectIdForPageAccessToken, r.TableName);
                }

                // The remaining path is appended directly after the root with no separator added,
                // so it is expected to begin with a slash.
                var json = _oauth2APIHelper.RequestWithAccessToken(eHTTPMethod.GET, ROOT_URL_WITHOUT_TRAILING_SLASH + i.urlPartAfterRootUrl, accessToken, TrackingInfo.Table(r.TableName)).ReadString();
                var transform = DataHelper.ConvertJsonToXml(json);

                r.WriteRawXml(transform.OuterXml);
            }
            else if (r.TableName == "APIStatus")
            {
                // Fetches the status feed with the user token and turns the DATA nodes into a
                // table by automatic conversion.
                var url = "https://www.facebook.com/feeds/api_status.php";

                var json = _oauth2APIHelper.RequestWithAccessToken(eHTTPMethod.GET, url, i.accessToken, TrackingInfo.Table(r.TableName)).ReadString();
                var transform = DataHelper.ConvertJsonToXml(json);
                var nodes = transform.SafeSelectNodes("DATA");

                using (var dt = DataHelper.AutoConvertToDataTable(nodes))
                {
                    r.WriteSingle(dt);
                }
            }
            else if (r.TableName == "TableNames")
            {
                // One row per entry in _allTablesList, with the periods column holding the raw
                // comma-separated period string.
                using (var dt = DataHelper.CreateEmptyDataTable("TableName", "Group", "Realtime", "Description", "Periods"))
                {
                    _allTablesList.ForEach((t) => dt.Rows.Add(t.NameWithOrWithoutRealtimeStar, t.Group, t.Realtime, t.Desc, t.Periods));

                    r.Write(dt);
                }
            }
            else
            {
                if (isAppInsights)
                {
                    // App insights tables include the _AsXml form, which processAppInsightsTable
                    // detects from the table name.
                    processAppInsightsTable(i, r);
                }
                else
                {
                    var tableName = r.TableName;

                    // For CustomTable the metric is the user-entered table name rather than the
                    // table's own name.
                    if (tableName == "CustomTable")
                    {
                        tableName = i.tableName;
                    }

                    processNonAppInsightsTable(i, tableName, r);
                }
            }
        }

        /// <summary>
        /// For columns named end_time or time in insights tables it adds a timestamp field parsed
        /// as YYYY-MM-DDThh:mm:ss+0000 and a date field built from the text before the first 'T',
        /// so a value in that shape yields its YYYY-MM-DD part; other columns and tables get null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (tableName != "APIStatus" &&
                tableName != "TableNames" &&
                  (columnName == "end_time" ||
                   columnName == "time"))
            {
                return new[]
                {
                  GetAdditionalFieldsHelper.Timestamp(columnName, "YYYY-MM-DDThh:mm:ss+0000", qualifier, $"{columnName}"),
                  GetAdditionalFieldsHelper.Date($"subfield({columnName}, 'T', 1)", "YYYY-MM-DD", qualifier, $"{columnName}"),
                };
            }
            else
            {
                return null;
            }
        }

        #region Private
        /// <summary>
        /// Builds the Page ID dropdown: it decrypts the token, pages through the user's accounts,
        /// and on any failure returns a single error entry instead of throwing, so the caller
        /// always gets a list sorted by display name.
        /// </summary>
        private IList<PossibleParameterValue> getFacebookPagesForUser(string encryptedAccessToken)
        {
            var ret = new List<PossibleParameterValue>();

            if (!string.IsNullOrEmpty(encryptedAccessToken))
            {
                var accessToken = ParamEncryptor.Decrypt(encryptedAccessToken);

                // https://developers.facebook.com/docs/facebook-login/permissions/v2.9#reference-manage_pages
                // "Pages may be enumerated from the object /{user-id}/accounts. If the Page access_token expires, it may be refreshed by calling /{user-id}/accounts. 
                // There is a limit of 25 Page access tokens returned per User. If this user manages more than 25 Pages, a paging link will be returned, which may be accessed to view more Pages. 
                // You can also specify a limit to stop paging after a certain number of Pages. https://developers.facebook.com/docs/graph-api/using-graph-api/v2.9#query-string-parameters"

                // https://developers.facebook.com/docs/graph-api/reference/v2.9/user/accounts


                try
                {
                    // Requests only the id and brand page name fields of each account.
                    var url = ROOT_URL_WITH_TRAILING_SLASH + "me/accounts?fields=id,global_brand_page_name";
                    var pgNum = 0;

                    // The URL is cleared after each call and set again only if the response has a
                    // paging next link, so the loop ends on the first page without one.
                    while (!string.IsNullOrEmpty(url))
                    {
                        pgNum++;
                        // Each page is tracked as a separate operation page number for call
                        // tracking.
                        var json = _oauth2APIHelper.RequestWithAccessToken(eHTTPMethod.GET, url, accessToken, TrackingInfo.OperationAndPage("refreshPagesDropDown", pgNum, ExtraInfo.Create("me/accounts"))).ReadString();
                        url = null;

                        var doc = DataHelper.ConvertJsonToXml(json);
                        var nodes = doc.SafeSelectNodes("DATA/data");

                        // Each account becomes a value of its ID with display text "name (id)".
                        ret.AddRange(nodes.Select((a) => new PossibleParameterValue(a["id"].InnerText, a["global_brand_page_name"].InnerText + " (" + a["id"].InnerText + ")")));

                        var nextPageUrl = doc.SelectSingleNode("DATA/paging/next");

                        if (nextPageUrl != null)
                        {
                            url = nextPageUrl.InnerText;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // When the response body holds a JSON error object its message is shown in the
                    // dropdown; otherwise a generic re-authenticate message is shown and the
                    // failure is logged. Pages already read before the failure stay in the list.
                    var webEx = WebExceptionDetails.FindAndParseWebException(ex);

                    if (webEx != null && !string.IsNullOrEmpty(webEx.ResponseBody))
                    {
                        var responseBody = webEx.ResponseBody;
                        var errorJson = Json.FromJson(responseBody);

                        if (errorJson.error != null)
                        {
                            ret.Add(new PossibleParameterValue(CONSTS.ERROR_POPULATING_DROPDOWN, string.Format("Error populating dropdown: '{0}' - Try re-authenticating with the connector.", errorJson.error.message?.ToString())));
                        }
                        else
                        {
                            ret.Add(new PossibleParameterValue(CONSTS.ERROR_POPULATING_DROPDOWN, "Error populating dropdown: Try re-authenticating with the connector."));
                            Logger.Warn(this, webEx.WebException, "Something went wrong with FromJson: " + responseBody);
                        }
                    }
                    else
                    {
                        ret.Add(new PossibleParameterValue(CONSTS.ERROR_POPULATING_DROPDOWN, "Error populating dropdown: Try re-authenticating with the connector."));
                        Logger.Warn(this, ex, "Something went wrong: " + ex.Message);
                    }
                }
            }
            else
            {
                // An empty encrypted token skips any request and returns only the
                // missing-credentials entry.
                PossibleParameterValue missingCredentials = GetMissingCredentialsDropdown();
                ret.Add(missingCredentials);
            }

            // Sorting by friendly name also places any error entry among the pages by its text.
            return ret.OrderBy(a => a.FriendlyName).ToList();
        }

        /// <summary>
        /// Flattens insights data nodes into rows of INSIGHTS_COLS, one row per value entry, or one
        /// per sub-key when a value is an object; an empty input returns the table with columns but
        /// no rows.
        /// </summary>
        private DataTable getInsightsDaily(IList<XmlNode> results)
        {
            var nodes = results;
            var dt = DataHelper.CreateEmptyDataTable(INSIGHTS_COLS);

            // end_time is tagged as a date-time with a timezone format and value as a string,
            // because values can hold numbers or sub-key amounts.
            dt.Columns["end_time"].EXT_SetDataColumnTag(eDataType.DateTime, CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz);
            dt.Columns["value"].EXT_SetDataColumnTag(eDataType.String);

            if (results.Count == 0)
            {
                return dt;
            }

            foreach (var metric in nodes)
            {
                /*
                
                shared params
                -------------
                id 	string 	ID of the insight
                name	string	name of the insight
                period	string	period of the insight
                title	string	title of the insight
                description	string	description of the insight

                data params
                -----------
                values: the metric name of the insight
                value: the value of the metric

                */
                var id = metric["id"].InnerText;
                var name = metric["name"].InnerText;
                var period = metric["period"].InnerText;
                var description = metric["description"].InnerText;
                var title = metric["title"].InnerText;

                // Each values entry is a point in time; its end_time, when present, goes into the
                // end_time column, otherwise that column is empty.
                var values = metric.SafeSelectNodes("values");

                // The patcher is applied to name, sub_name and value text before they are stored.
                var jsonPatcher = Helpers.Json.DEFAULT_JSON_PATCHER;

                foreach (var e in values)
                {
                    var key = "";

                    if (e["end_time"] != null)
                    {
                        key = e["end_time"].InnerText;
                    }

                    if (e["value"] != null)
                    {
                        var valueElement = e["value"];
                        var items = valueElement.ChildNodes;

                        // A value whose first child is an element is an object: {"a":1,"b":2}
                        // gives two rows with sub_name a and b and values 1 and 2, while a plain
                        // value such as 5 gives one row with an empty sub_name.
                        if (items.Count >= 1 && items[0].NodeType == XmlNodeType.Element)
                        {
                            foreach (XmlNode it in items)
                            {
                                var itValue = it.InnerText;
                                itValue = jsonPatcher(itValue);
                                // XmlConvert.DecodeName restores key characters that had to be
                                // encoded to form a valid XML element name.
                                dt.Rows.Add(id, jsonPatcher(name), title, period, key, jsonPatcher(XmlConvert.DecodeName(it.Name)), itValue, description);
                            }
                        }
                        else
                        {
                            var itValue = valueElement.InnerText;
                            itValue = jsonPatcher(itValue);
                            dt.Rows.Add(id, jsonPatcher(name), title, period, key, "", itValue, description);
                        }
                    }
                    else
                    {
                        // A values entry without a value still produces a row, with empty sub_name
                        // and value.
                        dt.Rows.Add(id, jsonPatcher(name), title, period, key, "", "", description);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Integrated mode shares one throttler per hashed client ID with a fixed 200 interval;
        /// otherwise a positive calls-per-second value gives a throttler per hashed access token; 0
        /// gives no throttling.
        /// </summary>
        private ICallThrottler getCallThrottler(Inputs i)
        {
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                var throttleKey = "throttler-" + APIConnectorInterfaces.Helpers.Util.Sha1HashNotSecure(_clientId);
                return GetCallThrottler(throttleKey, 200);
            }
            else if (i.maxAPICallsPerSecond.HasValue && i.maxAPICallsPerSecond > 0)
            {
                int msFromMaxApiCallPerSec = Throttling.MsFromMaxCallsPerSecond(i.maxAPICallsPerSecond.Value);
                string throttleKey = "throttler-" + Security.Hash(i.accessToken);
                return GetCallThrottler(throttleKey, msFromMaxApiCallPerSec);
            }

            return NoThrottler.DEFAULT;
        }

        /// <summary>
        /// Metrics starting with page_ or post_ need a page access token; for posts the ID has the
        /// form {page-id}_{post-id}, so "111_222" gives page "111". All other metrics use the user
        /// token unchanged.
        /// </summary>
        private string GetAccessToken(string accessToken, string objectId, string metric, string tableName)
        {
            if (metric != null && (metric.StartsWith("page_") || metric.StartsWith("post_")))
            {
                if (metric.StartsWith("post_"))
                {
                    objectId = objectId.Split('_')[0];
                }

                return _pageAccessTokenCache.GetPageAccessToken(accessToken, objectId, tableName);
            }

            return accessToken;
        }

        /// <summary>
        /// Returns the JSON for one metric and date chunk, reading it from the cache when possible;
        /// on a miss it builds the URL, waits on the throttler, resolves the token and calls the
        /// API, then saves results for ranges that ended more than a week ago.
        /// </summary>
        private string getInsightsEx(
            bool isAppInsights,
            string objectId, Inputs i, string metric,
            System.DateTime start, System.DateTime end, RequestPackage r,
            Func<string> getAccessToken)
        {
            // Object ID, metric and period are all required, since each is part of both the URL
            // and the cache key.
            if (string.IsNullOrEmpty(objectId))
                throw new ArgumentNullException("objectId");

            if (string.IsNullOrEmpty(metric))
                throw new ArgumentNullException("metric");

            if (string.IsNullOrEmpty(i.period))
                throw new ArgumentNullException("period");

            // With object "123", metric "page_views" and period "day", the key starts
            // "2_123_page_views_day"; sorted breakdowns are appended joined by "-" with no
            // separator before them, then "_" and the since and until dates.
            var cacheKey = CACHE_VERSION + "_" + objectId + "_" + metric + "_" + i.period;

            if (isAppInsights && !string.IsNullOrEmpty(i.appInsightsBreakdowns))
            {
                cacheKey += string.Join("-", i.appInsightsBreakdowns.EXT_SplitCSVAndTrim());
            }

            cacheKey += "_" + start.EXT_FBDate() + "-" + end.EXT_FBDate();

            string cachedResult = Cache.GetFromCache(cacheKey);

            if (string.IsNullOrEmpty(cachedResult))
            {
                var operation = "/app_insights/";

                if (isAppInsights == false)
                    operation = "/insights/";

                // Page and post metrics use the insights edge and app metrics the app_insights
                // edge, giving for example
                // root/123/insights/page_views?period=day&since=...&until=...
                var url = ROOT_URL_WITH_TRAILING_SLASH + objectId + operation + metric;

                if (!string.IsNullOrEmpty(i.period))
                {
                    url += "?period=" + i.period + "&";
                }
                else
                {
                    url += "?";
                }

                url += "since=" + start.EXT_FBDate() + "&until=" + end.EXT_FBDate();

                // Breakdowns are only sent for app insights, matching the cache key, which only
                // includes them in the same case.
                if (isAppInsights && !string.IsNullOrEmpty(i.appInsightsBreakdowns))
                {
                    url += "&" + AppInsightsHelper.ConvertCSVOfBreakDownsToUrlParams(i.appInsightsBreakdowns);
                }

                var trackingInfo = TrackingInfo.Table(r.TableName);

                // The wait happens only on a cache miss, so cached chunks are never delayed by
                // throttling.
                getCallThrottler(i).Wait();

                // The token is resolved after the wait and only when a request is made, so page
                // token lookups are skipped for cached chunks.
                var accessToken = getAccessToken();

                cachedResult = _oauth2APIHelper.RequestWithAccessToken(eHTTPMethod.GET, url, accessToken, trackingInfo).ReadString();
                // Removes a question mark that directly follows a comma and an opening quote in
                // the response text before it is parsed or cached.
                cachedResult = cachedResult.Replace(",\"?", ",\"");
                // Recent ranges are not cached because their figures can still change, and an
                // empty data array is not cached so the next request asks the API again.
                if (end < DateTime.Today.AddDays(-7) && cachedResult.Trim() != "{\"data\":[]}")
                {
                    // cache the resutls only until 7 days before today
                    Cache.SaveToCache(cacheKey, cachedResult);
                }
            }

            return cachedResult;
        }

        /// <summary>
        /// Runs one request per date chunk for an app metric, writes unique data nodes as a
        /// flattened table, and fails if no rows were written in total; the _AsXml form writes the
        /// raw XML of the first chunk and stops.
        /// </summary>
        private void processAppInsightsTable(Inputs i, RequestPackage r)
        {
            DateTime startDate = i.startDate.Value;
            DateTime endDate = i.endDate.Value;

            // The metric name is the table name without the _AsXml suffix.
            var metric = r.TableName.Replace("_AsXml", ""); //table name could be appended with "_AsXml"

            // Passed to getInsightsEx so a token is only resolved when a chunk is not in the
            // cache.
            Func<string> getAccessToken = () => GetAccessToken(i.accessToken, i.idToUse, metric, r.TableName);

            // A Facebook bug means setting a date range of exactly 30 days with a non day period will likely lead to no results.
            // e.g. 01-Feb - 02-Mar. So we'll split into seperate API calls for up to 30 days at a time.
            var dates = Helpers.GetDateRanges(startDate, endDate, 30);
            int totalDateRanges = 0;
            int rowCount = 0;
            // Data nodes already written from an earlier chunk are dropped, so overlapping chunk
            // results do not produce duplicate rows.
            IDuplicateXmlNodeTracker nodeTracker = new DuplicateXmlNodeTracker();


            foreach (var dt in dates)
            {
                // Cancellation stops requesting further chunks; rows already written stay written.
                if (r.Progress.Cancelled)
                {
                    break;
                }

                DateTime dtStart = dt.Item1;
                DateTime dtEnd = dt.Item2.AddDays(1); // on the API side End date is exclusive, so we need to add 1 day so the real end date in the range gets included
                string dateRange = dtStart.EXT_FBDate() + " to " + dtEnd.EXT_FBDate();

                try
                {
                    string results = getInsightsEx(true, i.idToUse, i, metric, dtStart, dtEnd, r, getAccessToken); // i.idToUse is used for ApplicationID in this case

                    totalDateRanges++;
                    r.Progress.Set(dates.Count, totalDateRanges, string.Format("Processed {0} of {1} items.", totalDateRanges, dates.Count));

                    var transform = DataHelper.ConvertJsonToXml(results);

                    // The raw XML form writes only the first chunk's result and returns before the
                    // zero-row check below.
                    if (r.TableName.EndsWith("_AsXml"))
                    {
                        r.WriteRawXml(transform.OuterXml);
                        return;
                    }

                    var dataNodes = transform.SafeSelectNodes("/DATA/data");
                    var uniqueDataNodes = nodeTracker.GetUniques(dataNodes);

                    // An empty chunk, or one whose nodes were all seen before, is skipped; only
                    // the overall total decides whether the request fails.
                    if (uniqueDataNodes.Count == 0)
                    {
                        continue;   // This isn't worth getting annoyed about and is likely the same date ranges so sometimes the second request will work
                    }

                    using (var dt2 = DataHelper.FlattenToDataTable(uniqueDataNodes))
                    {
                        // App insights rows carry their timestamp in a time column, tagged as a
                        // date-time with a timezone format.
                        dt2.Columns["time"].EXT_SetDataColumnTag(eDataType.DateTime, CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz);

                        r.Write(dt2);
                        rowCount += uniqueDataNodes.Count;
                    }
                }
                catch (APIConnectorException)
                {
                    // Connector exceptions are rethrown as they are so their message is not
                    // wrapped a second time.
                    throw;
                }
                catch (Exception ex)
                {
                    // Other failures are wrapped with the metric, the requested range and the
                    // chunk range, plus the API response body when one can be found.
                    var details = WebExceptionDetails.FindAndParseWebException(ex);

                    string body = "";

                    if (details != null)
                    {
                        body = details.ResponseBody;
                    }

                    string err = "There was an error retrieving " + metric + " insights for " + startDate.EXT_FBDate() + " to " + endDate.EXT_FBDate() + " (range for current API request is " + dateRange + ").";

                    if (!string.IsNullOrEmpty(body))
                    {
                        err += body;
                    }

                    throw new APIConnectorException(err, this);
                }
            }

            // Raised only after all chunks ran without any unique data node being written.
            if (rowCount == 0)
            {
                throw new APIConnectorException("No rows returned.", this);
            }
        }

        /// <summary>
        /// Same chunking, caching and duplicate removal as the app insights path, but rows are
        /// built by getInsightsDaily; a chunk with no data writes an empty table with the insights
        /// columns, and no zero-row error is raised here.
        /// </summary>
        private void processNonAppInsightsTable(Inputs i, string metric, RequestPackage r)
        {
            DateTime startDate = i.startDate.Value;
            DateTime endDate = i.endDate.Value;

            // Uses the same resolver as the app path, so page_ and post_ metrics get a page access
            // token.
            Func<string> getAccessToken = () => GetAccessToken(i.accessToken, i.idToUse, metric, r.TableName);

            // A Facebook bug means setting a date range of exactly 30 days with a non day period will likely lead to no results.
            // e.g. 01-Feb - 02-Mar. So we'll split into seperate API calls for up to 30 days at a time.
            var dates = Helpers.GetDateRanges(startDate, endDate, 30);
            int totalDateRanges = 0;
            int rowCount = 0;
            IDuplicateXmlNodeTracker nodeTracker = new DuplicateXmlNodeTracker();

            foreach (var dt in dates)
            {
                if (r.Progress.Cancelled)
                {
                    // Cancellation returns at once, skipping any remaining chunks.
                    return;
                }

                DateTime dtStart = dt.Item1;
                DateTime dtEnd = dt.Item2.AddDays(1); // on the API side End date is exclusive, so we need to add 1 day so the real end date in the range gets included
                string dateRange = dtStart.EXT_FBDate() + " to " + dtEnd.EXT_FBDate();

                try
                {
                    string results = getInsightsEx(false, i.idToUse, i, metric, dtStart, dtEnd, r, getAccessToken); // i.idToUse is used for page, post or object id in this case

                    totalDateRanges++;
                    r.Progress.Set(dates.Count, totalDateRanges, string.Format("Processed {0} of {1} items.", totalDateRanges, dates.Count));


                    var transform = DataHelper.ConvertJsonToXml(results);
                    var dataNodes = transform.SafeSelectNodes("/DATA/data");

                    var uniqueDataNodes = nodeTracker.GetUniques(dataNodes);

                    // getInsightsDaily receives only nodes not written by earlier chunks, so the
                    // row count added here counts data nodes, not rows.
                    using (var dt2 = getInsightsDaily(uniqueDataNodes))
                    {
                        r.Write(dt2);
                        rowCount += uniqueDataNodes.Count;
                    }
                }
                catch (APIConnectorException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var details = WebExceptionDetails.FindAndParseWebException(ex);

                    string body = "";

                    if (details != null)
                    {
                        body = details.ResponseBody;
                    }

                    string err = "There was an error retrieving " + metric + " insights for " + startDate.EXT_FBDate() + " to " + endDate.EXT_FBDate() + " (range for current API request is " + dateRange + ").";

                    if (!string.IsNullOrEmpty(body))
                    {
                        err += body;
                    }

                    throw new APIConnectorException(err, this);
                }
            }
        }

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return UsefulLink.Single("https://www.facebook.com/settings?tab=applications");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return new List<UsefulLink> {
                new UsefulLink ("Facebook Insights Metrics Docs", "https://developers.facebook.com/docs/graph-api/reference/"+API_VERSION+"/insights"),
                new UsefulLink ("Facebook App Insights Metrics Docs", "https://developers.facebook.com/docs/graph-api/reference/"+API_VERSION+"/application/app_insights")
            };
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("API Change Log", "https://developers.facebook.com/docs/apps/changelog");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return new List<UsefulLink>
            {
                new UsefulLink ("API Status", "https://developers.facebook.com/status/"),
                new UsefulLink ("API Issues", "https://developers.facebook.com/status/issues/")
            };
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Facebook Platform Policy", "https://developers.facebook.com/policy/");
        }

        /// <summary>
        /// Lists the OAuth URLs of the chosen implementation without duplicates, plus the versioned
        /// Graph root if it is not already present; it relies on PopulateTableSet having set
        /// _oauth2.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            return new SimpleRequiredPermissionsList(_oauth2.GetOAuthUrls().Distinct().ToArray())
                .AddIfNotPresent("https://graph.facebook.com/" + API_VERSION);
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Free;
        }

        /// <summary>
        /// Answers the host's GetItemsByProperty command for the Page ID parameter with a
        /// collection of page ID to display name, built from the encrypted token in the connection
        /// properties; every other command returns null.
        /// </summary>
        public object RunCommand(string qwcCommandID, NameValueCollection connectionProperties, string qwcCommandData)
        {
            // The command data must end with an underscore followed by the Page ID parameter key;
            // other dropdown requests fall through to null.
            if (qwcCommandID == "GetItemsByProperty" && qwcCommandData.EndsWith("_" + pPageId.Key))
            {
                var encryptedAccessToken = connectionProperties[WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN];

                var accounts = getFacebookPagesForUser(encryptedAccessToken);

                var items = new NameValueCollection();

                foreach (var acc in accounts)
                {
                    // Error and missing-credentials entries from getFacebookPagesForUser are
                    // passed through like ordinary pages.
                    items.Add(acc.Value, acc.FriendlyName);
                }

                return items;
            }

            return null;
        }

        public override string LefAttributeName
        {
            get
            {
                return "FACEBOOKINSIGHTS";
            }
        }

        #endregion
    }
}
