/*
 * Exposes the Ad Manager reporting SOAP API as a set of named tables. PopulateTableSet runs setup
 * to configure the shared binding and download options, builds the OAuth2 helper, and defines the
 * parameters and tables. onRequestTable copies the current parameter values into an Inputs
 * snapshot and dispatches on the table name. Report tables build or fetch a ReportQuery, submit it
 * as a report job, poll its status with a growing delay for up to MAX_MINUTES, then download the
 * gzipped TSV and write it either raw or as a DataTable. The other tables make one SOAP call each,
 * and every SOAP call goes through runWithHeader, which attaches the current access token.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using System.Diagnostics;
using System.Reflection;
using System.Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using System.ServiceModel;
using GoogleAdManager.DFP_202008_Reports;
using System.ServiceModel.Channels;
using DateTime = System.DateTime;
using Interfaces = APIConnectorInterfaces.Interfaces;
using HTTP_and_Authorisation = APIConnectorInterfaces.HTTP_and_Authorisation;
using Helpers = APIConnectorInterfaces.Helpers;

namespace GoogleAdManager
{
    /// <summary>
    /// The parameter fields below are created in PopulateTableSet and read in onRequestTable, so a
    /// table can only be served after PopulateTableSet has run.
    /// </summary>
    public class GoogleAdManagerConnector : APIConnectorBase, IUseNonStandardHTTPCalls
    {
#pragma warning disable 1591
        #region autoproperties
        private ParameterSimple pNetworkCode;
           private ParameterSimple pCustomFieldIds;
        private ParameterSimple pDimensions;
        private ParameterSimple pColumns;        
        private ParameterSimple pAddUnitView;
        private ParameterSimple pDimensionAttributes;
        private ParameterSimple pTimeZoneType;
        private ParameterSimple pReportFilter;        
        private ParameterSimple pStartDate;
        private ParameterSimple pEndDate;
        private ParameterSimple pDateRangeType;        
        private ParameterSimple pPQL;
        private ParameterSimple pSavedQueryId;
        #endregion
#pragma warning restore 1591

        /// <summary>
        /// Filled in by setup and passed to getReportDownloadUrlWithOptions, so these options
        /// decide the format and compression of every downloaded report.
        /// </summary>
        private readonly ReportDownloadOptions reportOptions = new ReportDownloadOptions();
        /// <summary>
        /// All three endpoints embed VERSION, so changing that constant moves every service call to
        /// another API version at once.
        /// </summary>
        private readonly EndpointAddress networkEndpoint = new EndpointAddress("https://ads.google.com/apis/ads/publisher/" + VERSION + "/NetworkService");
        private readonly EndpointAddress reportEndPoint = new EndpointAddress("https://ads.google.com/apis/ads/publisher/" + VERSION + "/ReportService");
        private readonly EndpointAddress pqlEndPoint = new EndpointAddress("https://ads.google.com/apis/ads/publisher/" + VERSION + "/PublisherQueryLanguageService");
        /// <summary>
        /// One binding is shared by the network, report and PQL clients; setup sets its security,
        /// size and timeouts before any client is built.
        /// </summary>
        private readonly BasicHttpBinding binding = new BasicHttpBinding();
        private GoogleOAuth2Implementation _oauth2Implementation;
        private IOAuth2WithRefreshTokenAPIHelper _oauth2APIHelper;
        private ParameterOAuth2Token pOAuth2;
        private const string VERSION = "v202008";
        public override string Name => "Garvovex Google Ad Manager Connector";
        public override string HelpUrl => ConvertHelpIdToURL("helpid:Google_ad_manager_connector");
        public override string APIVersion => VERSION;
        /// <summary>
        /// Used three ways: as the binding send and receive timeout, as the limit on report polling
        /// in runReport, and, times 60 (7200 seconds), as the total passed to the progress bar.
        /// </summary>
        private const int MAX_MINUTES = 120;

        public override DateTime? SunsetDate => new DateTime(2021, 8, 1); // 1st August 2021
        public override DateTime? DeprecationDate => new DateTime(2021, 5, 1); // 1st May 2021

        /// <summary>
        /// Only the Report and ReportRaw tables are affected, and the table name is compared in
        /// lower case. Without CUSTOM_DATE, startDate and endDate are dropped from the query
        /// string, which is the same condition under which buildReportQueryFromInputParameters
        /// ignores them.
        /// </summary>
        protected override void TweakQueryStringParameters(string tableName, System.Collections.Specialized.NameValueCollection queryParams)
        {
            if (tableName.ToLower() != "report" && tableName.ToLower() != "reportraw")
                return;

            // if dateRangeType is not CUSTOM_DATE, then we don't want to send startDate and endDate
            var dateRangeType = Settings.GetSetting("dateRangeType", "").ToString();
            if (dateRangeType != DateRangeType.CUSTOM_DATE.ToString())
            {
                queryParams.Remove("startDate");
                queryParams.Remove("endDate");
            }
        }

        /// <summary>
        /// Called from PopulateTableSet. The report downloads as gzipped TSV without a properties
        /// header or totals row, which is the format that runReport later decompresses and splits
        /// on tabs.
        /// </summary>
        private void setup()
        {
            #region setup setting
            reportOptions.exportFormat = ExportFormat.TSV;
            // Each value-type option has a matching Specified flag; the SOAP serializer leaves an
            // option out of the request unless its flag is true, so each flag is set next to its
            // value.
            reportOptions.exportFormatSpecified = true;
            reportOptions.useGzipCompression = true;
            reportOptions.useGzipCompressionSpecified = true;
            reportOptions.includeReportProperties = false;
            reportOptions.includeReportPropertiesSpecified = true;
            reportOptions.includeTotalsRow = false;
            reportOptions.includeTotalsRowSpecified = true;
            // Transport mode makes the binding use HTTPS.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            // Raises the default receive limit so that large SOAP responses, such as big PQL
            // result sets, are not rejected.
            binding.MaxReceivedMessageSize = int.MaxValue - 1;
            // The send and receive timeouts are MAX_MINUTES, so a call is not cut off
            // before the polling limit.
            binding.SendTimeout = TimeSpan.FromMinutes(MAX_MINUTES);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(MAX_MINUTES);
            #endregion
        }

        #region table definitions
        /// <summary>
        /// The same array sets the SavedQueries schema and creates the DataTable in savedQueries,
        /// so its order must match the order of the values passed to Rows.Add there.
        /// </summary>
        private readonly static string[] SavedQueriesTable_Columns =
    new string[]
    {
                "id",
                "name",
                "isCompatibleWithApiVersion"
    };
        /// <summary>
        /// Builds everything a request later relies on. It creates the OAuth2 implementation from
        /// host settings, defines the parameters with their allowed values, and defines which
        /// parameters each table requires or accepts.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            setup();

            var clientId = HostServices.Environment.ConnectorSettings.GetClientId(this.ConnectorId);
            var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            var redirectUrl = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);


            // The scope string asks for basic profile details plus the ad-serving API scope; the
            // helper built from this implementation supplies and refreshes the access tokens used
            // in every call.
            _oauth2Implementation = new GoogleOAuth2Implementation(clientId, clientSecret, redirectUrl, "email profile https://www.googleapis.com/auth/dfp", HostServices.APICallTracker, true);
            _oauth2APIHelper = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);

            pOAuth2 = new ParameterOAuth2Token(_oauth2Implementation);

            ///Inputs
            int dimensionMinLines = 100;
            pDimensions = new ParameterSimple("dimensions") { Label = "Dimensions", Type = eInputParameterType.PlainText, UiType = eParameterExUIType.MiniText_MultipleLines, InputHeight = dimensionMinLines };
            // The dimension, column, attribute, time zone, ad unit view and date range lists are
            // all the enum names sorted alphabetically, so they match the names that parseEnum and
            // parseEnumArray accept.
            pDimensions.SetPossibleValues(getSortedEnums(typeof(Dimension)));
            // The default PUBLISHER means an unset time zone still parses in
            // buildReportQueryFromInputParameters.
            pTimeZoneType = new ParameterSimple("timeZoneType") { Label = "TimeZone Type", UiType = eParameterExUIType.DropDown, DefaultValue = TimeZoneType.PUBLISHER.ToString(), InitialUIValue= TimeZoneType.PUBLISHER.ToString() };
            pTimeZoneType.SetPossibleValues(getSortedEnums(typeof(TimeZoneType)));
            pColumns = new ParameterSimple("columns") { Label = "Columns", Type = eInputParameterType.PlainText, UiType = eParameterExUIType.MiniText_MultipleLines, InputHeight = dimensionMinLines };
            pColumns.SetPossibleValues(getSortedEnums(typeof(Column)));
             pDimensionAttributes = new ParameterSimple("dimensionAttributes") { Label = "Dimension Attributes", Type = eInputParameterType.PlainText, UiType = eParameterExUIType.MiniText_MultipleLines, InputHeight = dimensionMinLines };
            pDimensionAttributes.SetPossibleValues(getSortedEnums(typeof(DimensionAttribute)));
            // Passed through EXT_FromCSV into the query's customFieldIds only when it is not
            // empty.
            pCustomFieldIds = new ParameterSimple("customFieldIds") { Label = "Custom Field IDs (comma separated list)", Notes = "The corresponding dimension(s) (i.e. LINE_ITEM_NAME, ORDER_NAME or CREATIVE_NAME) should also be selected.", Type = eInputParameterType.PlainText, UiType = eParameterExUIType.MiniText_SingleLine};
            // The default TOP_LEVEL keeps parseEnum from getting an empty ad unit view when the
            // user leaves this unset.
            pAddUnitView = new ParameterSimple("adUnitView") { Label = "AdUnitView", Type = eInputParameterType.PlainText, UiType = eParameterExUIType.DropDown, DefaultValue = ReportQueryAdUnitView.TOP_LEVEL.ToString(), InitialUIValue= ReportQueryAdUnitView.TOP_LEVEL.ToString() };
            pAddUnitView.SetPossibleValues(getSortedEnums(typeof(ReportQueryAdUnitView)));
            pDateRangeType = new ParameterSimple("dateRangeType") { Label ="Date Range Type", Type = eInputParameterType.PlainText, UiType = eParameterExUIType.DropDown};
            pDateRangeType.SetPossibleValues(getSortedEnums(typeof(DateRangeType)));
            pSavedQueryId = new ParameterSimple("savedQueryId") { Label="ID of Saved Query", Notes = "You can retrieve this using ths SavedQueries table.", ParameterMode = eInputParameterMode.Simple, Type = eInputParameterType.PlainText };
            pPQL = new ParameterSimple("pql") { Label = "PQL (Publisher Query Language)", Notes = "e.g. 'select CountryCode, Name from Geo_Target'", ParameterMode = eInputParameterMode.Simple, Type = eInputParameterType.PlainText };
            pNetworkCode = new ParameterSimple("networkCode") { Label = "Network Code", ParameterMode = eInputParameterMode.Simple, Type = eInputParameterType.PlainText };
            pStartDate = new ParameterSimple("startDate") { Label = "Start Date", Type = eInputParameterType.DateTimeAsString, UiType = eParameterExUIType.MiniText_SingleLine };
            pEndDate = new ParameterSimple("endDate") { Label = "End Date", Type = eInputParameterType.DateTimeAsString, UiType = eParameterExUIType.MiniText_SingleLine };
            // The end date is checked against the start date parameter, so the two are validated
            // as a pair.
            pEndDate.AddValidationRule(new ValidateStartDate(pStartDate));
            pReportFilter = new ParameterSimple("reportFilter") { Label = "Statement", Notes = "e.g. WHERE status = 'ACTIVE' ORDER BY id LIMIT 30", Type = eInputParameterType.PlainText, UiType = eParameterExUIType.MiniText_SingleLine };


            /// Tables
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable).SetSchema(GoogleOAuth2Implementation.CanAuthTableSchema).AsRequired(pOAuth2).SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(this.GetRevokeAccessUrlList()));
            ts.AddTableDefinition("Networks").AsRequired(pOAuth2); // shows networks accessible for current account
            // Report and ReportRaw take the same parameters. The dates are optional here because
            // they only apply with CUSTOM_DATE; dateRangeType is required because it is parsed
            // without any fallback.
            ts.AddTableDefinition("Report").AsRequired(pOAuth2, pNetworkCode, pDateRangeType, pDimensions, pColumns)
                .AsOptional(pStartDate, pEndDate, pAddUnitView, pDimensionAttributes, pTimeZoneType, pReportFilter, pCustomFieldIds)
                .SetNotes("See <a href='https://developers.google.com/doubleclick-publishers/docs/reference/"+VERSION+"/ReportService.ReportQuery' target='_blank'>this page</a> for "
                + "a more detailed description of the dimensions, metrics and other input parameters and "
                + "<a href='https://developers.google.com/doubleclick-publishers/docs/reference/"+VERSION+"/ReportService.Statement' target='_blank'>this page</a> "
                + "for notes on the Statement parameter."
                + "<br /><br />If you see anything on the "
                + "<a href='https://developers.google.com/doubleclick-publishers/docs/reference/"+VERSION+"/ReportService.ReportQuery' target='_blank'>report query</a> "
                + "which you think is missing please let us know.");
            // Identical inputs to Report. In runReport the only difference is that a name ending
            // in "Raw" writes the decompressed TSV text unchanged.
            ts.AddTableDefinition("ReportRaw").SetIsRaw(TableDefinition.eRawDataType.RawTextAsSingleColumn).AsRequired(pOAuth2, pNetworkCode, pDateRangeType, pDimensions, pColumns)
                .AsOptional(pStartDate, pEndDate, pAddUnitView, pDimensionAttributes, pTimeZoneType, pReportFilter, pCustomFieldIds)
                .SetNotes("See <a href='https://developers.google.com/doubleclick-publishers/docs/reference/" + VERSION + "/ReportService.ReportQuery' target='_blank'>this page</a> for "
                + "a more detailed description of the dimensions, metrics and other input parameters and "
                + "<a href='https://developers.google.com/doubleclick-publishers/docs/reference/" + VERSION + "/ReportService.Statement' target='_blank'>this page</a> "
                + "for notes on the Statement parameter."
                + "<br /><br />If you see anything on the "
                + "<a href='https://developers.google.com/doubleclick-publishers/docs/reference/" + VERSION + "/ReportService.ReportQuery' target='_blank'>report query</a> "
                + "which you think is missing please let us know."
                + "<br /><br />This table returns the unprocessed result from the API (currently set to tab separated values).");

            // The schema lets an empty SavedQueries result still show these three columns.
            ts.AddTableDefinition("SavedQueries").AsRequired(pOAuth2, pNetworkCode).SetSchema(SavedQueriesTable_Columns, eSchemaErrorMode.AlwaysShowOnNoData, eSchemaColumnMode.DoNotTrimUnlessConfigured)
                .SetNotes("Retrieves a list of saved queries which are compatible with the current API version used by the connector (v202008) using "
                + "<a href='https://developers.google.com/doubleclick-publishers/docs/reference/"+VERSION+"/ReportService#getsavedqueriesbystatement' target='_blank'>this</a>. Note that you will only be able to run reports which are compatible with the current API version.");
            // The raw variant below differs only by name suffix, which runReport checks in the
            // same way as for ReportRaw.
            ts.AddTableDefinition("ReportViaSavedQuery").AsRequired(pOAuth2, pNetworkCode, pSavedQueryId).SetNotes("Allows you to run a saved query (see SavedQueries table).");
            ts.AddTableDefinition("ReportViaSavedQueryRaw").SetIsRaw(TableDefinition.eRawDataType.RawTextAsSingleColumn).AsRequired(pOAuth2, pNetworkCode, pSavedQueryId)
                .SetNotes("Allows you to run a saved query (see SavedQueries table)." +
                "<br /><br />This table returns the unprocessed result from the API (currently set to tab separated values).");

            ts.AddTableDefinition("PQL").AsRequired(pOAuth2, pNetworkCode, pPQL)
                .SetNotes("Allows you to run a <a href='https://developers.google.com/doubleclick-publishers/docs/reference/" + VERSION + "/PublisherQueryLanguageService.Statement' target='_blank'>PQL Statement</a> and select columns of interest from various " +
                "<a href='https://developers.google.com/doubleclick-publishers/docs/reference/"+VERSION+"/PublisherQueryLanguageService' target='_blank'>various tables</a>.");
            // runPQL returns the captured SOAP response for this table instead of building a
            // DataTable.
            ts.AddTableDefinition("PQLAsXml").SetIsRaw(TableDefinition.eRawDataType.RawXml).AsRequired(pOAuth2, pNetworkCode, pPQL)
                .SetNotes("Allows you to run a <a href='https://developers.google.com/doubleclick-publishers/docs/reference/" + VERSION + "/PublisherQueryLanguageService.Statement' target='_blank'>PQL Statement</a> and select columns of interest from various " +
                "<a href='https://developers.google.com/doubleclick-publishers/docs/reference/" + VERSION + "/PublisherQueryLanguageService' target='_blank'>various tables</a>." 
                + "<br /><br />This tables returns the raw XML SOAP response from the DFP API for direct processing in your application. This might be useful if your results contain some of the more complex "
                + "data types such as SetValue and ObjectValue which the 'PQL' table does not yet support.");
        }
        #endregion

        /// <summary>
        /// A per-request copy of the parameter values, filled inside the thread-safe validation
        /// delegate, so the rest of the request reads plain strings rather than the shared
        /// parameter fields.
        /// </summary>
        private class Inputs
        {
            internal string pql;
            internal string networkCode;
            internal string refresh_token;
            internal string dimensions;
            internal string columns;
            internal string adUnitView;
            internal string customFieldIds;
            internal string dimensionAttributes;
            internal string timeZoneType;
            internal string reportFilter;
            internal string startDate;
            internal string endDate;
            internal string dateRangeType;
            internal string savedQueryId;
        }

        #region onRequestTable

        /// <summary>
        /// Validates the parameters and copies them into Inputs, stops when a table that needs
        /// OAuth2 has no refresh token, then routes by exact table name to the handler that writes
        /// the result to r.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            var i = new Inputs();

            // All copying happens inside this delegate; reading the parameter fields after it
            // returns could pick up values set for another request.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, delegate
            {
                i.dateRangeType = pDateRangeType.CurrentValue;
                i.pql = pPQL.CurrentValue;
                i.customFieldIds = pCustomFieldIds.CurrentValue;
                i.networkCode = pNetworkCode.CurrentValue;
                i.dimensions = pDimensions.CurrentValue;
                i.columns = pColumns.CurrentValue;
                i.adUnitView = pAddUnitView.CurrentValue;
                i.dimensionAttributes = pDimensionAttributes.CurrentValue;
                i.timeZoneType = pTimeZoneType.CurrentValue;
                i.reportFilter = pReportFilter.CurrentValue;
                i.startDate = pStartDate.CurrentValue;
                i.endDate = pEndDate.CurrentValue;
                i.refresh_token = pOAuth2.refresh_token;
                i.savedQueryId = pSavedQueryId.CurrentValue;
            });

            // The token check only applies to tables that list pOAuth2, so a table without that
            // parameter is not stopped by a missing token.
            if (string.IsNullOrEmpty(i.refresh_token) && this.tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
            {
                HostServices.AttemptToShowUserBalloon(this.Name + " not authenticated.");
                // CanAuthenticate is let through without a token so that it can still write its
                // check table; every other table throws.
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate")) // will just get a blank output
                    throw new APIConnectorException("No refresh_token found for " + Name, this);
            }



            // Case labels are compared exactly, while the token check above uses
            // EXT_AreSameLetters, so a name must match one of these labels as written.
            switch (r.TableName)
            {
                case "CanAuthenticate":                    
                    // The auth-check table is disposed once it has been written.
                    using (var dt = _oauth2Implementation.GetAuthCheckTable(i.refresh_token, DataHelper, Logger))
                    {
                        r.WriteSingle(dt);
                    }
                    break;

                case "Networks":
                    network(i, r);
                    break;
                case "SavedQueries":
                    savedQueries(i, r);
                    break;
                case "Report":
                case "ReportRaw":
                    {
                        // Report tables build a fresh query from the inputs; the saved-query
                        // tables below reuse a query stored on the server. Both then go through
                        // the same runReport path.
                        var rq = buildReportQueryFromInputParameters(i);
                        runReport(i, r, rq);

                        break;
                    }                
                case "ReportViaSavedQuery":
                case "ReportViaSavedQueryRaw":
                    {

                        // getSavedQueries can return null when the API has no results, which is
                        // why null and empty are both handled.
                        var s = getSavedQueries(i, r);

                        if (s == null || s.Count() == 0)
                            throw new APIConnectorException("No saved queries found.", this);

                        // Ids are compared as strings, so "42" matches but " 42" does not.
                        // SingleOrDefault throws if more than one saved query has the same id.
                        var sq = s.SingleOrDefault(a => a.id.ToString() == i.savedQueryId);
                        if (sq == null)
                            throw new APIConnectorException("No saved query found for id " + i.savedQueryId, this);
                        // A saved query that does not fit this API version is refused here rather
                        // than sent to runReport.
                        if (!sq.isCompatibleWithApiVersion)
                            throw new APIConnectorException("Saved query found for id " + i.savedQueryId + " but isCompatibleWithApiVersion is false.", this);

                        runReport(i, r, sq.reportQuery);

                        break;
                    }
                case "PQL":
                case "PQLAsXml":
                    runPQL(i, r);
                    break;
                default:
                    // Any table name not matched above, including a differently cased one, ends
                    // here.
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Returns the enum's names in ordinal string order, for example {"B","A"} becomes
        /// ["A","B"], and is used to fill the drop-down and multi-line value lists.
        /// </summary>
        private string[] getSortedEnums(Type e)
        {
            var l = Enum.GetNames(e).ToList();
            l.Sort();
            return l.ToArray();
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive, and it throws on a null or unknown name, so
        /// parameters passed to it need a default or must be required.
        /// </summary>
        private T parseEnum<T>(string s)
        {
            var e = (T)Enum.Parse(typeof(T), s);
            return e;
        }

        /// <summary>
        /// Empty input gives null, which leaves the field unset. Items that fail to parse are
        /// logged and skipped, so "DATE,BAD" gives only [DATE]. Items are trimmed, so " DATE"
        /// parses.
        /// </summary>
        private T[] parseEnumArray<T>(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            var l = new List<T>();
            // The separator is a comma. In "DATE,,AD_UNIT_NAME" the empty middle item fails to
            // parse and is logged and skipped like any other bad item.
            var a = s.Split(new char[] { char.Parse(",")});
            foreach (var p in a)
            {
                try
                {

                // A failure only affects this item, because the try and catch are inside the loop.
                var e = (T)Enum.Parse(typeof(T), p.Trim());
                l.Add(e);
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Error parsing " + p);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Maps the string inputs onto a ReportQuery. Each scalar enum also sets its Specified
        /// flag, so the value is actually serialized into the request.
        /// </summary>
        private ReportQuery buildReportQueryFromInputParameters(Inputs i)
        {


            var rq = new ReportQuery()
            {
                dateRangeType = parseEnum<DateRangeType>(i.dateRangeType),
                dateRangeTypeSpecified = true
            };

            // Dates are only read for CUSTOM_DATE; for any other range type startDate and endDate
            // stay null and are not sent. Each date is broken into day, month and year, for
            // example a start of 2020-03-05 becomes day 5, month 3, year 2020, with all three
            // Specified flags set.
            if (rq.dateRangeType == DateRangeType.CUSTOM_DATE)
            {
                var s = Helpers.Parsing.ParseStandardDateString(i.startDate);
                var e = Helpers.Parsing.ParseStandardDateString(i.endDate);
                rq.startDate = new Date() { day = s.Day, month = s.Month, year = s.Year };
                rq.startDate.daySpecified = true;
                rq.startDate.monthSpecified = true;
                rq.startDate.yearSpecified = true;
                rq.endDate = new Date() { day = e.Day, month = e.Month, year = e.Year };
                rq.endDate.daySpecified = true;
                rq.endDate.monthSpecified = true;
                rq.endDate.yearSpecified = true;

            }


            // An empty input leaves customFieldIds null, so the query carries no custom fields.
            if (!string.IsNullOrEmpty(i.customFieldIds))
            {
                rq.customFieldIds = i.customFieldIds.EXT_FromCSV();
            }

            // The ad unit view is always parsed, so an empty value here would throw.
            var av = parseEnum<ReportQueryAdUnitView>(i.adUnitView);
            rq.adUnitView = av;
            rq.adUnitViewSpecified = true;

            // Empty dimensions, columns or attributes become null, which leaves the field out of
            // the query.
            rq.dimensions = parseEnumArray<Dimension>(i.dimensions);
            rq.columns = parseEnumArray<Column>(i.columns);
            rq.dimensionAttributes = parseEnumArray<DimensionAttribute>(i.dimensionAttributes);
            // The time zone is always parsed and marked as specified, relying on the PUBLISHER
            // default.
            rq.timeZoneType = parseEnum<TimeZoneType>(i.timeZoneType);
            rq.timeZoneTypeSpecified = true;

            return rq;
        }


        /// <summary>
        /// Runs one report job from submission to output. It submits rq, polls the job status with
        /// a growing delay while refreshing the token as it nears expiry, stops on FAILED, on
        /// cancellation or after MAX_MINUTES, then downloads the gzipped TSV and writes it raw or
        /// as a table.
        /// </summary>
        private void runReport(Inputs i, RequestPackage r, ReportQuery rq)
        {

            var srh = new SoapRequestHeader();

            // need to refresh this periodically for long query phase below
            var credential = _oauth2APIHelper.GetCurrentToken(i.refresh_token);

            // Only counts refreshes for the trace message.
            var noRefreshes = 0;

            // Replaces the captured credential when it has expired or when force is true. Later
            // calls read credential at the moment they run, so they pick up the new token.
            Action<bool> refreshToken = delegate (bool force)
            {
                if (DateTime.Now >= credential.Expires || force)
                {
                    Logger.Trace(this, "Access token refreshed for " + (++noRefreshes) + " time.");
                    credential = _oauth2APIHelper.GetCurrentToken(i.refresh_token, true);
                }
            };

            /// wrapper to apply header
            Action<IClientChannel, Action, Interfaces.Connector_Services.TrackingInfo> runWrapper = delegate (IClientChannel channel, Action a, Interfaces.Connector_Services.TrackingInfo trackingInfo)

            {
                // Gives each SOAP call at most one retry. The first attempt is tracked only if it
                // succeeds. An ApiException fault then triggers a wait or a token refresh before
                // the second attempt, and any other exception type from the first attempt goes
                // straight to the caller.
                try
                {
                    var start = DateTime.Now;
                    runWithHeader(channel, credential.AccessToken, a);
                    TrackAPICall(start, trackingInfo.AddAttempt("Attempt 1"));
                }
                catch (FaultException<ApiException> fe)
                {

                    // A quota fault waits 5 seconds before the retry, and an authentication fault
                    // forces a token refresh instead. Both are recognised by their exact message
                    // text.
                    if (fe.Message == "[QuotaError.EXCEEDED_QUOTA @ ]")
                    {
                        Logger.Warn(this, fe, "[QuotaError.EXCEEDED_QUOTA @ ] Will wait 5 seconds and try one more time.");
                        System.Threading.Thread.Sleep(5000);
                    }
                    else if (fe.Message == "[AuthenticationError.AUTHENTICATION_FAILED @ ]")
                    {
                        Logger.Warn(this, fe, "[AuthenticationError.AUTHENTICATION_FAILED @ ] Will attempt to refresh token, and try one more time.");
                        refreshToken(true);
                    }
                    else if (fe.Message.Contains("ATTRIBUTES_NOT_SUPPORTED_FOR_REQUEST"))
                    {
                        throw;
                    }
                    else
                    {
                        Logger.Error(this, fe, "Error on first attempt at running a DFP request. Will wait 1 second and try once more.");
                        System.Threading.Thread.Sleep(1000);
                    }
                     // The retry reads credential again, so it uses the new token after a forced
                     // refresh. If the retry fails, its exception goes to the caller.
                     var start = DateTime.Now;
                    try
                    {
                        runWithHeader(channel, credential.AccessToken, a);
                    }
                    finally
                    {
                        // Recorded in finally, so the second attempt is tracked whether or not it
                        // succeeds.
                        TrackAPICall(start, trackingInfo.AddAttempt("Attempt 2"));
                    }
                }
            };

            // The network code routes each report call to the chosen network.
            srh.networkCode = i.networkCode;
            srh.applicationName = CONSTS.ProductName;



            // The job carries rq itself, so the statement attached to rq a few lines below is
            // still part of what runReportJob sends.
            var rj = new ReportJob()
            {
                reportQuery = rq
            };

            ReportJob job = new ReportJob();
            ReportJobStatus res = ReportJobStatus.COMPLETED;
            var reportClient = new ReportServiceInterfaceClient(binding, reportEndPoint);

            if (!string.IsNullOrEmpty(i.reportFilter))
            {

                // Only a non-empty filter is attached, so an empty input sends no statement.
                rq.statement = new Statement() { query = i.reportFilter };
            }                        

            // The job id returned here keys every following status and download call.
            runWrapper(reportClient.InnerChannel, delegate
            {
                reportClient.runReportJob(srh, rj, out job);
            },
            Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, Interfaces.Connector_Services.ExtraInfo.Create("RunReportJob")));

            var jobId = job.id;
            // A one-second pause before the first status check.
            System.Threading.Thread.Sleep(1000); // just wait a second here

            runWrapper(reportClient.InnerChannel, delegate
            {
                reportClient.getReportJobStatus(srh, jobId, out res);
            },
            Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, Interfaces.Connector_Services.ExtraInfo.Create("GetReportJob", jobId.ToString()))
            );

            var sw = Stopwatch.StartNew();

            var noSec = 1;
            var thresholdSec = 8;
            // res starts as COMPLETED but is replaced by the status call above, so the loop only
            // runs while the real job is unfinished.
            while (res != ReportJobStatus.COMPLETED)
            {
                if (res == ReportJobStatus.FAILED)
                    throw new APIConnectorException("Report (" + jobId + ") failed.", this);
                if (noSec <= thresholdSec)
                    noSec++;

                System.Threading.Thread.Sleep(noSec * 1000);
                // Polling can run up to MAX_MINUTES, longer than a token may last, so the expiry
                // is checked on every pass.
                refreshToken(false);

                runWrapper(reportClient.InnerChannel, delegate
                {
                reportClient.getReportJobStatus(srh, jobId, out res);
                },
                Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, Interfaces.Connector_Services.ExtraInfo.Create("GetReportJob", jobId.ToString())));

                // Progress is measured in seconds against the MAX_MINUTES limit, for example 600
                // of 7200 after ten minutes.
                r.Progress.Set(MAX_MINUTES*60, (int)(sw.Elapsed.TotalSeconds), "Report (" + jobId + ") still not completed in " + (sw.Elapsed.ToString(@"m\:ss"))+ ". Will wait up to "+MAX_MINUTES+" minutes...");

                // Cancelling returns without writing any output.
                if (r.Progress.Cancelled)
                    return;
                // The limit is checked after the status call, so a job that finishes on the last
                // poll still leaves the loop instead of throwing.
                if (sw.Elapsed.TotalMinutes > MAX_MINUTES)
                    throw new APIConnectorException("Report has exceeded "+MAX_MINUTES+" minutes execution time. This is a "+CONSTS.ProductName+ " defined setting - please contact us if you believe you require a longer threshold.", this);

            }
            // From here progress reports steps 2, 3 and 4 out of 4.
            r.Progress.Set(4, 2, "Report complete, downloading results.");
            refreshToken(false);
            var url = "";
            runWrapper(reportClient.InnerChannel, delegate
            {
                // The URL comes back as a plain string and is fetched with a WebClient, outside
                // the SOAP binding and its bearer header.
                reportClient.getReportDownloadUrlWithOptions(srh, jobId, reportOptions, out url);
            },
            Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, Interfaces.Connector_Services.ExtraInfo.Create("getReportDownloadUrlWithOptions"))
            );            

            using (System.Net.WebClient webClient = new System.Net.WebClient())
            {
                // Uses the host's proxy settings for the download.
                webClient.Proxy = Helpers.Web.GetProxy();
                r.Progress.Set(4, 3, "Report complete, unzipping results.");

                string reportStr = "";
                {
                    {
                        var start = DateTime.Now;
                        // The body is gunzipped because setup asked for gzip compression; the
                        // whole report is read into one string in memory, and the tracked time
                        // covers both download and decompression.
                        using (var gzipStream = new System.IO.Compression.GZipStream(webClient.OpenRead(url), System.IO.Compression.CompressionMode.Decompress))
                        {
                            using (var sr = new System.IO.StreamReader(gzipStream))
                            {
                                reportStr = sr.ReadToEnd();
                                TrackAPICall(start, Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, Interfaces.Connector_Services.ExtraInfo.Create("DownloadedAndUnzippedFile")));

                            }
                        }
                    }
                }                

                r.Progress.Set(4, 4, "Report complete, results unzipped.");

                // Raw tables write the text with a tab-separated media type and skip parsing.
                if (r.TableName.EndsWith("Raw"))
                {
                    r.WriteRaw(reportStr, "text/tab-separated-values");
                    return;
                }
                    // The text is split on tabs into a DataTable.
                    using (var dataTable = DelimitedFileHelpers.ConvertDelimitedFileToDataTable(reportStr, "\t", true, false))
                    {
                        // square brackets in column names are replaced
                        foreach (DataColumn c in dataTable.Columns)
                        {
                            // Each bracket becomes an underscore, so a column header "A[1]"
                            // becomes "A_1_".
                            c.ColumnName = c.ColumnName.Replace("[", "_");
                            c.ColumnName = c.ColumnName.Replace("]", "_");
                        }

                        r.WriteSingle(dataTable);
                    }               
            }
        }
        #endregion

        #region helpers

        /// <summary>
        /// Builds one string column per public property of T and one row per element, filling each
        /// cell by reflection. An empty array gives a table with columns and no rows.
        /// </summary>
        private DataTable convertArrayOfObjects<T>(T[] vals)
        {

            var props = typeof(T).GetProperties();

            var ret = new DataTable();
            foreach (var p in props)
            {
                var name = p.Name;
                ret.Columns.Add(name);
            }

            foreach (var v in vals)
            {
                var row = ret.NewRow();
                foreach (var p in props)
                {
                    var name = p.Name;
                    var val = p.GetValue(v, null);
                    row[name] = val;
                }
                ret.Rows.Add(row);

            }
            return ret;
        }
        #endregion

        /// <summary>
        /// The scope ties the outgoing message properties to this channel, so the bearer header
        /// only reaches calls made inside ac; once the scope is disposed, later calls on the
        /// channel no longer carry it.
        /// </summary>
        private void runWithHeader(IClientChannel channel, string token, Action ac)
        {
            using (new OperationContextScope(channel))
            {
                // Create the SOAP authorization header
                HttpRequestMessageProperty httpHeader = new HttpRequestMessageProperty();
                // The token is sent as an HTTP Authorization header instead of inside the SOAP
                // envelope.
                httpHeader.Headers["Authorization"] = "Bearer " + token;

                // Add the header to the operation context
                OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpHeader;

                // ac must make its SOAP call synchronously inside the scope, or the header set
                // above is not applied to it.
                ac();
            }
        }

#pragma warning disable 1591

        /// <summary>
        /// Fetches every saved query in one call, without the retry wrapper, using a token from the
        /// helper. The result can be null when the page has no results.
        /// </summary>
        private SavedQuery[] getSavedQueries(Inputs i, RequestPackage r)
        {
            var report = new ReportServiceInterfaceClient(binding, reportEndPoint);
            SavedQueryPage res = null;

            var srh = new SoapRequestHeader();
            srh.networkCode = i.networkCode;
            srh.applicationName = CONSTS.ProductName;
            var token = this._oauth2APIHelper.GetCurrentToken(i.refresh_token).AccessToken;
            var start = DateTime.Now;
            // filter on saved queries
            Statement filter = new Statement();
            // An empty Statement applies no filter, so every saved query visible to the network
            // comes back.
            runWithHeader(report.InnerChannel, token, delegate
            {
                report.getSavedQueriesByStatement(srh, filter, out res); 
            } );
            
            TrackAPICall(start, Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, Interfaces.Connector_Services.ExtraInfo.Create("GetSavedQueries")));

            // Both callers deal with a null result: savedQueries writes an empty table, and
            // onRequestTable throws.
            return res.results;
        }

        private void savedQueries(Inputs i, RequestPackage r)
        {

            var res = getSavedQueries(i, r);

            using (var dt = DataHelper.CreateEmptyDataTable(SavedQueriesTable_Columns))
            {
                // A null result still writes the empty table with the three schema columns.
                if (res != null)
                {
                    foreach (var sq in res)
                    {
                        dt.Rows.Add(sq.id, sq.name, sq.isCompatibleWithApiVersion);
                    }
                }

                r.WriteSingle(dt);
            }
        }
        /// <summary>
        /// Lists the networks the token's account can use; its output supplies the network code the
        /// other tables need. It makes one call without the retry wrapper.
        /// </summary>
        private void network(Inputs i, RequestPackage r)
        {
            var network = new DFP_202008_Network.NetworkServiceInterfaceClient(binding, networkEndpoint);
            DFP_202008_Network.Network[] res = null;

            // The header carries no network code, since this call is not scoped to a single
            // network.
            var srhNetwork = new DFP_202008_Network.SoapRequestHeader();
            var token = this._oauth2APIHelper.GetCurrentToken(i.refresh_token).AccessToken;
            var start = DateTime.Now;
            runWithHeader(network.InnerChannel, token, delegate
            {
                network.getAllNetworks(srhNetwork, out res);
            });


            TrackAPICall(start, Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, Interfaces.Connector_Services.ExtraInfo.Create("GetAllNetworks")));


            // One row per network, with the columns in the same order as the values in Rows.Add.
            using (var dt = DataHelper.CreateEmptyDataTable(new string[] { "currencyCode", "displayName", "id", "isTest", "networkCode", "propertyCode", "timeZone" }))
            {
                foreach (var x in res)
                {
                    dt.Rows.Add(x.currencyCode, x.displayName, x.id, x.isTest, x.networkCode, x.propertyCode, x.timeZone);
                }

                r.WriteSingle(dt);
            }

        }

        /// <summary>
        /// Runs one PQL select. A logging behaviour records the raw SOAP response so PQLAsXml can
        /// return it; the PQL table instead builds a DataTable, turning each typed value into a
        /// plain cell value.
        /// </summary>
        private void runPQL(Inputs i, RequestPackage r)
        {
            var s = new DFP_202008_PQLEx.Statement() { query = i.pql };

            var pi = new DFP_202008_PQLEx.PublisherQueryLanguageServiceInterfaceClient(binding, pqlEndPoint);

            // The behaviour is added before the call, so it captures the response later read from
            // SOAPResponse.
            var seb = new HTTP_and_Authorisation.SOAP.LoggingEndPointBehaviour();
            pi.Endpoint.Behaviors.Add(seb);

            var srh = new DFP_202008_PQLEx.SoapRequestHeader()
            {
                    networkCode = i.networkCode
                , applicationName = CONSTS.ProductName
            };
            var start = DateTime.Now;
            var token = this._oauth2APIHelper.GetCurrentToken(i.refresh_token).AccessToken;
            // Getting the token is tracked as a separate call from the select itself.
            TrackAPICall(start, Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, Interfaces.Connector_Services.ExtraInfo.Create("GetToken")));

            DFP_202008_PQLEx.ResultSet results = null;
            start = DateTime.Now;
            runWithHeader(pi.InnerChannel, token, delegate
            {
                pi.select(srh, s, out results);
            });
            TrackAPICall(start, Interfaces.Connector_Services.TrackingInfo.Table(r.TableName));


            // The XML table returns the captured response as it is, so value types the table path
            // does not convert still reach the caller.
            if (r.TableName.EndsWith("AsXml"))
            {
                r.WriteRawXml(seb.SOAPResponse);
                return;
            }

            using (var dt = new System.Data.DataTable())
            {
                // Columns come from the result's labels, in result order, so each row's values
                // line up by position.
                foreach (var c in results.columnTypes)
                {                    
                    dt.Columns.Add(c.labelName);
                }
                // With no matching rows, the table is still written, with its columns and no rows.
                if (results.rows != null)
                {
                    foreach (var row in results.rows)
                    {

                        var l = new List<object>();
                        // Each value is matched by runtime type. Text, number, boolean, date and
                        // date-time values give a cell value, with dates formatted by
                        // EXT_AsQwcString. Set and targeting values give a placeholder message.
                        foreach (DFP_202008_PQLEx.Value va in row.values)
                        {


                            if (va is DFP_202008_PQLEx.TextValue)
                            {
                                l.Add(((DFP_202008_PQLEx.TextValue)va).value);
                                continue;
                            }
                            if (va is DFP_202008_PQLEx.SetValue)
                            {
                                l.Add("SetValue not yet supported.");
                                continue;
                            }
                            if (va is DFP_202008_PQLEx.NumberValue)
                            {
                                l.Add(((DFP_202008_PQLEx.NumberValue)va).value);
                                continue;

                            }
                            if (va is DFP_202008_PQLEx.DateValue)
                            {
                                l.Add(((DFP_202008_PQLEx.DateValue)va).value.EXT_AsQwcString());
                                continue;
                            }
                            if (va is DFP_202008_PQLEx.DateTimeValue)
                            {
                                l.Add(((DFP_202008_PQLEx.DateTimeValue)va).value.EXT_AsQwcString());
                                continue;
                            }
                            
                            if (va is DFP_202008_PQLEx.BooleanValue)
                            {
                                l.Add(((DFP_202008_PQLEx.BooleanValue)va).value);
                                continue;
                            }
                            if (va is DFP_202008_PQLEx.TargetingValue)
                            {
                                l.Add("TargetingValue not yet supported.");
                                continue;
                            }
                            // Any other value type writes its type name and a message, so every
                            // row still has one cell per column.
                            l.Add(va.GetType()?.ToString()+ " not yet supported.");
                            continue;

                        }                        
                        // Rows.Add takes the values by position, matching the column order above.
                        dt.Rows.Add(l.ToArray());
                    }
                }

                r.WriteSingle(dt);
            }
        }

#pragma warning restore 1591


        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return new List<UsefulLink>()
            {
                new UsefulLink("Ad Manager API Terms and Conditions", "https://developers.google.com/ad-manager/api/third-parties")
            };
        }

        /// <summary>
        /// Lists the OAuth URLs plus the three service endpoints the clients call. AddIfNotPresent
        /// keeps each entry from being listed twice.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions() => new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().ToArray())
            .AddIfNotPresent("https://ads.google.com/apis/ads/publisher/v202008/NetworkService")
            .AddIfNotPresent("https://ads.google.com/apis/ads/publisher/v202008/ReportService")
            .AddIfNotPresent("https://ads.google.com/apis/ads/publisher/v202008/PublisherQueryLanguageService");

        public override IEnumerable<UsefulLink> GetAPIChangeLog() => UsefulLink.Single("Change Log (v202008)", "https://developers.google.com/doubleclick-publishers/docs/rel_notes#v202008");

        public override IEnumerable<UsefulLink> GetAPIDocs() => UsefulLink.Single("API Docs (v202008)", "https://developers.google.com/doubleclick-publishers/docs/reference/v202008/ReportService");

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList() => UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);

        public override IEnumerable<UsefulLink> GetAPIStatusPage() => UsefulLink.Single("Ads Status Dashboard", "https://ads.google.com/status");

        public override string GetRSSFeedForAPI() => "http://feeds.feedburner.com/blogspot/BgIHu";

        public override ePriceBand GetPriceBand() => ePriceBand.Band4;
        public override string LefAttributeName => "GOOGLEDFP";
    }
}
