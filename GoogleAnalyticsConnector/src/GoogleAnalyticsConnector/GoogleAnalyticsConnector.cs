/*
 * Exposes Google Analytics reporting and management data as named tables. PopulateTableSet must
 * run before anything else, because it creates the OAuth2 helper, the quota user, the call
 * throttler and the retry strategy that every request uses. It also wires up parameter validation,
 * the lazy dropdown loaders and the table definitions. onRequestTable copies validated parameter
 * values into an Inputs snapshot, builds a URL for the requested table and hands it to a process
 * helper. Each helper pulls pages lazily through EnumeratePagedAPIResponse, converts the JSON to
 * XML and writes DataTables to the request. CreateReport instead loops over POSTs to the v4
 * batchGet endpoint, driven by page tokens.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace GoogleAnalyticsConnector //Must match the name of the dll without the .dll
{
    /// <summary>
    /// Connector that serves every table through onRequestTable and also answers one host command
    /// through RunCommand, which reuses the same web profile lookup as the dropdowns.
    /// </summary>
    public class GoogleAnalyticsConnector : APIConnectorBase, ICanRunCommand
    {
        /// <summary>
        /// Plain holder for one request's parameter values. It is filled inside the
        /// ValidateAndUpdateParameterCurrentValuesThreadSafe callback, so URL building later reads
        /// this copy rather than the shared parameter objects.
        /// </summary>
        public class Inputs
        {
            public string refresh_token;
            public string feed;
            /// <summary>
            /// Prefixed with "?" when non-empty, so the RealtimeData URL can be formed as
            /// /data/realtime plus this value, followed by "&amp;" and the quota user.
            /// </summary>
            public string realtimeQuery;
            /// <summary>
            /// Profile id used only in the unsampled report URLs; the DataFromTemplateQuery table
            /// reads profileId instead.
            /// </summary>
            public string profileIdDefaultsToAll;
            public string profileId;
            public string prebuiltQuery;
            public string mcfIDs;
            public string mcfDims;
            /// <summary>
            /// Multi-channel funnel metrics, inserted unencoded into the data/mcf URL by
            /// calculateMcfDataUrl.
            /// </summary>
            public string pmcfMets;
            public string pMCFFilters;
            public string webPropertyID;
            public string accountID;
            /// <summary>
            /// Request body sent as-is in the POST for UnsampledReportsInsert.
            /// </summary>
            public string unsampledReportJSON;
            public string unsampledReportID;
            public string dimension;
            public string customDimension;
            public string metric;
            public string customMetric;
            public string viewId;
            /// <summary>
            /// Copied from pMetricExpression, but buildJSON never reads it, so it has no effect on
            /// the v4 request.
            /// </summary>
            public string metricExpression;
            public string segments;
            /// <summary>
            /// Either a trailing keyword or an explicit ddMMyyyy-ddMMyyyy range; getDates resolves
            /// it into yyyy-MM-dd start and end dates.
            /// </summary>
            public string timePeriod;
            public string sampling;
            /// <summary>
            /// Null-able dates. ToGoogleDate throws when given null, so the MCF URL builder needs
            /// both set, while DataFromTemplateQuery appends each one only when present.
            /// </summary>
            internal DateTime? startDate;
            internal DateTime? endDate;
        }
        public GoogleAnalyticsConnector() { }

        #region Abstract Method Implementation

        /// <summary>
        /// Created in PopulateTableSet from the host user id. GetWithParam yields a query-string
        /// fragment that is appended with "&amp;" or "?" to every request URL, including each
        /// followed nextLink.
        /// </summary>
        private QuotaUser _quotaUser = null;
        /// <summary>
        /// Base for relative management and metadata paths. EnumeratePagedAPIResponse prefixes it
        /// to any URL that does not already start with it.
        /// </summary>
        private const string API_ROOT = "https://www.googleapis.com/analytics/v3";
        private const string API_ROOT_V4 = "https://analyticsreporting.googleapis.com/v4";
        /// <summary>
        /// Legacy feed root. FixFeed rewrites it to NEW_FEED_ROOT, so a pasted legacy URI still
        /// reaches the current data/ga endpoint.
        /// </summary>
        private const string OLD_FEED_ROOT = "https://www.google.com/analytics/feeds/data";
        /// <summary>
        /// Target root for all query-URI data requests; FixFeed guarantees a non-empty feed starts
        /// with it.
        /// </summary>
        private const string NEW_FEED_ROOT = "https://www.googleapis.com/analytics/v3/data/ga";
        /// <summary>
        /// Day-month-year with no separators, used both to build the time period dropdown values
        /// and to parse a custom range back in getDates.
        /// </summary>
        private const string FORMAT = "ddMMyyyy";
        /// <summary>
        /// Dropdown values for pSampling. The chosen value is copied unchanged into the
        /// samplingLevel field of the v4 request body.
        /// </summary>
        readonly string[] samplingLevel = { "SMALL", "LARGE", "DEFAULT" };
        
        #region Parameters

        /// <summary>
        /// Accepts either just the query part or a full URI; the validation rule added in
        /// PopulateTableSet enforces which full URIs are allowed and that an ids=ga:NNN term
        /// exists.
        /// </summary>
        ParameterSimple pFeed = new ParameterSimple("feed")
        {
            Label = "Query URI",
            Notes = "Note that you only need to enter the part after the ?. See also table note about samplingLevel parameter.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };

        /// <summary>
        /// The MCF URL builder accepts a bare number or one already prefixed with "ga:" and adds
        /// the prefix only when it is missing.
        /// </summary>
        ParameterSimple pMCFIDs = new ParameterSimple("mcfIDs")
        {
            Label = "Web Profile ID",
            Notes = "e.g. 12345678. You can take this from the id column of the WebProfiles table.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };

        ParameterSimple pMCFMetrics = new ParameterSimple("mcfMetrics")
        {
            Label = "Metrics",
            Notes = "e.g. mcf:totalConversions,mcf:totalConversionValue. Can specify a comma separated list of up to 10 metrics.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };

        ParameterSimple pMCFDimensions = new ParameterSimple("mcfDimensions")
        {
            Label = "Dimensions",
            Notes = "e.g. mcf:source,mcf:keyword. Can specify a comma separated list of up to 7 dimensions.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };

        ParameterSimple pMCFFilters = new ParameterSimple("mcfFilters")
        {
            Label = "Filters",
            Notes = "e.g. mcf:source==google",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };

        /// <summary>
        /// A leading "?" is optional because onRequestTable adds one when it is absent.
        /// </summary>
        ParameterSimple pRealtimeQuery = new ParameterSimple("realtimeQuery")
        {
            Label = "Realtime Query",
            Notes = "e.g. ids=ga:25403314&dimensions=rt:userType&metrics=rt:activeUsers",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };
        /// <summary>
        /// Start and end dates are date-typed parameters; pEndDate carries a ValidateStartDate rule
        /// that ties it to this one.
        /// </summary>
        ParameterSimple pStartDate = new ParameterSimple("startDate")
        {
            Label = "Start Date",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.Date
        };
        ParameterSimple pEndDate = new ParameterSimple("endDate")
        {
            Label = "End Date",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.Date
        };
        /// <summary>
        /// Shares the key "profileId" with pProfileId but is a separate object. It is required by
        /// the unsampled report tables, and its value is also included in additional URL
        /// parameters. It gets the same digits-only rule and the same dynamic dropdown as
        /// pProfileId.
        /// </summary>
        ParameterSimple pProfileIdDefaultsToAll = new ParameterSimple("profileId", "profileIdDefaultsToAll")
        {
            Label = "Profile ID",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String,
            AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.IncludeParameterValue,
            UiType = eParameterExUIType.Dropdown,
            PossibleValueSource = ParameterSimple.ePossibleValueSource.Dynamic
        };

        /// <summary>
        /// Profile id for DataFromTemplateQuery. It is placed into the ids=ga%3a... term of the
        /// data/ga URL and restricted to digits by a regex rule.
        /// </summary>
        ParameterSimple pProfileId = new ParameterSimple("profileId")
        {
            Label = "Profile ID",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String,
            UiType = eParameterExUIType.Dropdown,
            PossibleValueSource = ParameterSimple.ePossibleValueSource.Dynamic
        };

        /// <summary>
        /// Dropdown whose values are the Url strings of the GATemplateFeeds entries. The selected
        /// value is appended raw to the data/ga query string after max-results.
        /// </summary>
        ParameterSimple pPrebuiltQuery = new ParameterSimple("prebuiltQuery")
        {
            Label = "Query",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String,
            UiType = eParameterExUIType.Dropdown
        };

        ParameterSimple pWebPropertyID = new ParameterSimple("webPropertyID")
        {
            Label = "Web Property ID",
            Notes = "You can get this from the id column of the WebProperties table.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };
        ParameterSimple pAccountID = new ParameterSimple("accountID")
        {
            Label = "Account ID",
            Notes = "You can get this from the id column of the Accounts table.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };

        /// <summary>
        /// Long JSON input edited in a code editor. Its Notes text is replaced in PopulateTableSet
        /// depending on the host mode.
        /// </summary>
        ParameterSimple pUnsampledReportJSON = new ParameterSimple("unsampledReportJSON")
        {
            Label = "Unsampled Report Request (JSON)",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.LongString,
            UiType = eParameterExUIType.CodeMirror,
            InputHeight = 400
        };
        
        ParameterSimple pUnsampledReportID = new ParameterSimple("unsampledReportID")
        {
            Label = "Unsampled Report ID",
            Notes = "You can get this from the UnsampledReportInsert or UnsampledReportsList tables.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };

        /// <summary>
        /// Multiselect whose value buildJSON splits on commas into metric expressions; custom
        /// metrics are appended after these.
        /// </summary>
        ParameterSimple pMetrics = new ParameterSimple("Metrics")
        {
            Label = "Metrics",
            Notes = "List up to 10 metrics.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String,
            UiType = eParameterExUIType.Multiselect
        };
        ParameterSimple pCustomMetrics = new ParameterSimple("CustomMetrics")
        {
            Label = "Custom metrics",
            Notes = "A comma-separated list of custom metrics, e.g ga:metric1,ga:metric2. These can be found in CustomMetrics table.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };
        /// <summary>
        /// Multiselect whose value buildJSON splits on commas into dimension names; custom
        /// dimensions follow and ga:segment is added when segments are chosen.
        /// </summary>
        ParameterSimple pDimensions = new ParameterSimple("Dimensions")
        {
            Label = "Dimensions",
            Notes = "List up to 7 dimensions.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String,
            UiType = eParameterExUIType.Multiselect
        };
        ParameterSimple pCustomDimensions = new ParameterSimple("CustomDimensions")
        {
            Label = "Custom dimensions",
            Notes = "A comma-separated list of custom dimensions, e.g ga:dimensions1,ga:customVarName1. These can be found in CustomDimensions table.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };
        /// <summary>
        /// Required by CreateReport and sent as viewId in the v4 request. Its dropdown is filled
        /// from the same web profile list as the profile id parameters.
        /// </summary>
        ParameterSimple pViewId = new ParameterSimple("ViewId")
        {
            Label = "View",
            Notes = "",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String,
            UiType = eParameterExUIType.Dropdown
        };
        ParameterSimple pMetricExpression = new ParameterSimple("MetricExpression")
        {
            Label = "Metric Expression",
            Notes = "Add the metric expression and the friendly name, format example: ga:newUser/ga:Users, Precentage of new users",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };
        /// <summary>
        /// Comma-separated segment ids that buildJSON turns into segmentId objects. Its dropdown
        /// comes from getSegments.
        /// </summary>
        ParameterSimple pSegments = new ParameterSimple("Segments")
        {
            Label = "Segments",
            Notes = "Add this to request a subset of your Analytics data.",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String,
            UiType = eParameterExUIType.Multiselect
        };
        /// <summary>
        /// Its UI type, notes and possible values are all set in PopulateTableSet, because they
        /// depend on the host mode and on today's date.
        /// </summary>
        ParameterSimple pTimePeriod = new ParameterSimple("TimePeriod")
        {
            Label = "Time Period",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String
        };
        /// <summary>
        /// Defaults to DEFAULT in both the stored value and the initial UI value, so buildJSON
        /// normally sends a samplingLevel.
        /// </summary>
        ParameterSimple pSampling = new ParameterSimple("Sampling")
        {
            Label = "Sampling",
            Notes = "Use this parameter to set the sampling level (i.e. the number of sessions used to calculate the result).",
            ParameterMode = eInputParameterMode.Optional,
            Type = eInputParameterType.String,
            UiType = eParameterExUIType.Dropdown,
            DefaultValue = "DEFAULT",
            InitialUIValue = "DEFAULT"
        };
        /// <summary>
        /// Performs every authenticated request. Its ConfigureRequest event and its retry strategy
        /// are attached once in PopulateTableSet.
        /// </summary>
        private IOAuth2WithRefreshTokenAPIHelper _oauth2APIHelper = null;
        /// <summary>
        /// Wraps the OAuth2 implementation. onRequestTable reads its refresh_token, and it is a
        /// required parameter on every table definition.
        /// </summary>
        ParameterOAuth2Token pOAuth2 = null;
        private GoogleOAuth2Implementation _oauth2Implementation = null;
        #endregion
        /// <summary>
        /// Shared per client id through CreateCallThrottler. Wait is called before each GET and
        /// POST to stay under the configured call rate.
        /// </summary>
        private ICallThrottler _callThrottler;
        /// <summary>
        /// Also used in the not-authenticated balloon and in the missing refresh token exception
        /// text.
        /// </summary>
        public override string Name
        {
            get
            {
                return "Garvovex Google Analytics Connector";
            }
        }

        public override string HelpUrl
        {
            get
            {
                return ConvertHelpIdToURL("helpid:Google_analytics_connector");
            }
        }
        public override string APIVersion
        {
            get
            {
                return @"v3, v4";
            }
        }

        /// <summary>
        /// Order matters here. The OAuth2 implementation must exist before pOAuth2 and the API
        /// helper are built from it. The throttler is keyed on the same client id. Only then are
        /// validation rules, dropdown sources and table definitions attached.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            _quotaUser = new QuotaUser("quotaUser", HostServices.Environment.UserID, 40);
            string clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            string redirectUrl = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);
            // Requests read-only analytics access plus email and profile scopes, using the client
            // credentials stored for this connector.
            _oauth2Implementation = new GoogleOAuth2Implementation(clientId, clientSecret, redirectUrl, "email profile https://www.googleapis.com/auth/analytics.readonly", HostServices.APICallTracker, true);
            _callThrottler = CreateCallThrottler(clientId);
            pOAuth2 = new ParameterOAuth2Token(_oauth2Implementation);
            _oauth2APIHelper = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
            // Routes every request through _httpOAuth2_ConfigureRequest, so JSON POST bodies get
            // the right content type, and installs the rate-limit-aware retry strategy.
            _oauth2APIHelper.ConfigureRequest += _httpOAuth2_ConfigureRequest;
            _oauth2APIHelper.UnderlyingHttpHelper.SetRetryStrategy(getGoogleRetryStrategy);

            // The rule trims the input and rejects a full URI that starts with neither feed root.
            // It then normalises the feed with FixFeed and requires an ids=ga:NNN term. For
            // example, "ids=ga:123&metrics=ga:users" is query-only, becomes
            // NEW_FEED_ROOT?ids=ga:123&..., and passes. Any APIConnectorException raised inside is
            // rethrown as an invalid-parameter error tied to the feed key.
            pFeed.AddValidationRule(new CustomValidationRule((string feed) =>
               {
                try
                {
                    if (!string.IsNullOrEmpty(feed))
                    {
                        feed = feed.Trim();
                        if (!IsQueryOnly(feed))
                        {
                            if (!(feed.StartsWith(OLD_FEED_ROOT) || feed.StartsWith(NEW_FEED_ROOT)))
                            {
                                throw new APIConnectorInvalidParameterException(
                                    "If you specify a full URI it must be a valid Google Analytics feed URI. Try entering only the part after the ?.", pFeed.Key, this);
                            }
                        }
                    }
                    ErrorIfProfileIdNotInUrl(FixFeed(feed));
                }
                catch (APIConnectorException ex)
                {
                    throw new APIConnectorInvalidParameterException(ex.Message, null, pFeed.Key, this);
                }
               }, "If not relative, must start with whitelisted path."));

            // Ties the end date to the start date through ValidateStartDate, so the pair is
            // checked together.
            pEndDate.AddValidationRule(new ValidateStartDate(pStartDate));

            // Help text containing a clickable link; the block below replaces it with plain text
            // when IsRunningIntegratedInSense is true.
            string unsampledReportHelpText =
   "You should supply a " +
   buildLink(
       "https://developers.google.com/analytics/devguides/config/mgmt/v3/mgmtReference/management/unsampledReports#resource",
       "management.unsampledReport", true) + " JSON object."; //Don't want open in same tab if not in Sense!
            pUnsampledReportJSON.Notes = unsampledReportHelpText;

            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                //Show simple text in case hyperlinks open a browser inside Sense...
                pUnsampledReportJSON.Notes = "You should supply a management.unsampledReport JSON object. [https://developers.google.com/analytics/devguides/config/mgmt/v3/mgmtReference/management/unsampledReports#resource]";
            }

            //-------------------Dropdown Lists---------------

            //Profile Ids
            pProfileIdDefaultsToAll.AddValidationRule(new RegexValidationRule(@"^[0-9]+$", $"The {pProfileIdDefaultsToAll.Label} should only contain numbers"));
            // The digits-only regex rule comes first, then a rule that triggers dropdown
            // population for this parameter.
            pProfileIdDefaultsToAll.AddValidationRule(new PopulateDropdownValidationRule());


            // Same two rules as pProfileIdDefaultsToAll, because both parameters share the web
            // profile list.
            pProfileId.AddValidationRule(new RegexValidationRule(@"^[0-9]+$", $"{pProfileId.Label} should only contain numbers"));
            pProfileId.AddValidationRule(new PopulateDropdownValidationRule());

            //Views dropdown
            if (!HostServices.Environment.IsRunningIntegratedInSense)
            {
                // The views dropdown is only populated when IsRunningIntegratedInSense is false,
                // which matches the block below where the loader delegates are assigned.
                pViewId.AddValidationRule(new PopulateDropdownValidationRule());
            }

            //Time period dropdown
            pTimePeriod.UiType = !HostServices.Environment.IsRunningIntegratedInSense ? eParameterExUIType.Dropship : eParameterExUIType.Dropdown;
            // The custom DDMMYYYY-DDMMYYYY range is only advertised outside integrated mode.
            // getDates still parses such a range in either mode.
            pTimePeriod.Notes = !HostServices.Environment.IsRunningIntegratedInSense
                ? "With the \".... back\" options, you can adjust your script to match the specific date range you require or\r\n                  enter a custom date range in the format DDMMYYYY-DDMMYYYY e.g 01012020-01032020"
                : "With the \".... back\" options, you can adjust your script to match the specific date range you require.";
            // The fixed ranges are computed once, when the table set is populated, and all end
            // yesterday. One Week back runs from today minus 7 to today minus 1, which is seven
            // days. Month and year ranges subtract from yesterday, so each covers a whole period
            // ending yesterday. The trailing keywords are resolved later, at request time, by
            // getDates.
            DateTime today = DateTime.Today;
            pTimePeriod.SetPossibleValues(new PossibleParameterValue[]
            {
                new PossibleParameterValue(today.AddDays(-7).EXT_ToStringInvariant(FORMAT) + "-" + today.AddDays(-1).EXT_ToStringInvariant(FORMAT), "One Week back"),
                new PossibleParameterValue(today.AddDays(-1).AddMonths(-1).EXT_ToStringInvariant(FORMAT) + "-" + today.AddDays(-1).EXT_ToStringInvariant(FORMAT), "One Month back"),
                new PossibleParameterValue(today.AddDays(-1).AddYears(-1).EXT_ToStringInvariant(FORMAT) + "-" + today.AddDays(-1).EXT_ToStringInvariant(FORMAT), "One Year back"),
                new PossibleParameterValue(today.AddDays(-1).AddYears(-2).EXT_ToStringInvariant(FORMAT) + "-" + today.AddDays(-1).EXT_ToStringInvariant(FORMAT), "Two Year back"),
                new PossibleParameterValue("trailingweek", "Trailing Week"),
                new PossibleParameterValue("trailingmonth", "Trailing Month"),
                new PossibleParameterValue("trailingyear", "Trailing Year")
            });

            pSampling.SetPossibleValues(samplingLevel);

            // The encrypted refresh token is read once here, and the lambdas below capture it. A
            // missing token makes each loader show the missing-credentials entry instead of
            // calling the API.
            if (!HostServices.Environment.IsRunningIntegratedInSense)
            {
                //This is too complex to support to Sense right now
                string encryptedRefreshToken = Settings.GetSetting(APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN, "").ToString();

                // One loader feeds all three profile-style dropdowns, so they always show the same
                // list, which comes from populateWebProfiles.
                Action profileIdPull = () =>
               {
                if (!string.IsNullOrEmpty(encryptedRefreshToken))
                {
                    populateWebProfiles(encryptedRefreshToken);
                }
                else
                {
                    var notCredentialsDropDown = GetMissingCredentialsDropdown();
                    pProfileIdDefaultsToAll.SetPossibleValues(notCredentialsDropDown);
                    pProfileId.SetPossibleValues(notCredentialsDropDown);
                    pViewId.SetPossibleValues(notCredentialsDropDown);
                }
               };

                Action segmentPull = () =>
               {
                if (!string.IsNullOrEmpty(encryptedRefreshToken))
                {
                    getSegments(encryptedRefreshToken);
                }
                else
                {
                    var notCredentialsDropDown = GetMissingCredentialsDropdown();
                    pSegments.SetPossibleValues(notCredentialsDropDown);
                }
               };

                // The metadata column list is fetched through a static cache, so dimensions and
                // metrics share one download; each call filters it by type.
                Action getDimensions = () => { getMetricOrDimension("DIMENSION"); };
                Action getMetrics = () => { getMetricOrDimension("METRIC"); };

                // Assigning these delegates defers the API calls until the host actually asks for
                // the dropdown values.
                pProfileIdDefaultsToAll.PopulatePossibleValues = profileIdPull;
                pProfileId.PopulatePossibleValues = profileIdPull;
                pViewId.PopulatePossibleValues = profileIdPull;
                pDimensions.PopulatePossibleValues = getDimensions;
                pMetrics.PopulatePossibleValues = getMetrics;
                pSegments.PopulatePossibleValues = segmentPull;
            }

            // Each template feed contributes its Url as the value and its Name as the label.
            pPrebuiltQuery.SetPossibleValues
                (GATemplateFeeds.Feeds.Select(x => new PossibleParameterValue(x.Url, x.Name))
                .ToArray());

            // Connection-check table, whose notes list the revoke URLs from
            // GetRevokeAccessUrlList.
            ts.AddTableDefinition(new GoogleTable("CanAuthenticate")).SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable)
                .AsRequired(pOAuth2)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            // The v4 report table. View is required; every other report input is optional and is
            // dropped from the JSON when empty.
            ts.AddTableDefinition(new GoogleTable("CreateReport"))
                .AsRequired(pOAuth2, pViewId)
                .AsOptional(pTimePeriod, pDimensions, pCustomDimensions, pMetrics, pCustomMetrics, pSegments, pSampling)
                .SetTags("Create Reports")
                .SetNotes("Select dimensions, metrics and segments to create your own report for a web profile during a specific time period.");

            //----------------------------------------
            //-- Data From Query URI
            //----------------------------------------
            ts.AddTableDefinition(
                new GoogleTable("DataFromQueryURI")
                {
                    UrlTemplate = ""
                })
                .SetNotes("You should build and test your query <a target='_blank' href='http://ga-dev-tools.appspot.com/explorer/'>here</a> and then copy the Query URI into the input for this table.<br /><br />" +
                        "Note that you only need to enter the part from the ? onwards.")
                .AsRequired(pOAuth2, pFeed);


            // Uses the same feed as DataFromQueryURI but forces max-results=1, because only the
            // summary fields are read.
            ts.AddTableDefinition(
                new GoogleTable("DataFromQueryURIQueryInfo")
                {
                    UrlTemplate = ""
                })
                .SetNotes(
                "Returns information about the specified query (to the DataFromQueryURI table). This can be particularly useful to check whether the data coming back is <a target='_blank' href='https://developers.google.com/analytics/resources/concepts/gaConceptsSampling'>sampled</a>.")
                .AsRequired(pOAuth2, pFeed);

            // The prebuilt query and the profile id are required; the dates are added to the URL
            // only when supplied.
            ts.AddTableDefinition(
                new GoogleTable("DataFromTemplateQuery")
                {
                    UrlTemplate = ""
                })
                .SetNotes("Allows you to select from a number of common prebuilt queries.<br /><br />Note that these are taken mainly from <a href='https://developers.google.com/analytics/devguides/reporting/core/v3/common-queries' target='_blank'>this page</a>.")
                .AsRequired(pOAuth2, pProfileId, pPrebuiltQuery, pStartDate, pEndDate);

            // MCF tables require ids, metrics and both dates, because calculateMcfDataUrl always
            // formats both dates through ToGoogleDate.
            ts.AddTableDefinition(
                new GoogleTable("MCFData") { })
                .SetNotes("Allows you to query for Google Analytics Multi-Channel Funnels report data." + "<br /><br />See <a target='_blank' href='https://developers.google.com/analytics/devguides/reporting/mcf/dimsmets/'>this link</a> for a full list of dimensions and metrics which you can enter and <a target='_blank' href='https://developers.google.com/analytics/devguides/reporting/mcf/v3/reference'>this link</a> for some example inputs.")
                .AsRequired(pOAuth2, pMCFIDs, pMCFMetrics, pStartDate, pEndDate)
                .AsOptional(pMCFDimensions, pMCFFilters);

            ts.AddTableDefinition(
                new GoogleTable("MCFDataQueryInfo") { })
                .SetNotes(
                "Returns information about the specified query (to the MCFData table). This can be particularly useful to check whether the data coming back is <a target='_blank' href='https://developers.google.com/analytics/devguides/reporting/mcf/v3/reference#sampling'>sampled</a>.")
                .AsRequired(pOAuth2, pMCFIDs, pMCFMetrics, pStartDate, pEndDate)
                .AsOptional(pMCFDimensions, pMCFFilters);

            ts.AddTableDefinition(
                new GoogleTable("RealtimeData")
                {
                    UrlTemplate = ""
                })
                .SetNotes("Enables you to request real time data allowing you to report on the activity occurring on your property right now." + "<br /><br />" + "Your query should be of the form 'ids=ga:XXXXXX&dimensions=DIM1,DIM2&metrics=METRIC1,METRIC2'. You can find information on the supported dimensions and metrics <a target='_blank' href='https://developers.google.com/analytics/devguides/reporting/realtime/dimsmets/'>here</a>.")
                .AsRequired(pOAuth2, pRealtimeQuery);

            // onRequestTable builds this table's request path itself and maps the result through
            // SELS.METADATA.
            ts.AddTableDefinition(
                new GoogleTable("MetaDataColumns")
                {
                    UrlTemplate = "/metadata/reportType/columns"
                })
                .SetNotes("Returns a list of the supported dimensions and metrics with additional info about each.")
                .AsRequired(pOAuth2);

            // Column names listed here are held on the table definition as ColsToRemove.
            ts.AddTableDefinition(
                new GoogleTable("Accounts")
                {
                    UrlTemplate = "/v3/management/accounts/",
                }.SetColsToRemove(new[] { "childLink_href", "childLink_type" }))
            .SetNotes("Lists all accounts to which the user has access.")
            .AsRequired(pOAuth2);

            ts.AddTableDefinition(
                new GoogleTable("WebProperties")
                {
                    UrlTemplate = "",
                }.SetColsToRemove(new[] { "selfLink", "kind", "parentLink_href", "parentLink_type", "childLink_href", "childLink_type" }))
            .SetNotes("Lists web properties to which the user has access.")
            .AsRequired(pOAuth2);

            // Lists all profiles across every account and property by using the ~all wildcards.
            ts.AddTableDefinition(
                new GoogleTable("WebProfiles")
                {
                    UrlTemplate = "/management/accounts/~all/webproperties/~all/profiles",
                }.SetColsToRemove(new[] { "selfLink", "kind", "parentLink_href", "parentLink_type", "childLink_href", "childLink_type" }))
            .SetNotes("Lists views (profiles) to which the user has access.")
            .AsRequired(pOAuth2);

            // Both tables put the account and web property ids straight into the management path.
            ts.AddTableDefinition(new GoogleTable("CustomDimensions")).SetNotes("Lists custom dimensions to which the user has access.").AsRequired(pOAuth2, pAccountID, pWebPropertyID);
            ts.AddTableDefinition(new GoogleTable("CustomMetrics")).SetNotes("Lists custom metrics to which the user has access.").AsRequired(pOAuth2, pAccountID, pWebPropertyID);

            ts.AddTableDefinition(
                new GoogleTable("Segments")
                {
                    UrlTemplate = "/management/segments"
                })
                .SetNotes("Lists advanced segments to which the user has access.")
                .AsRequired(pOAuth2);

            // This table and the three goal detail tables below all request the same ~all goals
            // listing and differ only in which nodes they extract.
            ts.AddTableDefinition(
                new GoogleTable("Goals")
                {
                    UrlTemplate = "/management/accounts/{accountId}/webproperties/{webPropertyId}/profiles/{profileId}/goals"
                })
                .SetNotes("Lists goals to which the user has access.")
                .AsRequired(pOAuth2);

            ts.AddTableDefinition(
                new GoogleTable("GoalsEventDetails")
                {
                    UrlTemplate = "/management/accounts/{accountId}/webproperties/{webPropertyId}/profiles/{profileId}/goals"
                })
                .SetNotes("Lists the details for the goal of the type EVENTS.")
                .AsRequired(pOAuth2);

            ts.AddTableDefinition(
                new GoogleTable("GoalsUrlDestinationDetails")
                {
                    UrlTemplate = "/management/accounts/{accountId}/webproperties/{webPropertyId}/profiles/{profileId}/goals"
                })
                .SetNotes("List the details for the goal of the type URL_DESTINATION.")
                .AsRequired(pOAuth2);

            ts.AddTableDefinition(
                new GoogleTable("GoalsVisitNumPagesDetails")
                {
                    UrlTemplate = "/management/accounts/{accountId}/webproperties/{webPropertyId}/profiles/{profileId}/goals"
                })
                .SetNotes("Lists the details for the goal of the type VISIT_NUM_PAGES..")
                .AsRequired(pOAuth2);

            ts.AddTableDefinition(
                new GoogleTable("GoalsVisitTimeOnSiteDetails")
                {
                    UrlTemplate = "/management/accounts/{accountId}/webproperties/{webPropertyId}/profiles/{profileId}/goals"
                })
                .SetNotes("Lists the details for the goal of the type VISIT_TIME_ON_SITE.")
                .AsRequired(pOAuth2);

            // Inserts a report by POSTing the supplied JSON. The account, property and profile ids
            // form the path.
            ts.AddTableDefinition(new GoogleTable("UnsampledReportsInsert"))
                .AsRequired(pOAuth2, pAccountID, pWebPropertyID, pProfileIdDefaultsToAll, pUnsampledReportJSON)
                .SetTags("Unsampled Reports")
                .SetNotes("Available to Google Analytics Premium (Analytics 360) users only." +
                "<br /><br />Creates a new unsampled report. You should supply a " +
                "<a href='https://developers.google.com/analytics/devguides/config/mgmt/v3/mgmtReference/management/unsampledReports#resource' target='_blank'>management.unsampledReport JSON</a> object with " +
                "end-date, metrics, start-date and title properties and optionally dimensions, filters and segment properties (see also " +
                "<a href='https://developers.google.com/analytics/devguides/config/mgmt/v3/mgmtReference/management/unsampledReports/insert#examples' target='_blank'>this page</a>).");

            ts.AddTableDefinition(new GoogleTable("UnsampledReportsList"))
                .AsRequired(pOAuth2, pAccountID, pWebPropertyID, pProfileIdDefaultsToAll)
                .SetTags("Unsampled Reports")
                .SetNotes("Available to Google Analytics Premium (Analytics 360) users only.<br /><br />Lists unsampled reports to which the user has access.");

            ts.AddTableDefinition(new GoogleTable("UnsampledReportsGet"))
                .AsRequired(pOAuth2, pAccountID, pWebPropertyID, pProfileIdDefaultsToAll, pUnsampledReportID)
                .SetTags("Unsampled Reports")
                .SetNotes("Available to Google Analytics Premium (Analytics 360) users only.<br /><br />Returns information for a single unsampled report. You can get the input ID from the " +
                          "UnsampledReportInsert or UnsampledReportsList tables.");
        }

        /// <summary>
        /// Returns true for null or empty input, and whenever Uri construction throws, which
        /// happens for a relative string such as "ids=ga:1&amp;metrics=ga:users". A parseable
        /// absolute URI has a non-empty left part, so it returns false.
        /// </summary>
        public static bool IsQueryOnly(string url)
        {
            if (string.IsNullOrEmpty(url))
                return true;
            try
            {
                var uri = new Uri(url);
                if (!string.IsNullOrEmpty(uri.GetLeftPart(UriPartial.Path)))
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Static, so every connector instance in the process shares one cached metadata JSON
        /// string; the factory lambda runs only when the cacher has no value.
        /// </summary>
        static APIConnectorInterfaces.SimpleCacher<string> metricOrDimensionListCacher = new APIConnectorInterfaces.SimpleCacher<string>();
        /// <summary>
        /// Anchored, so the whole string must be digits; an empty string fails the match.
        /// </summary>
        static readonly Regex _digitOnlyRegex = new Regex(@"^[0-9]+$");



        #region Populate Possible Values
        /// <summary>
        /// Downloads the public metadata column list through the plain HTTP helper, without OAuth.
        /// It keeps only PUBLIC items of the requested type and drops the placeholder ids ending in
        /// XX. Each item becomes id → "uiName (group)"; an item with uiName "Users" and group
        /// "User" is labelled "Users (User)". The type argument chooses which dropdown receives the
        /// array.
        /// </summary>
        private void getMetricOrDimension(string type)
        {
            string json = metricOrDimensionListCacher.Get(() => HostServices.GetHttpHelper().Get($"{API_ROOT}/metadata/ga/columns"));

            var final = DataHelper.ConvertJsonToXml(json, null, "DATA")
                            .SafeSelectNodes("DATA/items")
                            .Where(a => a["attributes"]["status"].InnerText == "PUBLIC")
                            .Where(a => a["attributes"]["type"].InnerText == type)
                            .Where(a => a["id"].InnerText != "ga:dimensionXX")
                            .Where(a => a["id"].InnerText != "ga:customVarNameXX")
                            .Where(a => a["id"].InnerText != "ga:metricXX")
                            .Where(a => a["id"].InnerText != "ga:customVarValueXX")
                            .Select(a => new PossibleParameterValue(a["id"].InnerText, a["attributes"]["uiName"].InnerText + " (" + a["attributes"]["group"].InnerText + ")")).ToArray();

            if (type == "METRIC")
                pMetrics.SetPossibleValues(final);
            else
                pDimensions.SetPossibleValues(final);
        }
        private void getSegments(string encryptedRefreshToken)
        {
            // The token is decrypted here because the settings store holds it encrypted.
            string refreshToken = ParamEncryptor.Decrypt(encryptedRefreshToken);
            string quotaUser = _quotaUser.GetWithParam();
            // DummyProgress is used because dropdown population has no request progress to report
            // to.
            IProgress p = new DummyProgress();
            TrackingInfo ti = TrackingInfo.Operation("getSegments", null);
            // Pages through every segment; each entry uses segmentId as the value and name as the
            // label.
            var pages = EnumeratePagedAPIResponse($"/management/segments/?{quotaUser}", p, ti, refreshToken);

            List<PossibleParameterValue> rtnList = new List<PossibleParameterValue>();

            foreach (var page in pages)
            {
                PossibleParameterValue[] items = page.SafeSelectNodes("DATA/items").Select(a => new PossibleParameterValue(a["segmentId"].InnerText, a["name"].InnerText)).ToArray();

                foreach (var item in items)
                    rtnList.Add(item);
            }

            pSegments.SetPossibleValues(rtnList.ToArray());
        }

        /// <summary>
        /// Makes two passes. First it loads all web properties, to map a property id to its name.
        /// Then it lists all profiles, labelling each "propertyName (profileName)". If a property
        /// cannot be matched to exactly one entry, the label falls back to the profile's
        /// websiteUrl. Any failure produces a single error entry instead of throwing.
        /// </summary>
        private IList<PossibleParameterValue> GetWebProfiles(string encryptedRefreshToken)
        {
            string refreshToken = ParamEncryptor.Decrypt(encryptedRefreshToken);
            List<PossibleParameterValue> possibleValues = new List<PossibleParameterValue>();

            // An empty decrypted token returns only the missing-credentials entry, so no request
            // is attempted.
            if (string.IsNullOrEmpty(refreshToken))
            {
                possibleValues.Add(GetMissingCredentialsDropdown());
                return possibleValues;
            }

            try
            {
                string quotaUser = _quotaUser.GetWithParam();
                IProgress p = new DummyProgress();
                TrackingInfo ti = TrackingInfo.Operation("GetWebProfiles", null);

                // The pages are materialised into a list so the lookup below can scan them
                // repeatedly without re-requesting.
                List<XmlElement> webProperties = EnumeratePagedAPIResponse($"/management/accounts/~all/webproperties/?{quotaUser}", p, ti, refreshToken)
                    .SelectMany(page => page.SafeSelectNodes("DATA/items").Cast<XmlElement>())
                    .ToList();

                Func<string, string> findNameForWebSite = (uaId) =>
                {
                    try
                    {
                        // Single throws when there is no match or more than one, so both cases
                        // return null and trigger the websiteUrl fallback.
                        return webProperties.Single(a => a["id"].InnerText == uaId)["name"].InnerText;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                };

                // This enumeration and the one above both run inside the try block, so network or
                // parse errors in either pass end up in the catch.
                foreach (var page in EnumeratePagedAPIResponse($"/management/accounts/~all/webproperties/~all/profiles/?{quotaUser}", p, ti, refreshToken))
                {
                    page.SafeSelectNodes("DATA/items").Cast<XmlElement>().ToList().ForEach(n =>
                    {
                        string webPropertyId = n["webPropertyId"].InnerText;
                        string webSiteName = findNameForWebSite(webPropertyId) ?? n["websiteUrl"].InnerText;
                        possibleValues.Add(new PossibleParameterValue(n["id"].InnerText, webSiteName + " (" + n["name"].InnerText + ")"));
                    });
                }
            }
            catch (Exception ex)
            {
                // When the failure carries an HTTP response body, the JSON error_description is
                // shown in the dropdown label. A body that does not parse as JSON is logged and
                // given a generic label; non-web failures are logged the same way.
                WebExceptionDetails details = WebExceptionDetails.FindAndParseWebException(ex);
                if (details != null && !string.IsNullOrEmpty(details.ResponseBody))
                {
                    string responseBody = details.ResponseBody;
                    dynamic error = Json.FromJson(responseBody);
                    if (error != null)
                    {
                        object errorDescription = error.error_description?.ToString();
                        possibleValues.Add(new PossibleParameterValue(APIConnectorInterfaces.CONSTS.ERROR_POPULATING_DROPDOWN,
                            string.Format("Error populating dropdown: '{0}' - Try re-authenticating with the connector.", errorDescription)));
                    }
                    else
                    {
                        possibleValues.Add(new PossibleParameterValue(APIConnectorInterfaces.CONSTS.ERROR_POPULATING_DROPDOWN, "Error populating dropdown: Try re-authenticating with the connector."));
                        Logger.Warn(this, details.WebException, "Something went wrong with FromJson: " + responseBody);
                    }
                }
                else
                {
                    possibleValues.Add(new PossibleParameterValue(APIConnectorInterfaces.CONSTS.ERROR_POPULATING_DROPDOWN, "Error populating dropdown: Try re-authenticating with the connector."));
                    Logger.Warn(this, ex, "Something went wrong: " + ex.Message);
                }
            }

            return possibleValues;
        }

        /// <summary>
        /// The same list feeds all three profile-style parameters; each gets its own array from
        /// ToArray.
        /// </summary>
        private void populateWebProfiles(string encryptedRefreshToken)
        {
            var webProfiles = GetWebProfiles(encryptedRefreshToken);
            pProfileIdDefaultsToAll.SetPossibleValues(webProfiles.ToArray());
            pProfileId.SetPossibleValues(webProfiles.ToArray());
            pViewId.SetPossibleValues(webProfiles.ToArray());
        }
        #endregion
        #region RunCommand

        /// <summary>
        /// Handles only GetItemsByProperty for DataFromTemplateQuery_profileId. It reads the
        /// encrypted token from the supplied connection properties and returns a
        /// NameValueCollection mapping profile id to label. Any other command returns null.
        /// </summary>
        public object RunCommand(string qwcCommandID, NameValueCollection connectionProperties, string qwcCommandData)
        {
            if (qwcCommandID == "GetItemsByProperty" && qwcCommandData == "DataFromTemplateQuery_profileId")
            {
                var webProfiles = GetWebProfiles(connectionProperties[APIConnectorInterfaces.CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_REFRESH_TOKEN]);
                NameValueCollection items = new NameValueCollection();
                foreach (var webProfile in webProfiles)
                {
                    items.Add(webProfile.Value, webProfile.FriendlyName);
                }
                return items;
            }

            return null;
        }

        /// <summary>
        /// Tags created and updated columns as UTC timestamps with millisecond fraction, so
        /// GetAdditionalFields can split them into date and time. Every process helper calls this
        /// after converting a page.
        /// </summary>
        static void setDataTableTypedColumns(DataTable dt)
        {
            foreach (DataColumn dc in dt.Columns)
            {
                string columnName = dc.ColumnName;

                if (columnName == "created"
                    || columnName == "updated"
                    )
                {
                    dc.EXT_SetDataColumnTag(eDataType.DateTimeColumn, "yyyy-MM-ddTHH:mm:ss.FFFZ");
                }
            }
        }
        /// <summary>
        /// Used as the null test for date-like columns: a cell that is not purely digits, such as a
        /// placeholder text value, counts as null rather than a parse failure.
        /// </summary>
        public static bool IsOnlyDigits(string s)
        {
            return _digitOnlyRegex.IsMatch(s);
        }
        /// <summary>
        /// Builds columns from columnHeaders. A DIMENSION header becomes "dim_" plus its name
        /// without "ga:", and any other header becomes "metric_" plus its name, so ga:date becomes
        /// dim_date and ga:sessions becomes metric_sessions. Other prefixes stay as they are, so
        /// rt:activeUsers becomes metric_rt:activeUsers. colTypes maps each column to its header
        /// position, which is also the cell position in each row.
        /// </summary>
        DataTable getTypedDataTable(XmlDocument doc)
        {
            DataTable dt = new DataTable();

            {
                var colHeaders = doc.SafeSelectNodes("DATA/columnHeaders");
                var colTypes = new Dictionary<string, int>();
                int index = -1;

                bool _runningInSense = HostServices.Environment.IsRunningIntegratedInSense;

                foreach (var colHeader in colHeaders)
                {
                    index++;
                    string type = colHeader["columnType"].InnerText;
                    string name = colHeader["name"].InnerText;
                    if (type == "DIMENSION")
                    {
                        string columnName = "dim_" + name.Replace("ga:", "");

                        var typedColumn = dt.Columns.Add(columnName);
                        // Assigning by key means a second header that yields the same column name
                        // would already have failed at Columns.Add, which throws on duplicates.
                        colTypes[columnName] = index;

                        switch (columnName)
                        {
                            case "dim_date":
                                // Each date-like dimension gets a format for parsing plus a
                                // non-digit null test; yyyyMMdd reads an eight-digit value such as
                                // the ga:date output.
                                typedColumn.EXT_SetDataColumnTag(eDataType.DateColumn, @"yyyyMMdd").IsValueNull = (str) =>
                                {
                                    return !IsOnlyDigits(str);
                                };

                                if (_runningInSense)
                                {
                                    //Can't process date colums in Sense currently, so add a duplicate which works as string
                                    dt.Columns.Add(columnName + "_asString");
                                    // The string copy maps to the same header index, so the same
                                    // raw value is written into both columns.
                                    colTypes[columnName + "_asString"] = index;
                                }
                                break;

                            case "dim_dateHour":
                                typedColumn.EXT_SetDataColumnTag(eDataType.DateTimeColumn, @"yyyyMMddHH").IsValueNull = (str) =>
                                {
                                    return !IsOnlyDigits(str);
                                };

                                if (_runningInSense)
                                {
                                    //Can't process date colums in Sense currently, so add a duplicate which works as string
                                    dt.Columns.Add(columnName + "_asString");
                                    colTypes[columnName + "_asString"] = index;
                                }
                                break;

                            case "dim_hour":
                                typedColumn.EXT_SetDataColumnTag(eDataType.TimeColumn, @"HH").IsValueNull = (str) =>
                                {
                                    return !IsOnlyDigits(str);
                                };

                                if (_runningInSense)
                                {
                                    //Can't process date colums in Sense currently, so add a duplicate which works as string
                                    dt.Columns.Add(columnName + "_asString");
                                    colTypes[columnName + "_asString"] = index;
                                }
                                break;

                            case "dim_dateHourMinute":
                                typedColumn.EXT_SetDataColumnTag(eDataType.DateTimeColumn, @"yyyyMMddHHmm").IsValueNull = (str) =>
                                {
                                    return !IsOnlyDigits(str);
                                };

                                if (_runningInSense)
                                {
                                    //Can't process date colums in Sense currently, so add a duplicate which works as string
                                    dt.Columns.Add(columnName + "_asString");
                                    colTypes[columnName + "_asString"] = index;
                                }
                                break;
                        }
                    }
                    else
                    {
                        string columnName = "metric_" + name.Replace("ga:", "");
                        var typedColumn = dt.Columns.Add(columnName);
                        colTypes[columnName] = index;

                        typedColumn.EXT_SetDataColumnTag(eDataType.DecimalColumn);

                    }
                }

                // Each child of a rows node is one cell in header order. A cell holding a
                // primitiveValue element contributes that element's text; otherwise the cell's own
                // inner text is used.
                foreach (var rowsNode in doc.SafeSelectNodes("DATA/rows"))
                {
                    object[] rowValues = new object[rowsNode.ChildNodes.Count];

                    int i = 0;

                    foreach (XmlNode rowNode in rowsNode.ChildNodes)
                    {
                        var pvNode = rowNode["primitiveValue"];
                        if (pvNode != null)
                        {
                            rowValues[i++] = pvNode.InnerText;
                        }
                        else
                        {
                            rowValues[i++] = rowNode.InnerText;
                        }
                    }

                    var dr = dt.NewRow();

                    // Columns are filled by name from colTypes, so the _asString duplicates
                    // receive their values without needing extra cells.
                    foreach (var colType in colTypes.Keys)
                    {
                        dr[colType] = rowValues[colTypes[colType]];
                    }

                    dt.Rows.Add(dr);
                }
            }

            return dt;
        }
        #endregion


        /// <summary>
        /// The throttler name is built from a SHA-1 hash of the client id, so the same client id
        /// always yields the same name. The rate is 125 calls per hundred seconds when
        /// IsRunningIntegratedInSense is true and 100 otherwise.
        /// </summary>
        private ICallThrottler CreateCallThrottler(string clientId)
        {
            int callsPerHundredSeconds = HostServices.Environment.IsRunningIntegratedInSense ? 125 : 100; //Sense gets more

            var s = "throttler-" + Util.Sha1HashNotSecure(clientId);
            return GetCallThrottler(s, callsPerHundredSeconds);
        }

        /// <summary>
        /// Uses Google's exponential wait strategy with a predicate that returns true only for a
        /// 403 whose body mentions userRateLimitExceeded, rateLimitExceeded or quotaExceeded. Every
        /// other error makes the predicate return false.
        /// </summary>
        private IRetryWebRequestStrategy getGoogleRetryStrategy()
        {
            return WaitRetryStrategy.GetGoogleExponentialStrategy((WebExceptionDetails wed) =>
            {
                if (wed.StatusCode == 403)
                {
                    string responseBody = wed.ResponseBody;
                    if (responseBody.Contains("userRateLimitExceeded"))
                    {
                        return true;
                    }
                    if (responseBody.Contains("rateLimitExceeded"))
                    {
                        return true;
                    }
                    if (responseBody.Contains("quotaExceeded"))
                    {
                        return true;
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// The POST calls in onRequestTable pass "application/json" alongside their body. When the
        /// request state is that string, the web request content type is set to match; any other
        /// state leaves it unchanged.
        /// </summary>
        private void _httpOAuth2_ConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            string s = (e.State as string);
            if (s != null && s == "application/json")
            {
                e.WebRequest.ContentType = "application/json";
            }
        }
        /// <summary>
        /// Rejects an empty token before waiting on the throttler, so no throttle slot is used. It
        /// then performs an authenticated GET and returns the body as a string.
        /// </summary>
        private string getWithWaitIfNeeded(string refresh_token, string url, TrackingInfo trackingInfo)
        {
            if (string.IsNullOrEmpty(refresh_token))
            {
                throw new APIConnectorException($"Empty refresh_token passed in request.", this);
              }
            _callThrottler.Wait();
            return _oauth2APIHelper.MakeRequestWithRefreshToken(eHTTPMethod.GET, url, refresh_token, trackingInfo).ReadString();
        }

        /// <summary>
        /// Issues one GET and flattens the response into a single summary row: totals, the sampling
        /// flags and sizes, the query dates and profile info. Any node missing from the response
        /// becomes an empty string rather than null.
        /// </summary>
        private DataTable getSampledDataTable(string url, string refresh_token, string tableName)
        {
            string json = getWithWaitIfNeeded(refresh_token, url
                , TrackingInfo.Table(tableName)
                );

            XmlDocument doc = base.DataHelper.ConvertJsonToXml(json);

            Func<string, string> getNodeText = (xpath) =>
            {
                var node = doc.SelectSingleNode(xpath);
                if (node == null) return "";
                return node.InnerText;
            };

            using (DataTable dt = new DataTable())
            {
                dt.Columns.Add("totalResults");
                dt.Columns.Add("containsSampledData");
                dt.Columns.Add("sampleSize");
                dt.Columns.Add("sampleSpace");
                dt.Columns.Add("startDate");
                dt.Columns.Add("endDate");
                dt.Columns.Add("profileId");
                dt.Columns.Add("accountId");
                dt.Columns.Add("webPropertyId");
                dt.Columns.Add("internalWebPropertyId");
                dt.Columns.Add("profileName");

                dt.Rows.Add(getNodeText("DATA/totalResults"), getNodeText("DATA/containsSampledData"), getNodeText("DATA/sampleSize"), getNodeText("DATA/sampleSpace")
                      , getNodeText("DATA/query/start-date"), getNodeText("DATA/query/end-date"), getNodeText("DATA/profileInfo/profileId")
                      , getNodeText("DATA/profileInfo/accountId"), getNodeText("DATA/profileInfo/webPropertyId"), getNodeText("DATA/profileInfo/internalWebPropertyId"), getNodeText("DATA/profileInfo/profileName"));
                return dt;
            }
        }

        /// <summary>
        /// Returns the profile number from an ids=ga:NNN term. A bare query gets a placeholder host
        /// so it parses as a URI. For example, "ids=ga:12345&amp;metrics=ga:users" yields ids →
        /// "ga:12345", which splits into "ga" and "12345" and returns "12345". A value such as
        /// "ga:1,ga:2" splits into three parts and throws, as does a missing ids key.
        /// </summary>
        public string ErrorIfProfileIdNotInUrl(string urlOrQueryPart)
        {
            try
            {
                //Add a base uri if only the query part was given,
                // i.e. ids=ga:12345&dimensions= or ?ids=ga:12345&dimensions=, so it can be parsed as a URI
                string url = urlOrQueryPart;
                if (urlOrQueryPart.ToLower().StartsWith("ids="))
                {
                    url = "http://www.domain.com?" + urlOrQueryPart;
                }

                if (urlOrQueryPart.ToLower().StartsWith("?ids="))
                {
                    url = "http://www.domain.com" + urlOrQueryPart;
                }

                var uri = new Uri(url);

                var queryParams = Web.ParseQueryString(uri.Query, false);
                var dict = queryParams.EXT_ToDictionary();

                var profileIdQuery = dict.SingleOrDefault(a => a.Key.ToLower() == "ids");

                if (string.IsNullOrEmpty(profileIdQuery.Key))
                {
                    throw new APIConnectorException("Error locating ids=ga:XXXXXXX in " + urlOrQueryPart, this);
                }

                var profileIdQuery2 = profileIdQuery.Value.Split(':');
                if (profileIdQuery2.Count() != 2 || profileIdQuery2[0].ToLower() != "ga")
                {
                    throw new APIConnectorException("Error locating ids=ga:XXXXXXX in " + urlOrQueryPart, this);
                }
                return profileIdQuery2[1];
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Normalises the feed first, then replaces an existing max-results value or appends one.
        /// "ids=ga:1&amp;max-results=50" with 1 becomes NEW_FEED_ROOT?ids=ga:1&amp;max-results=1.
        /// Without the term, "&amp;max-results=N" is added, with no doubled "&amp;" if the feed
        /// already ends with one.
        /// </summary>
        public static string ReplaceOrAddMaxResultsParam(string feed, int maxResults)
        {
            feed = FixFeed(feed);

            if (Regex.Match(feed, "max-results=([0-9]+)").Success)
            {
                feed = Regex.Replace(feed, "max-results=([0-9]+)", "max-results=" + maxResults);
            }
            else
            {
                if (!feed.EndsWith("&"))
                {
                    feed += "&";
                }

                feed += "max-results=" + maxResults;
            }
            return feed;
        }

        /// <summary>
        /// Returns the first max-results value found after normalising, or null when the term is
        /// absent. A digit string too large for an int makes Int32.Parse throw OverflowException.
        /// </summary>
        public static int? GetMaxResultsParam(string feed)
        {
            feed = GoogleAnalyticsConnector.FixFeed(feed);
            Match m = Regex.Match(feed, @"max-results=([0-9]+)");
            if (m.Success)
            {
                if (m.Groups.Count < 2)
                {
                    throw new QwcException("No groups found when searching for max-results in feed.");
                }
                return Int32.Parse(m.Groups[1].Value);
            }
            return null;
        }

        /// <summary>
        /// Returns null or empty input unchanged; otherwise it trims the feed and always returns it
        /// rooted at NEW_FEED_ROOT. "ids=ga:1" and "?ids=ga:1" both become NEW_FEED_ROOT?ids=ga:1,
        /// and a legacy-root URI has its root swapped. Any other text is prefixed with "?" and the
        /// root, which is why the feed validation rule rejects foreign full URIs first.
        /// </summary>
        public static string FixFeed(string feed)
        {
            //Only fix it if it isn't null or empty!
            if (!String.IsNullOrEmpty(feed))
            {
                feed = feed.Trim();
                if (feed.StartsWith(OLD_FEED_ROOT))
                {
                    feed = feed.Replace(OLD_FEED_ROOT, NEW_FEED_ROOT);
                }

                if (!feed.StartsWith(NEW_FEED_ROOT)) //should now start with new one, as code above will replace it... This code is not pointless!
                {
                    if (!feed.StartsWith("?"))
                    {
                        feed = "?" + feed;
                    }

                    feed = NEW_FEED_ROOT + feed;
                }

            }
            return feed;
        }

        /// <summary>
        /// Formats the date as yyyy-MM-dd with the invariant culture; a null date throws instead of
        /// producing an empty string.
        /// </summary>
        public static string ToGoogleDate(DateTime? d)
        {
            if (!d.HasValue)
            {
                throw new APIConnectorException("ToGoogleDate passed null DateTime d.", typeof(GoogleAnalyticsConnector));
            }
            return d.Value.EXT_ToStringInvariant("yyyy-MM-dd");
        }
        #region OnRequestTable
        /// <summary>
        /// Looks up the table and fails for unknown names. It snapshots the parameter values into
        /// Inputs and enforces authentication. It then builds the table-specific URL, with the
        /// quota user appended, and dispatches to a process helper that writes pages to r.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            // The GoogleTable cast gives access to ColsToRemove, which the template query and
            // unsampled list cases pass on.
            var table = tableSet.FindInTopLevelOrLinked(r.TableName) as GoogleTable;

            if (table == null)
            {
                throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }

            Inputs inputs = new Inputs();

            switch (r.TableName)
            {
                // Older table names are rejected with a message that points to the current name.
                case "Data":
                    throw new APIConnectorUnsupportedTableException(this, "Data table should now be named DataFromQueryURI");
                case "QueryInfo":
                    throw new APIConnectorUnsupportedTableException(this, "Data table should now be named DataFromQueryURIQueryInfo");

                default:
                    // Every value is copied inside this callback, so the URL building below sees
                    // one validated, consistent set of inputs.
                    tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, delegate
                    {
                        inputs.feed = pFeed.CurrentValue;
                        inputs.realtimeQuery = pRealtimeQuery.CurrentValue;
                        if (!String.IsNullOrEmpty(inputs.realtimeQuery) && !inputs.realtimeQuery.StartsWith("?"))
                        {
                            inputs.realtimeQuery = "?" + inputs.realtimeQuery;
                        }
                        inputs.refresh_token = pOAuth2.refresh_token;
                        inputs.profileIdDefaultsToAll = pProfileIdDefaultsToAll.CurrentValue;
                        inputs.profileId = pProfileId.CurrentValue;
                        inputs.startDate = pStartDate.CurrentValueAsDate();
                        inputs.endDate = pEndDate.CurrentValueAsDate();
                        inputs.prebuiltQuery = pPrebuiltQuery.CurrentValue;
                        inputs.mcfIDs = pMCFIDs.CurrentValue;

                        inputs.mcfDims = pMCFDimensions.CurrentValue;
                        inputs.pmcfMets = pMCFMetrics.CurrentValue;
                        inputs.pMCFFilters = pMCFFilters.CurrentValue;

                        inputs.accountID = pAccountID.CurrentValue;
                        inputs.webPropertyID = pWebPropertyID.CurrentValue;

                        inputs.unsampledReportJSON = pUnsampledReportJSON.CurrentValue;
                        inputs.unsampledReportID = pUnsampledReportID.CurrentValue;

                        //Advanced reporting
                        inputs.dimension = pDimensions.CurrentValue;
                        inputs.customDimension = pCustomDimensions.CurrentValue;
                        inputs.metric = pMetrics.CurrentValue;
                        inputs.customMetric = pCustomMetrics.CurrentValue;
                        inputs.refresh_token = pOAuth2.refresh_token;
                        inputs.viewId = pViewId.CurrentValue;
                        inputs.metricExpression = pMetricExpression.CurrentValue;
                        inputs.segments = pSegments.CurrentValue;
                        inputs.timePeriod = pTimePeriod.CurrentValue;
                        inputs.sampling = pSampling.CurrentValue;
                    });
                    // A missing token always shows the balloon, but only tables other than
                    // CanAuthenticate throw. That lets CanAuthenticate still report the
                    // unauthenticated state through its check table.
                    if (String.IsNullOrEmpty(inputs.refresh_token)
                        && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2)
                        )
                    {
                        HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");

                        if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                        {
                            throw new APIConnectorException("No refresh_token found for " + Name, this);
                        }
                    }

                    break;
            }


            // Default page size for the v3 data tables. During a sample preview with
            // IsRunningIntegratedInSense true, it drops to the preview row limit.
            int maxResults = 10000;


            if (r.Environment == eEnvironment.SamplePreview && HostServices.Environment.IsRunningIntegratedInSense)
            {
                maxResults = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
            }
            // Builds the data/mcf URL. A bare id such as "12345" becomes ids=ga:12345. Metrics,
            // both dates and the optional dimensions follow, with only the filters URL-encoded.
            // The argument sets max-results, so the QueryInfo variant asks for 1 row and MCFData
            // asks for maxResults.
            Func<int, string> calculateMcfDataUrl = (maxResults2) =>
            {
                //Add ga:xxxxxx as id if it doesn't exist
                string mcfIDs = inputs.mcfIDs;
                if (!mcfIDs.ToLower().StartsWith("ga:"))
                {
                    mcfIDs = "ga:" + mcfIDs;
                }

                string url = "https://www.googleapis.com/analytics/v3/data/mcf?" + "ids=" + mcfIDs + "&metrics=" + inputs.pmcfMets + "&start-date=" + ToGoogleDate(inputs.startDate)
                          + "&end-date=" + ToGoogleDate(inputs.endDate);

                if (!String.IsNullOrEmpty(inputs.mcfDims))
                {
                    url += "&dimensions=" + inputs.mcfDims;
                }

                if (!String.IsNullOrEmpty(inputs.pMCFFilters))
                {
                    url += "&filters=" + Web.UrlEncode(inputs.pMCFFilters);
                }

                url += string.Format("&max-results={0}", maxResults2);

                return url;
            };

            // Computed once per request and appended to each URL below; nextLink pages get it
            // again inside EnumeratePagedAPIResponse.
            string quotaUser = _quotaUser.GetWithParam();

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    // The auth check table is produced entirely by the OAuth2 implementation from
                    // the token and is written as a single result.
                    using (DataTable dataTable = _oauth2Implementation.GetAuthCheckTable(inputs.refresh_token, DataHelper, Logger))
                    {
                        r.WriteSingle(dataTable);
                    }


                    break;

                case "RealtimeData":
                    // Validation runs on the query before any request, so a missing ids=ga:NNN
                    // fails fast. The path is relative and gets API_ROOT prefixed during paging.
                    ErrorIfProfileIdNotInUrl(inputs.realtimeQuery);
                    processTableWithFunc($"/data/realtime{inputs.realtimeQuery}&{quotaUser}", r, inputs.refresh_token, getTypedDataTable, null, true);
                    break;

                case "MetaDataColumns":
                    processTableWithSels($"/metadata/ga/columns?{quotaUser}", r, inputs.refresh_token, SELS.METADATA); break;

                case "DataFromTemplateQuery":
                    {
                        // The profile id goes in with an encoded colon. The prebuilt query text
                        // follows max-results unchanged, and each date is added only when
                        // supplied.
                        string url = $"{API_ROOT}/data/ga?ids=ga%3a{inputs.profileId}&max-results={maxResults}&{inputs.prebuiltQuery}";
                        if (inputs.startDate != null)
                        {
                            url += "&start-date=" + ToGoogleDate(inputs.startDate);
                        }

                        if (inputs.endDate != null)
                        {
                            url += "&end-date=" + ToGoogleDate(inputs.endDate);
                        }
                        ErrorIfProfileIdNotInUrl(url);
                        processTableWithFunc($"{url}&{quotaUser}", r, inputs.refresh_token, getTypedDataTable, table.ColsToRemove, true);
                    }
                    break;



                case "MCFDataQueryInfo":
                    {
                        // One row is enough here, because getSampledDataTable reads only the
                        // summary fields and ignores the rows.
                        string url = calculateMcfDataUrl(1);
                        ErrorIfProfileIdNotInUrl(url);
                        using (DataTable dataTable = getSampledDataTable($"{url}&{quotaUser}", inputs.refresh_token, r.TableName))
                        {
                            r.WriteSingle(dataTable);
                        }
                    }
                    break;

                case "MCFData":
                    {
                        string url = calculateMcfDataUrl(maxResults);
                        ErrorIfProfileIdNotInUrl(url);
                        processTableWithFunc($"{url}&{quotaUser}", r, inputs.refresh_token, getTypedDataTable, null, true);
                    }
                    break;
                case "DataFromQueryURIQueryInfo":
                    {
                        //Set max-results to 1
                        string url = ReplaceOrAddMaxResultsParam(inputs.feed, 1);
                        ErrorIfProfileIdNotInUrl(url);
                        using (DataTable dataTable = getSampledDataTable($"{url}&{quotaUser}", inputs.refresh_token, r.TableName))
                        {
                            r.WriteSingle(dataTable);
                        }
                    }
                    break;

                // If the user set max-results, that value is kept and only the first page is
                // fetched, except that a Sense preview caps it to maxResults. If max-results is
                // absent, it is set to maxResults and nextLink pages are followed, except during a
                // preview. So max-results=50 gives one request returning at most 50 rows, while no
                // max-results pages through everything 10000 rows at a time.
                case "DataFromQueryURI":

                    string fixedFeed = FixFeed(inputs.feed);    //This adds https://www.googleapis.com/analytics/v3/data/ga to the beginning if necessary
                    ErrorIfProfileIdNotInUrl(fixedFeed);
                    int? m = GetMaxResultsParam(fixedFeed);
                    bool isSensePreview = r.Environment == eEnvironment.SamplePreview && HostServices.Environment.IsRunningIntegratedInSense;

                    if (m.HasValue)
                    {
                        if (isSensePreview && m > maxResults)
                        {
                            fixedFeed = ReplaceOrAddMaxResultsParam(inputs.feed, maxResults);
                        }
                    }
                    else
                    {
                        fixedFeed = ReplaceOrAddMaxResultsParam(inputs.feed, maxResults);
                    }

                    bool pageThroughData = !m.HasValue && !isSensePreview;
                    processTableWithFunc($"{fixedFeed}&{quotaUser}", r, inputs.refresh_token, getTypedDataTable, null, pageThroughData); 
                    break;

                //New versions:
                case "WebProperties":
                    // The ~all wildcard lists properties across every account; rows are mapped
                    // through the WEB_PROPERTIES selectors.
                    processTableWithSels($"/management/accounts/~all/webproperties/?{quotaUser}", r, inputs.refresh_token, SELS.WEB_PROPERTIES);
                    break;

                case "CustomDimensions":
                    processTableWithSels($"/management/accounts/{inputs.accountID}/webproperties/{inputs.webPropertyID}/customDimensions/?{quotaUser}", r, inputs.refresh_token, SELS.CUSTOM_DIMENSIONS);
                    break;

                case "CustomMetrics":
                    processTableWithSels($"/management/accounts/{inputs.accountID}/webproperties/{inputs.webPropertyID}/customMetrics/?{quotaUser}", r, inputs.refresh_token, SELS.CUSTOM_METRICS);
                    break;

                case "WebProfiles":
                    processTableWithSels($"/management/accounts/~all/webproperties/~all/profiles/?{quotaUser}", r, inputs.refresh_token, SELS.WEB_PROFILES);
                    break;

                case "Accounts":
                    // Lists accounts 100 per page; further pages are reached through nextLink.
                    processTableWithSels($"/management/accounts/?max-results=100&{quotaUser}", r, inputs.refresh_token, SELS.ACCOUNTS);
                    break;

                // All goals for every profile are requested in one paged listing and mapped with
                // the GOALS selectors.
                case "Goals":
                    processTableWithSels($"/management/accounts/~all/webproperties/~all/profiles/~all/goals/?{quotaUser}", r,
                        inputs.refresh_token, SELS.GOALS);
                    break;

                case "GoalsEventDetails":
                    processGoalTableForEventDetails($"/management/accounts/~all/webproperties/~all/profiles/~all/goals/?{quotaUser}", r, inputs.refresh_token,
                        SELS.EVENTDETAILS);
                    break;

                case "GoalsUrlDestinationDetails":
                    processGoalTableForUrlDestinations($"/management/accounts/~all/webproperties/~all/profiles/~all/goals/?{quotaUser}", r, inputs.refresh_token,
                        SELS.URLDESTINATIONS);
                    break;

                case "GoalsVisitNumPagesDetails":
                    // The type string filters goal items so this table only receives goals of that
                    // kind.
                    processGoalTable($"/management/accounts/~all/webproperties/~all/profiles/~all/goals/?{quotaUser}",
                        "VISIT_NUM_PAGES", r, inputs.refresh_token, SELS.VISIT_NUM_PAGES);
                    break;

                case "GoalsVisitTimeOnSiteDetails":
                    processGoalTable($"/management/accounts/~all/webproperties/~all/profiles/~all/goals/?{quotaUser}",
                        "VISIT_TIME_ON_SITE", r, inputs.refresh_token, SELS.VISIT_TIME_ON_SITE);
                    break;

                case "Segments":
                    processTableWithSels($"/management/segments/?{quotaUser}", r, inputs.refresh_token, SELS.SEGMENTS);
                    break;

                case "UnsampledReportsList":
                    // The auto-converted items have the table's ColsToRemove dropped before typing
                    // and writing.
                    processTable($"/management/accounts/{inputs.accountID}/webproperties/{inputs.webPropertyID}/profiles/{inputs.profileIdDefaultsToAll}/unsampledReports?{quotaUser}", r, inputs.refresh_token, table.ColsToRemove);
                    break;

                case "UnsampledReportsGet":
                    {
                        // A single GET for one report; the whole DATA node is auto-converted and
                        // written once, without paging.
                        string url = $"https://www.googleapis.com/analytics/v3/management/accounts/{inputs.accountID}/webproperties/{inputs.webPropertyID}/profiles/{inputs.profileIdDefaultsToAll}/unsampledReports/{inputs.unsampledReportID}?{quotaUser}";
                        string reportResponse = getWithWaitIfNeeded(inputs.refresh_token, url, TrackingInfo.Table(r.TableName));
                        XmlDocument doc = DataHelper.ConvertJsonToXml(reportResponse);
                        r.WriteSingle(DataHelper.AutoConvertToDataTable(doc.SafeSelectNodes("//DATA")));
                    }
                    break;

                case "UnsampledReportsInsert":
                    {
                        string url = $"https://www.googleapis.com/analytics/v3/management/accounts/{inputs.accountID}/webproperties/{inputs.webPropertyID}/profiles/{inputs.profileIdDefaultsToAll}/unsampledReports?{quotaUser}";
                        // POSTs bypass getWithWaitIfNeeded, which only does GETs, so the throttler
                        // is waited on directly before the request.
                        _callThrottler.Wait();
                        string reportResponse = _oauth2APIHelper.MakeRequestWithRefreshToken(eHTTPMethod.POST, url, inputs.refresh_token, inputs.unsampledReportJSON, "application/json", TrackingInfo.Table(r.TableName)).ReadString();
                        XmlDocument doc = DataHelper.ConvertJsonToXml(reportResponse);
                        r.WriteSingle(DataHelper.AutoConvertToDataTable(doc.SafeSelectNodes("//DATA")));
                    }
                    break;

                // The first request sends page token "0". Each response is written as its own
                // table. The loop continues while the response holds a nextPageToken, whose text
                // becomes the next request's token.
                case "CreateReport":
                    string createReportURL = "https://analyticsreporting.googleapis.com/v4/reports:batchGet";
                    string nextPageToken = "0";
                    bool nextPage = true;
                    while (nextPage)
                    {
                        string postData = buildJSON(inputs, nextPageToken);
                        _callThrottler.Wait();
                        string createReportResponse = _oauth2APIHelper.MakeRequestWithRefreshToken(eHTTPMethod.POST, createReportURL, inputs.refresh_token, postData, "application/json", TrackingInfo.Table(r.TableName)).ReadString();
                        XmlDocument newDoc = DataHelper.ConvertJsonToXml(createReportResponse);
                        createTable(newDoc, r);

                        XmlNode nextToken = newDoc.SelectSingleNode("//DATA/reports/nextPageToken");
                        if (nextToken == null)
                            nextPage = false;
                        nextPageToken = nextToken?.InnerText;
                    }
                    break;

                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);

            }
        }

        /// <summary>
        /// Builds columns from the dimension header texts, then from the metric header names. Each
        /// row fills cells in that order. A row child with several child nodes is flattened into
        /// consecutive cells, and any other child fills one cell with its inner text. One dimension
        /// and two metrics therefore give three cells per row. A name repeated across dimensions or
        /// metrics makes Columns.Add throw.
        /// </summary>
        void createTable(XmlDocument doc, RequestPackage r)
        {

            using (DataTable dt = new DataTable())
            {
                var dimensionHeader = doc.SafeSelectNodes("DATA/reports/columnHeader/dimensions");
                var metricHeader = doc.SafeSelectNodes("DATA/reports/columnHeader/metricHeader/metricHeaderEntries");

                foreach (var dimension in dimensionHeader)
                {
                    dt.Columns.Add(dimension.InnerText);
                }

                foreach (var metric in metricHeader)
                {
                    dt.Columns.Add(metric["name"].InnerText);
                }

                foreach (var rowsNode in doc.SafeSelectNodes("DATA/reports/data/rows"))
                {
                    object[] rowValues = new object[dimensionHeader.Count + metricHeader.Count];

                    int i = 0;

                    foreach (XmlNode rowNode in rowsNode.ChildNodes)
                    {
                        var nodes = rowNode.ChildNodes;
                        if (nodes.Count > 1)
                        {
                            foreach (XmlNode metric in nodes)
                            {
                                rowValues[i++] = metric.InnerText;
                            }
                            continue;
                        }
                        rowValues[i++] = rowNode.InnerText;
                    }

                    dt.Rows.Add(rowValues);
                }
                r.Write(dt);
            }
        }

        /// <summary>
        /// String dates already formatted as yyyy-MM-dd for the v4 dateRanges object.
        /// </summary>
        private class DateRange
        {
            internal string StartDate;
            internal string EndDate;
        }

        /// <summary>
        /// The trailing keywords are computed from today at request time. trailingweek runs from
        /// today minus 7 to today minus 1; month and year ranges end yesterday and go back one
        /// month or one year from yesterday. Any other value is split on "-" and both halves are
        /// parsed as ddMMyyyy. A bad format throws FormatException, and a value with no "-" throws
        /// IndexOutOfRangeException.
        /// </summary>
        private DateRange getDates(Inputs i)
        {
            //we are converting these to terms that google can interpret - please see https://developers.google.com/analytics/devguides/reporting/core/v3/reference#startDate ~ March 2020
            string timePeriod = i.timePeriod;

            switch (timePeriod)
            {
                case "trailingmonth":
                    return new DateRange()
                    {
                        StartDate = ToGoogleDate(DateTime.Today.AddDays(-1).AddMonths(-1)),
                        EndDate = ToGoogleDate(DateTime.Today.AddDays(-1)),
                    };

                case "trailingweek":
                    Logger.LogToTestOnly(this, "Start date - " + ToGoogleDate(DateTime.Today.AddDays(-7)));
                    Logger.LogToTestOnly(this, "End date - " + ToGoogleDate(DateTime.Today.AddDays(-1)));
                    return new DateRange()
                    {
                        StartDate = ToGoogleDate(DateTime.Today.AddDays(-7)),
                        EndDate = ToGoogleDate(DateTime.Today.AddDays(-1)),
                    };

                case "trailingyear":
                    return new DateRange()
                    {
                        StartDate = ToGoogleDate(DateTime.Today.AddDays(-1).AddYears(-1)),
                        EndDate = ToGoogleDate(DateTime.Today.AddDays(-1)),
                    };

                default:
                    var dates = timePeriod.Split('-');
                    return new DateRange()
                    {
                        StartDate = ToGoogleDate(DateTime.ParseExact(dates[0], FORMAT, CultureInfo.InvariantCulture)),
                        EndDate = ToGoogleDate(DateTime.ParseExact(dates[1], FORMAT, CultureInfo.InvariantCulture)),
                    };
            }
        }
        /// <summary>
        /// Builds one v4 reportRequests object. Dimensions combine the chosen and the custom lists,
        /// with ga:segment added when segments are set. Metrics likewise combine both lists, and an
        /// empty list is sent when neither is given. The body also carries viewId, optional
        /// dateRanges and samplingLevel, a pageSize of 10000 and the page token. For example,
        /// dimension "ga:country" with segments "s1,s2" gives dimensions
        /// [{name:ga:country},{name:ga:segment}] and segments [{segmentId:s1},{segmentId:s2}].
        /// </summary>
        public string buildJSON(Inputs i, string pageToken)
        {
            
            var rawJSON = new Dictionary<string, object> { };
            // Split keeps surrounding spaces, so "ga:a, ga:b" yields " ga:b" as the second name. A
            // null input leaves the list null.
            var dims = i.dimension?.Split(',').Select(s => new { name = s })
                .ToList();

            var customDims = i.customDimension?.Split(',').Select(s => new { name = s })
                .ToList();

            if (dims != null && customDims != null)
            {
                dims = dims.Concat(customDims).ToList();
            }
            else if (customDims != null)
            {
                dims = customDims;
            }

            rawJSON["dimensions"] = dims;

            if (!String.IsNullOrEmpty(i.segments))
            {
                var segment = i.segments.Split(',').Select(s => new { segmentId = s }).ToList();

                if (dims != null)
                {
                    // Adding works because anonymous types with the same property names and types
                    // in one assembly are the same type, so this matches the list's element type.
                    dims.Add(new { name = "ga:segment" });
                }
                else
                {
                    // With no dimensions at all, dimensions becomes a single object rather than a
                    // list.
                    rawJSON["dimensions"] = new { name = "ga:segment" };
                }
                rawJSON["segments"] = segment;
            }

            var metrics = new List<object>();

            var mets = i.metric?.Split(',').Select(s => new { expression = s })
                .ToList();

            var customMets = i.customMetric?.Split(',').Select(s => new { expression = s })
                .ToList();

            if (mets != null && customMets != null)
            {
                mets = mets.Concat(customMets).ToList();
            }
            else if (customMets != null)
            {
                mets = customMets;
            }

            if (mets != null)
            {
                metrics.AddRange(mets);
            }

            rawJSON["metrics"] = metrics;

            rawJSON["viewId"] = i.viewId;

            if (!string.IsNullOrEmpty(i.timePeriod))
            {
                var dr = getDates(i);
                // dateRanges is a single object, and it is omitted entirely when no time period is
                // chosen.
                rawJSON["dateRanges"] = new { startDate = dr.StartDate, endDate = dr.EndDate };
            }

            if (!string.IsNullOrEmpty(i.sampling))
            {
                rawJSON["samplingLevel"] = i.sampling;
            }
            // Fixed page size sent as a string; paging beyond it relies on the nextPageToken loop
            // in onRequestTable.
            rawJSON["pageSize"] = "10000";

            rawJSON["pageToken"] = pageToken;

            var json = APIConnectorInterfaces.Helpers.Json.ToJson(
                new { reportRequests = rawJSON }, false);

            return json;
        }

        #endregion
        #region Data Reading Helper Methods
        #region Go To Feed Helper Methods

        /// <summary>
        /// Lazy iterator, so no request happens until enumeration starts, and a caller that stops
        /// early prevents further requests. Relative paths get API_ROOT prefixed; the data/ga,
        /// data/mcf and feed URLs already begin with it. Each later page follows the nextLink, with
        /// the quota user re-appended. Cancellation is checked after each yielded page, and request
        /// errors surface during enumeration.
        /// </summary>
        private IEnumerable<XmlDocument> EnumeratePagedAPIResponse(string url,
            APIConnectorInterfaces.Interfaces.IProgress p,
            TrackingInfo trackingInfo, string refresh_token)
        {
            if (!url.ToLower().StartsWith(API_ROOT))
            {
                url = API_ROOT + url;
            }

            string json = getWithWaitIfNeeded(refresh_token, url, trackingInfo.AddPage(1));
            XmlDocument doc = base.DataHelper.ConvertJsonToXml(json);



            // The first page is yielded before the progress estimate is read from it, so the
            // caller can process it first.
            yield return doc;

            // The progress maximum comes from totalResults divided by itemsPerPage; it stays 0
            // when either value is missing from the response.
            int? itemsPerPage = doc.SelectSingleNode("//itemsPerPage").EXT_ParseInnerTextAsInt();
            int? totalResults = doc.SelectSingleNode("//totalResults").EXT_ParseInnerTextAsInt();
            int progressMax = 0;
            if (itemsPerPage.HasValue && totalResults.HasValue)
            {
                int? nullableInt = totalResults / itemsPerPage;
                progressMax = (int)Math.Ceiling((decimal)nullableInt.Value);
            }
            int currentPage = 2;
            p.Set(progressMax, currentPage, $"Downloading page {currentPage} of {progressMax}");

            if (p.Cancelled) yield break;
            XmlNode nextNode = doc.SelectSingleNode("//nextLink");

            while (nextNode != null)
            {
                json = getWithWaitIfNeeded(refresh_token, (nextNode.InnerText + $"&{_quotaUser.GetWithParam()}"), trackingInfo.AddPage(currentPage));
                doc = base.DataHelper.ConvertJsonToXml(json);
                yield return doc;
                nextNode = doc.SelectSingleNode("//nextLink");
                currentPage++;
                p.Set(progressMax, currentPage, $"Downloading page {currentPage} of {progressMax}");
                if (p.Cancelled) yield break;
            }
            yield break;
        }

        #region Go To Feed Table Helpers

        /// <summary>
        /// Goals whose URL destination has no steps get an empty steps element appended. That way
        /// they still produce a node under the steps path instead of disappearing from the result.
        /// </summary>
        private void processGoalTableForUrlDestinations(string url, RequestPackage r, string refresh_token, List<Selector> sels)
        {
            foreach (var doc in EnumeratePagedAPIResponse(url, r.Progress, TrackingInfo.Table(r.TableName), refresh_token))
            {
                doc.SafeSelectNodes("DATA/items/urlDestinationDetails")
                    .OfType<XmlElement>()
                    .Where(n => n["steps"] == null)
                    .ToList().ForEach(n =>
                    {
                        XmlElement stepsNode = doc.CreateElement("steps");
                        n.AppendChild(stepsNode);
                    });

                var nodes = doc.SafeSelectNodes("DATA/items/urlDestinationDetails/steps");
                using (DataTable dt = base.DataHelper.ConvertToDataTable(nodes, sels))
                {
                    setDataTableTypedColumns(dt);
                    r.Write(dt);
                }
            }
        }

        /// <summary>
        /// Extracts the event conditions of event goals. Goals of other kinds have no eventDetails
        /// node, so they yield no rows.
        /// </summary>
        private void processGoalTableForEventDetails(string url, RequestPackage r, string refresh_token, List<Selector> sels)
        {
            foreach (var doc in EnumeratePagedAPIResponse(url, r.Progress, TrackingInfo.Table(r.TableName), refresh_token))
            {
                var nodes = doc.SafeSelectNodes("DATA/items/eventDetails/eventConditions");
                using (DataTable dt = base.DataHelper.ConvertToDataTable(nodes, sels))
                {
                    setDataTableTypedColumns(dt);
                    r.Write(dt);
                }
            }
        }

        /// <summary>
        /// Keeps only the goal items whose type text equals the given type; each page is written as
        /// a separate table.
        /// </summary>
        private void processGoalTable(string url, string type, RequestPackage r, string refresh_token, List<Selector> sels)
        {
            foreach (var doc in EnumeratePagedAPIResponse(url, r.Progress, TrackingInfo.Table(r.TableName), refresh_token))
            {
                var answer = doc.SafeSelectNodes("DATA/items").Where(a => a["type"].InnerText == type).ToList();
                using (DataTable dt = base.DataHelper.ConvertToDataTable(answer, sels))
                {
                    setDataTableTypedColumns(dt);
                    r.Write(dt);
                }
            }
        }

        /// <summary>
        /// Uses the descendant path //items, so items anywhere in the page are matched and mapped
        /// through the selectors.
        /// </summary>
        private void processTableWithSels(string url, RequestPackage r, string refresh_token, List<Selector> sels)
        {
            foreach (XmlDocument doc in EnumeratePagedAPIResponse(url, r.Progress, TrackingInfo.Table(r.TableName), refresh_token))
            {
                var nodes = doc.SafeSelectNodes("//items");
                using (DataTable dt = base.DataHelper.ConvertToDataTable(nodes, sels))
                {
                    setDataTableTypedColumns(dt);
                    r.Write(dt);
                }
            }
        }

        /// <summary>
        /// The conversion delegate builds each page's table. Columns in colsToRemove are dropped,
        /// and a null list is passed by most callers. Because the enumeration is lazy, breaking
        /// after the first page when pageThroughData is false stops any further page requests.
        /// </summary>
        private void processTableWithFunc(string url, RequestPackage r, string refresh_token, Func<XmlDocument, DataTable> funcConvertXmlToDT, string[] colsToRemove, bool pageThroughData)
        {
            foreach (XmlDocument doc in EnumeratePagedAPIResponse(url, r.Progress, TrackingInfo.Table(r.TableName), refresh_token))
            {
                using (DataTable dt = funcConvertXmlToDT(doc))
                {
                    base.DataHelper.RemoveColumns(dt, colsToRemove);
                    setDataTableTypedColumns(dt);
                    r.Write(dt);
                }
                if (!pageThroughData)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Like processTableWithSels, but the columns come from automatic conversion, so the listed
        /// columns are removed before the table is written.
        /// </summary>
        private void processTable(string url, RequestPackage r, string refresh_token, string[] colsToRemove)
        {
            foreach (XmlDocument doc in EnumeratePagedAPIResponse(url, r.Progress, TrackingInfo.Table(r.TableName), refresh_token))
            {
                var nodes = doc.SafeSelectNodes("//items");
                using (DataTable dt = base.DataHelper.AutoConvertToDataTable(nodes))
                {
                    base.DataHelper.RemoveColumns(dt, colsToRemove);
                    setDataTableTypedColumns(dt);
                    r.Write(dt);
                }
            }
        }
        #endregion
        #endregion
        #endregion

        #region AdditionalFields

        /// <summary>
        /// Returns derived-field expressions for known date and time columns, and null for any
        /// other column. For dim_dateHour with a yyyyMMddHH value, left 8 gives the date and mid
        /// from position 9 for 2 characters gives the hour. For created and updated, left 10 is the
        /// yyyy-MM-dd part, and mid from 12 for 8 is the hh:mm:ss after the "T".
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (columnName == "dim_date" || columnName == "dim_mcf_conversionDate")
            {
                return new string[] { GetAdditionalFieldsHelper.Date($"left({columnName}, 8)", "YYYYMMDD", qualifier, columnName) };
            }
            else if (columnName == "dim_dateHour")
            {
                return new string[] {
                    GetAdditionalFieldsHelper.Timestamp(columnName, "YYYYMMDDhh", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date($"left({columnName}, 8)", "YYYYMMDD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time($"mid({columnName}, 9, 2)", "hh", qualifier, columnName)
                };
            }
            else if (columnName == "dim_dateHourMinute")
            {
                return new string[] {
                    GetAdditionalFieldsHelper.Timestamp(columnName, "YYYYMMDDhhmm", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date($"left({columnName}, 8)", "YYYYMMDD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time($"mid({columnName}, 9, 4)", "hhmm", qualifier, columnName)
                };
            }
            else if (columnName == "dim_hour")
            {
                return new string[] { GetAdditionalFieldsHelper.Time($"left({columnName}, 2)", "hh", qualifier, columnName) };
            }
            else if (columnName == "created" || columnName == "updated")
            {
                return new string[] {
                    GetAdditionalFieldsHelper.Timestamp(columnName, "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time($"mid({columnName}, 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }
            else if (columnName == "startDate" || columnName == "endDate")
            {
                return new string[] { GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, columnName) };
            }
            else
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// The required permissions are the OAuth URLs plus wildcard access to the v3 and v4 API
        /// roots, each added only if not already listed.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().ToArray()).AddIfNotPresent("https://www.googleapis.com/analytics/v3/*")
                                                                                                    .AddIfNotPresent("https://analyticsreporting.googleapis.com/v4/*");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return new List<UsefulLink>
            {
                new UsefulLink("Google Analytics Core Reporting API (v3)", "https://developers.google.com/analytics/devguides/reporting/core/v3/", ""),
                new UsefulLink("Google Analytics Management API (v3)", "https://developers.google.com/analytics/devguides/config/mgmt/v3/", ""),
                new UsefulLink("Google Analytics Real Time Reporting API (v3)", "https://developers.google.com/analytics/devguides/reporting/realtime/v3/", ""),
                new UsefulLink("Google Analytics Multi-Channel Funnels Reporting API (v3)", "https://developers.google.com/analytics/devguides/reporting/mcf/v3/", ""),
                new UsefulLink("Google Analytics Analytics Metadata API (v3)", "https://developers.google.com/analytics/devguides/reporting/metadata/v3/", ""),
                new UsefulLink("Google Analytics Reporting API v4", "https://developers.google.com/analytics/devguides/reporting/core/v4/", ""),
            };
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return new List<UsefulLink>
            {
                new UsefulLink("Analytics Core Reporting API - Terms & Conditions", "https://developers.google.com/analytics/devguides/reporting/reportingApiTermsOfService", ""),
                new UsefulLink("Configuration and Reporting API Limits and Quotas", "https://developers.google.com/analytics/devguides/reporting/mcf/v3/limits-quotas", "")
            };
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("Google Apps Status Dashboard", "http://www.google.com/appsstatus", "");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return new List<UsefulLink>
            {
                new UsefulLink("Google Analytics Release Notes", "https://support.google.com/analytics/topic/6179391", ""),
                new UsefulLink("Google Analytics Management API Changelog", "https://developers.google.com/analytics/devguides/config/mgmt/v2/changelog", "")
            };
        }

        /// <summary>
        /// Also shown in the CanAuthenticate table notes.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);
        }

        public override ePriceBand GetPriceBand() { return ePriceBand.Low; }
        #region Other Properties

        public override string LefAttributeName
        {
            get
            {
                return "GOOGLEANALYTICS";
            }
        }

        #endregion
    }
}
