/*
 * Connects to the Google Ad Manager SOAP API and serves its data as named tables. PopulateTableSet
 * has to run first: it configures the shared binding and report download options, builds the
 * OAuth2 objects and declares every table with its parameters. onRequestTable copies the parameter
 * values into a per-request Inputs object, checks that a refresh token is present, and then
 * dispatches by table name to the network, saved-query, report or PQL routines. Report tables
 * submit a report job, poll its status, download a gzip TSV file and write it either raw or as a
 * DataTable. Each SOAP call goes through runWithHeader, which attaches the bearer token.
 */
using System;
using APIConnectorInterfaces;
using System.Collections.Specialized;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using System.Collections.Generic;
using APIConnectorInterfaces.Exceptions;
using System.ServiceModel;
using GoogleAdManagerConnector.DFP_201902_Reports;
using APIConnectorInterfaces.HTTP_and_Authorisation.SOAP;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using System.Data;
using System.ServiceModel.Channels;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using DateTime = System.DateTime;

namespace GoogleAdManagerConnector
{
    public class GoogleAdManagerConnector : APIConnectorInterfaces.APIConnectorBase, IUseNonStandardHTTPCalls, IAmAnInterfaceWhichCanBeAppliedToAConnector
    {
        #region DONE

        private const string VERSION = "v201902";
        /// <summary>
        /// Used in three places: the binding's send and receive timeouts, the limit on how long
        /// runReport polls a report job, and the scale of the polling progress bar (120 × 60 = 7200
        /// seconds).
        /// </summary>
        private const int MAX_MINUTES = 120;

        /// <summary>
        /// Filled in by setup() before any report runs. runReport requests the download URL with
        /// these options and decompresses the file with GZipStream, so useGzipCompression has to
        /// stay true to match that decoding.
        /// </summary>
        private readonly ReportDownloadOptions reportOptions = new ReportDownloadOptions();

        #endregion
        public override string Name => "Garvovex Google Ad Manager Connector";
        public override string HelpUrl => ConvertHelpIdToURL("helpid:Google_ad_manager_connector");
        public override string APIVersion => VERSION;

        /// <summary>
        /// Applies only to the Report and ReportRaw tables. For every other table the query string
        /// is left unchanged.
        /// </summary>
        protected override void TweakQueryStringParameters(string tableName, NameValueCollection queryParams)
        {
            // The name is lowercased so the case labels match however the caller cased the table
            // name.
            switch (tableName.ToLower())
            {
                case "report":
                case "reportraw":
                    // The setting defaults to an empty string, so an unset range type also counts
                    // as "not CUSTOM_DATE" and the two entries are removed.
                    if (Settings.GetSetting("dateRangeType", "").ToString() != DateRangeType.CUSTOM_DATE.ToString())
                    {
                        //for some reason the Q client does not correct remove these if the download date not set
                        queryParams.Remove("startData");
                        queryParams.Remove("endData");
                    }

                    break;
            }
        }

        #region Parameters

        /// <summary>
        /// These parameter objects are created in PopulateTableSet and stay null until it has run.
        /// onRequestTable reads their current values only inside the validation callback.
        /// </summary>
        ParameterOAuth2Token pOAuth2 = null;
        ParameterSimple pDimensions = null;
        ParameterSimple pColumns = null;
        ParameterSimple pPQL = null;
        ParameterSimple pAddUnitView = null;
        ParameterSimple pDimensionAttributes = null;
        ParameterSimple pTimeZoneType = null;
        ParameterSimple pNetworkCode = null;
        ParameterSimple pReportFilter = null;
        ParameterSimple pStartDate = null;
        ParameterSimple pEndDate = null;
        ParameterSimple pDateRangeType = null;
        private ParameterSimple pSavedQueryId;
        private ParameterSimple pCustomFieldIds;
        private ParameterSimple pDimensionFilters;

        #endregion

        /// <summary>
        /// Created in PopulateTableSet. The auth-check table and GetRequiredPermissions both depend
        /// on it, so calling either one earlier would hit a null reference.
        /// </summary>
        GoogleOAuth2Implementation _oauth2Implementation = null;
        /// <summary>
        /// Supplies access tokens from the stored refresh token. Passing true as the second
        /// argument to GetCurrentToken forces a new token.
        /// </summary>
        IOAuth2WithRefreshTokenAPIHelper _oauth2APIHelper = null;

        /// <summary>
        /// Mutates the shared reportOptions and binding fields, and is called at the start of
        /// PopulateTableSet. Each *Specified flag is set to true, so that the XmlSerializer-based
        /// proxy sends the matching value; without it the value would be left out of the request.
        /// </summary>
        private void setup()
        {
            reportOptions.exportFormat = ExportFormat.TSV;
            reportOptions.exportFormatSpecified = true;
            reportOptions.useGzipCompression = true;
            reportOptions.useGzipCompressionSpecified = true;
            reportOptions.includeReportProperties = false;
            reportOptions.includeReportPropertiesSpecified = true;
            reportOptions.includeTotalsRow = false;
            reportOptions.includeTotalsRowSpecified = true;

            // Transport mode makes every client built on this binding use HTTPS with no
            // message-level security.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            // Report and PQL responses can be large. This raises the receive cap to just under
            // int.MaxValue bytes so big SOAP replies are not rejected.
            binding.MaxReceivedMessageSize = int.MaxValue - 1;
            // A single SOAP call may take up to MAX_MINUTES before the channel gives up, which
            // matches the overall report polling limit.
            binding.SendTimeout = System.TimeSpan.FromMinutes(MAX_MINUTES);
            binding.ReceiveTimeout = System.TimeSpan.FromMinutes(MAX_MINUTES);
        }

        private readonly EndpointAddress networkEndpoint = new EndpointAddress("https://ads.google.com/apis/ads/publisher/v201902/NetworkService");
        private readonly EndpointAddress reportEndPoint = new EndpointAddress("https://ads.google.com/apis/ads/publisher/v201902/ReportService");
        private readonly EndpointAddress pqlEndPoint = new EndpointAddress("https://ads.google.com/apis/ads/publisher/v201902/PublisherQueryLanguageService");
        /// <summary>
        /// A single binding is shared by the network, report and PQL clients. Any change made in
        /// setup() therefore applies to all three.
        /// </summary>
        private readonly BasicHttpBinding binding = new BasicHttpBinding();

        /// <summary>
        /// Runs once to build the table catalogue. It reads the client id, secret and redirect URL
        /// from the host settings, creates the OAuth2 objects with the dfp scope, then declares
        /// each parameter and binds it to tables as required or optional.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            setup();

            string client_Id = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string client_Secret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            string redirect_url = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);

            _oauth2Implementation = new GoogleOAuth2Implementation(client_Id, client_Secret, redirect_url, "email profile https://www.googleapis.com/auth/dfp", HostServices.APICallTracker);
            _oauth2APIHelper =  HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);

            pOAuth2 = new ParameterOAuth2Token(_oauth2Implementation);

            // A shared height for the multiline free-text inputs (dimensions, columns, dimension
            // attributes, dimension filters).
            int inputHeight = 100;

            pDimensions = new ParameterSimple("dimensions") { Label = "Dimensions", Type = eInputParameterType.Arbitrary_Delimited_Values, UiType = eParameterExUIType.Free_Text_Multiline, InputHeight = inputHeight };
            pTimeZoneType = new ParameterSimple("timeZoneType") { Label = "TimeZone Type", UiType = eParameterExUIType.Single_Selection_Drop_Down, DefaultValue = "PUBLISHER" };
            // The drop-down and suggestion lists come from the proxy enums, sorted alphabetically
            // by getSortedEnums. The text the user picks must match an enum name, because
            // buildReportQueryFromInputParameters parses it with Enum.Parse.
            pTimeZoneType.SetPossibleValues(getSortedEnums(typeof(TimeZoneType)));
            pColumns = new ParameterSimple("columns") { Label = "Columns", Type = eInputParameterType.Arbitrary_Delimited_Values, UiType = eParameterExUIType.Free_Text_Multiline, InputHeight = inputHeight };
            pDimensionAttributes = new ParameterSimple("dimensionAttributes") { Label = "Dimension Attributes", Type = eInputParameterType.Arbitrary_Delimited_Values, UiType = eParameterExUIType.Free_Text_Multiline, InputHeight = inputHeight };
            // Hidden from the UI, but still accepted as an optional input on the report tables.
            pDimensionFilters = new ParameterSimple("dimensionFilters") { Label = "Dimension Filters", Type = eInputParameterType.Arbitrary_Delimited_Values, UiType = eParameterExUIType.Free_Text_Multiline, InputHeight = inputHeight, Hidden = true };
            pCustomFieldIds = new ParameterSimple("customFieldIds") { Label = "Custom Field IDs (comma separated list)", Notes = "The corresponding dimension(s) (i.e. LINE_ITEM_NAME, ORDER_NAME or CREATIVE_NAME) should also be selected.", Type = eInputParameterType.Arbitrary_Delimited_Values, UiType = eParameterExUIType.Free_Text_SingleLine };

            pDimensions.SetPossibleValues(getSortedEnums(typeof(Dimension)));
            pColumns.SetPossibleValues(getSortedEnums(typeof(Column)));
            pDimensionAttributes.SetPossibleValues(getSortedEnums(typeof(DimensionAttribute)));
            // Defaults to TOP_LEVEL. buildReportQueryFromInputParameters parses this value
            // unconditionally, so the default keeps it from being empty.
            pAddUnitView = new ParameterSimple("adUnitView") { Label = "AdUnitView", Type = eInputParameterType.Arbitrary_Delimited_Values, UiType = eParameterExUIType.Single_Selection_Drop_Down, DefaultValue = ReportQueryAdUnitView.TOP_LEVEL.ToString() }.SetPossibleValues(getSortedEnums(typeof(ReportQueryAdUnitView)));
            // There is no default value here, and the report tables list it as required. An empty
            // or unknown value makes parseEnum throw when the query is built.
            pDateRangeType = new ParameterSimple("dateRangeType") { Label = "Date Range Type", Type = eInputParameterType.Arbitrary_Delimited_Values, UiType = eParameterExUIType.Single_Selection_Drop_Down }.SetPossibleValues(getSortedEnums(typeof(DateRangeType)));

            pSavedQueryId = new ParameterSimple("savedQueryId") { Label = "ID of Saved Query", Notes = "You can retrieve this using ths SavedQueries table.", ParameterMode = eInputParameterMode.required, Type = eInputParameterType.Arbitrary_Delimited_Values };

            pPQL = new ParameterSimple("pql") { Label = "PQL (Publisher Query Language)", Notes = "e.g. 'select CountryCode, Name from Geo_Target'", ParameterMode = eInputParameterMode.required, Type = eInputParameterType.Arbitrary_Delimited_Values };

            pNetworkCode = new ParameterSimple("networkCode") { Label = "Network Code", ParameterMode = eInputParameterMode.required, Type = eInputParameterType.Arbitrary_Delimited_Values };
            pStartDate = new ParameterSimple("startDate") { Label = "Start Date", Type = eInputParameterType.Absolute_Or_Relative_Date_Or_Datetime, UiType = eParameterExUIType.Free_Text_SingleLine };
            pEndDate = new ParameterSimple("endDate") { Label = "End Date", Type = eInputParameterType.Absolute_Or_Relative_Date_Or_Datetime, UiType = eParameterExUIType.Free_Text_SingleLine };
            // Checks the end date against the start date parameter.
            pEndDate.AddValidationRule(new APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules.ValidateStartDate(pStartDate));
            pReportFilter = new ParameterSimple("reportFilter") { Label = "Statement", Notes = "e.g. WHERE status = 'ACTIVE' ORDER BY id LIMIT 30", Type = eInputParameterType.Arbitrary_Delimited_Values, UiType = eParameterExUIType.Free_Text_SingleLine };

            // A connection-check table whose schema and name come from the shared Google OAuth2
            // implementation. onRequestTable lets this table run even without a refresh token, so
            // it can report that state.
            ts.AddTableDefinition("CanAuthenticate")
               .SetIsConnectionCheckTable(APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations.GoogleOAuth2Implementation.CheckAuthTable)
                .SetSchema(APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations.GoogleOAuth2Implementation.CanAuthTableSchema)
               .AsRequired(pOAuth2)
               .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            ts.AddTableDefinition("Networks")
               .AsRequired(pOAuth2);

            // Report and ReportRaw take the same parameters and both end up in runReport. Only the
            // "Raw" suffix of the table name decides whether the TSV is returned as-is or parsed
            // into a DataTable.
            ts.AddTableDefinition("Report")
               .AsRequired(pOAuth2, pNetworkCode, pDateRangeType, pDimensions, pColumns)
               .AsOptional(pStartDate, pEndDate, pAddUnitView, pDimensionAttributes, pTimeZoneType, pDimensionFilters, pReportFilter, pCustomFieldIds)
               .SetNotes("See <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/ReportService.ReportQuery' target='_blank'>this page</a> for a more detailed description of the dimensions, metrics and other input parameters and <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/ReportService.Statement' target='_blank'>this page</a> for notes on the Statement parameter." +
                "<br /><br />" +
                "If you see anything on the <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/ReportService.ReportQuery' target='_blank'>report query</a> which you think is missing please let us know.");
            ts.AddTableDefinition("ReportRaw")
               .SetIsRaw(TableDefinition.eRawDataType.TSV)
               .AsRequired(pOAuth2, pNetworkCode, pDateRangeType, pDimensions, pColumns)
               .AsOptional(pStartDate, pEndDate, pAddUnitView, pDimensionAttributes, pTimeZoneType, pDimensionFilters, pReportFilter, pCustomFieldIds)
               .SetNotes("See <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/ReportService.ReportQuery' target='_blank'>this page</a> for a more detailed description of the dimensions, metrics and other input parameters and <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/ReportService.Statement' target='_blank'>this page</a> for notes on the Statement parameter." +
            "<br /><br />" +
            "If you see anything on the <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/ReportService.ReportQuery' target='_blank'>report query</a> which you think is missing please let us know." +
            "<br /><br />" +
            "This table returns the unprocessed result from the API (currently set to tab separated values).");

            // Rows that fail the id/name/isCompatibleWithApiVersion schema are dropped rather than
            // failing the whole table, and any extra columns are ignored.
            ts.AddTableDefinition("SavedQueries")
               .AsRequired(pOAuth2, pNetworkCode)
               .SetSchema(SavedQueriesTable_Columns, eSchemaErrorMode.throw_away_rows_but_process_other_rows_if_possible, eSchemaColumnMode.ignore_extra_columns)
               .SetNotes("Retrieves a list of saved queries which are compatible with the current API version used by the connector (v201902) using <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/ReportService#getsavedqueriesbystatement' target='_blank'>this</a>. Note that you will only be able to run reports which are compatible with the current API version.");

            // Looks up the saved query by id, then runs its stored ReportQuery through the same
            // runReport path as the Report table.
            ts.AddTableDefinition("ReportViaSavedQuery")
               .AsRequired(pOAuth2, pNetworkCode, pSavedQueryId)
               .SetNotes("Allows you to run a saved query (see SavedQueries table).");

            ts.AddTableDefinition("ReportViaSavedQueryRaw")
                        .SetIsRaw(TableDefinition.eRawDataType.TSV)
                        .AsRequired(pOAuth2, pNetworkCode, pSavedQueryId)
                        .SetNotes("Allows you to run a saved query (see SavedQueries table)." +
            "<br /><br />" +
            "This table returns the unprocessed result from the API (currently set to tab separated values).");

            // PQL returns a DataTable built from the typed result set. PQLAsXml returns the
            // captured SOAP response XML instead.
            ts.AddTableDefinition("PQL")
               .AsRequired(pOAuth2, pNetworkCode, pPQL)
               .SetNotes("Allows you to run a <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/PublisherQueryLanguageService.Statement' target='_blank'>PQL Statement</a> and select columns of interest from various <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/PublisherQueryLanguageService' target='_blank'>various tables</a>.");

            ts.AddTableDefinition("PQLAsXml")
                .SetIsRaw(TableDefinition.eRawDataType.XML)
               .AsRequired(pOAuth2, pNetworkCode, pPQL)
               .SetNotes("Allows you to run a <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/PublisherQueryLanguageService.Statement' target='_blank'>PQL Statement</a> and select columns of interest from various <a href='https://developers.google.com/doubleclick-publishers/docs/reference/v201902/PublisherQueryLanguageService' target='_blank'>various tables</a>." +
            "<br /><br />" +
            "This tables returns the raw XML SOAP response from the DFP API for direct processing in your application. This might be useful if your results contain some of the more complex data types such as SetValue and ObjectValue which the 'PQL' table does not yet support.");

        }

        /// <summary>
        /// Returns the enum's member names sorted alphabetically, for use as parameter choices. The
        /// enum values themselves are not used.
        /// </summary>
        private string[] getSortedEnums(Type e)
        {
            List<string> nonsortedEnums = Enum.GetNames(e).ToList();
            nonsortedEnums.Sort();
            return nonsortedEnums.ToArray();
        }
        /// <summary>
        /// A per-request snapshot of the parameter values as strings. It is filled inside the
        /// validation callback, so the handlers below read these fields rather than the shared
        /// parameter objects.
        /// </summary>
        class Inputs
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
        /// <summary>
        /// Handles one table request from start to finish: capture and validate inputs, check
        /// authentication, then dispatch on the exact table name. The switch is case-sensitive,
        /// unlike TweakQueryStringParameters.
        /// </summary>
        protected override void onRequestTable(APIConnectorInterfaces.RequestPackage r)
        {

            Inputs i = new Inputs();

            // All parameter values are copied in this one callback. Later code depends only on the
            // Inputs object, not on the parameters' CurrentValue at some later moment.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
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

            // Runs only for tables that declare the OAuth2 parameter. For the connection-check
            // table it shows the balloon but does not throw, so the check can still return its
            // result.
            if (string.IsNullOrEmpty(i.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
            {
                HostServices.AttemptToShowUserBalloon($"{Name} not authenticated.");
                if (!r.TableName.EXT_AreSameLetters(APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations.GoogleOAuth2Implementation.CheckAuthTable))
                    throw new APIConnectorException($"No refresh_token found for {this.Name}", this);
            }

            switch (r.TableName)
            {
                case APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations.GoogleOAuth2Implementation.CheckAuthTable:
                    // The auth-check table is built from the refresh token, which may be empty
                    // here, and is disposed once it has been written.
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
                        // The query is built from user inputs. parseEnum exceptions for bad date
                        // range, ad unit view or time zone values are raised here, before any API
                        // call is made.
                        var rq = buildReportQueryFromInputParameters(i);
                        runReport(i, r, rq);
                    }
                    break;
                case "ReportViaSavedQuery":
                case "ReportViaSavedQueryRaw":
                    {
                        //get saved query by id
                        var qs = getSavedQueries(i, r);
                        // getSavedQueries can return null when the API page has no results. Both
                        // the null case and the empty case are reported the same way.
                        if (qs == null || qs.Count() == 0)
                            throw new APIConnectorException("No saved queries found.", this);

                        // Matching uses the id's string form, so the input has to equal it
                        // exactly. For example, an id of 123 matches "123" but not "0123" or "
                        // 123". SingleOrDefault throws if two queries share the id.
                        var qToRun = qs.SingleOrDefault(a => a.id.ToString() == i.savedQueryId);
                        if (qToRun == null)
                            throw new APIConnectorException("No saved query found for id " + i.savedQueryId, this);
                        // An incompatible saved query is rejected before it can be submitted as a
                        // report job.
                        if (!qToRun.isCompatibleWithApiVersion)
                            throw new APIConnectorException("Saved query found for id " + i.savedQueryId + " but isCompatibleWithApiVersion is false.", this);

                        //run query
                        runReport(i, r, qToRun.reportQuery);
                    }
                    break;

                case "PQL":
                case "PQLAsXml":
                        // Both PQL tables share one routine, which picks the output form from the
                        // "AsXml" suffix.
                        runPQL(i, r);
                    break;
                case "AdUnitsByStatement":
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
                case "AdUnitSizesByStatement":
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
                // Any name not handled above, including other casings of a known name, ends up
                // here.
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Enum.Parse is case-sensitive here and throws on null, empty or unknown names. The error
        /// therefore reaches the caller instead of being logged and skipped as in parseEnumArray.
        /// </summary>
        private T parseEnum<T>(string s)
        {
            return (T)Enum.Parse(typeof(T), s);
        }

        /// <summary>
        /// Splits on commas and parses each item. Items that fail are logged and skipped, so
        /// "A,BOGUS" returns an array with only A. Null or empty input returns null instead of an
        /// empty array.
        /// </summary>
        private T[] parseEnumArray<T>(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            List<T> temp = new List<T>();

            foreach (string item in s.Split(char.Parse(",")))
            {
                try
                {
                    //throw error on invalid input
                    var newE = (T)Enum.Parse(typeof(T), item);
                    temp.Add(newE);
                }
                catch (Exception ex)
                {
                    Logger.Error(this, ex, "Error parsing " + item);
                }
            }
            return temp.ToArray();
        }

        /// <summary>
        /// Maps the Inputs strings onto a ReportQuery. Every enum field gets its *Specified flag
        /// set to true so the serializer sends it. The two explicit dates are set only for
        /// CUSTOM_DATE.
        /// </summary>
        private ReportQuery buildReportQueryFromInputParameters(Inputs i)
        {
            var rq = new ReportQuery();

            //dates
            var dtt = parseEnum<DateRangeType>(i.dateRangeType);
            rq.dateRangeType = dtt;
            rq.dateRangeTypeSpecified = true;

            // For any other range type the start and end dates are left unset, even if the user
            // entered them.
            if (dtt == DateRangeType.CUSTOM_DATE)
            {
                // Each parsed date is split into day, month and year fields for the API's Date
                // type. Each part's Specified flag is set so all three are serialized.
                var sd = APIConnectorInterfaces.Helpers.Parsing.ParseStandardDateString(i.startDate);
                var ed = APIConnectorInterfaces.Helpers.Parsing.ParseStandardDateString(i.endDate);
                rq.startDate = new DFP_201902_Reports.Date() { day = sd.Day, month = sd.Month, year = sd.Year };
                rq.startDate.daySpecified = true; rq.startDate.monthSpecified = true; rq.startDate.yearSpecified = true;

                rq.endDate = new DFP_201902_Reports.Date() { day = ed.Day, month = ed.Month, year = ed.Year };
                rq.endDate.daySpecified = true; rq.endDate.monthSpecified = true; rq.endDate.yearSpecified = true;
            }

            // The CSV text is converted with EXT_FromCSV and only assigned when it is non-empty.
            // Otherwise customFieldIds stays unset.
            if (!string.IsNullOrEmpty(i.customFieldIds))
                rq.customFieldIds = i.customFieldIds.EXT_FromCSV();

            //enums
            var aut = parseEnum<ReportQueryAdUnitView>(i.adUnitView);
            rq.adUnitView = aut;
            rq.adUnitViewSpecified = true;
            // An empty dimensions, columns or attributes input produces null here, which leaves
            // that field out of the query.
            rq.dimensions = parseEnumArray<Dimension>(i.dimensions);
            rq.columns = parseEnumArray<Column>(i.columns);
            rq.dimensionAttributes = parseEnumArray<DimensionAttribute>(i.dimensionAttributes);
            rq.timeZoneType = parseEnum<TimeZoneType>(i.timeZoneType);
            rq.timeZoneTypeSpecified = true;

            return rq;
        }
        /// <summary>
        /// Submits a report job, polls until it completes, then downloads and writes the gzip TSV
        /// result. Every SOAP call uses runWrapper for one retry, and between polls the access
        /// token is refreshed when it has expired.
        /// </summary>
        private void runReport(Inputs i, APIConnectorInterfaces.RequestPackage r, ReportQuery rq)
        {
            //SOAP headers
            SoapRequestHeader srh = new SoapRequestHeader();

            // Captured by both lambdas below. When refreshToken replaces it, later runWrapper
            // calls send the new token.
            var accessToken = _oauth2APIHelper.GetCurrentToken(i.refresh_token);
            int noRefreshes = 0;
            // Gets a new token when the cached one has passed its Expires time, or unconditionally
            // when force is true. noRefreshes only numbers the trace messages.
            Action<bool> refreshToken = (force) =>
            {
                if (DateTime.Now >= accessToken.Expires || force)
                {
                    Logger.Trace(this, "Access token refreshed for " + ++noRefreshes + " time.");
                    accessToken = _oauth2APIHelper.GetCurrentToken(i.refresh_token, true);
                }
            };

            #region Helpers

            // Runs a SOAP action once. On an ApiException fault it waits or refreshes the token
            // depending on the message, then retries exactly once. The second attempt is tracked
            // whether it succeeds or throws. Exceptions other than FaultException<ApiException>
            // propagate with no retry, and attempt 1 is tracked only on success.
            Action<IClientChannel, Action, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo> runWrapper = (channel, a, trackingInfo) =>
            {
                try
                {
                    var t = DateTime.Now;
                    runWithHeader(channel, accessToken.AccessToken, a);
                    // Reached only when the first attempt succeeds. A failed first attempt is
                    // never tracked under "Attempt 1".
                    base.TrackAPICall(t, trackingInfo.AddAttempt("Attempt 1"));
                }
                catch (FaultException<ApiException> ex)
                {
                    //quota error
                    //APIError.message: [QuotaError.EXCEEDED_QUOTA@]
                    if (ex.Message == "[QuotaError.EXCEEDED_QUOTA @ ]")
                    {
                        // The quota case waits 5 seconds before the single retry below.
                        Logger.Warn(this, ex, "[QuotaError.EXCEEDED_QUOTA @ ] Will wait 5 seconds and try one more time.");
                        // Blocks the calling thread. There is no cancellation check during this
                        // wait.
                        System.Threading.Thread.Sleep(5000);
                    }
                    //auth token no longer valid
                    else if (ex.Message == "[AuthenticationError.AUTHENTICATION_FAILED @ ]")
                    {
                        Logger.Warn(this, ex, "[AuthenticationError.AUTHENTICATION_FAILED @ ] Will attempt to refresh token, and try one more time.");
                        // Forces a new token. The retry below reads accessToken again, so it sends
                        // the refreshed token.
                        refreshToken(true);
                    }
                    else
                    {
                        // This fault is rethrown at once with no retry, because the same request
                        // would fail again.
                        if (ex.Message.Contains("ATTRIBUTES_NOT_SUPPORTED_FOR_REQUEST"))
                            throw;

                        // Any other ApiException fault is logged as an error and retried once
                        // after a 1 second pause.
                        Logger.Error(this, ex, "Error on first attempt at running a DFP request. Will wait 1 second and try once more.");
                        System.Threading.Thread.Sleep(1000);
                    }

                    // The timing for the second attempt starts here, after any wait, so the
                    // tracked duration covers only the retried call.
                    var t = DateTime.Now;
                    try
                    {
                        // If this retry throws, the exception reaches runReport's caller. The
                        // finally block still records the attempt.
                        runWithHeader(channel, accessToken.AccessToken, a); //retry
                    }
                    finally
                    {
                        // Records "Attempt 2" whether the retry succeeded or failed.
                        base.TrackAPICall(t, trackingInfo.AddAttempt("Attempt 2"));
                    }
                }
            };


            #endregion

            //SOAP parameters
            srh.networkCode = i.networkCode;
            // The same header object, with network code and application name, is reused for every
            // call in this report run.
            srh.applicationName = APIConnectorInterfaces.CONSTS.ProductName;
            // Wraps the query for submission. The filter statement below is set on rq before
            // runReportJob is sent.
            var reportJob = new ReportJob() { reportQuery = rq };
            // Replaced by the out parameter of runReportJob. Its id is the handle used for every
            // later status and download call.
            ReportJob job = new ReportJob();
            // This initial value is overwritten by the first getReportJobStatus call before the
            // loop condition is checked.
            ReportJobStatus res = ReportJobStatus.COMPLETED;

            // One client is used for every call in this run. Each call gets its own auth header
            // through runWrapper.
            ReportServiceInterfaceClient report = new ReportServiceInterfaceClient(binding, reportEndPoint);

            //filter query
            if (!string.IsNullOrEmpty(i.reportFilter))
                rq.statement = new Statement() { query = i.reportFilter };

            //.runReportJob
            runWrapper(report.InnerChannel, () => report.runReportJob(srh, reportJob, out job), APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, APIConnectorInterfaces.Interfaces.Connector_Services.ExtraInfo.Create("RunReportJob")));
            // The id is copied into a local so the status and download lambdas capture this value.
            var jobId = job.id;

            //wait for data to be available
            System.Threading.Thread.Sleep(1000);

            //getReportJobStatus
            runWrapper(report.InnerChannel, () => report.getReportJobStatus(srh, jobId, out res), APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, APIConnectorInterfaces.Interfaces.Connector_Services.ExtraInfo.Create("GetReportJob", jobId.ToString())));

            // Times the polling loop only. The MAX_MINUTES limit and the progress bar are both
            // measured from this point.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The wait grows by one second per poll until it reaches 9. For example, the first
            // poll waits 2 seconds, then 3, and so on up to 9, and it stays at 9 seconds after
            // that.
            int waitTime = 1;
            int maxWaitTime = 8;
            // The loop ends only when the status is COMPLETED, the user cancels, or MAX_MINUTES
            // passes. Any other status, including a failed job, keeps it polling until the
            // timeout.
            while (res != ReportJobStatus.COMPLETED)
            {
                if (waitTime <= maxWaitTime) waitTime++;

                System.Threading.Thread.Sleep(waitTime * 1000);

                // Long jobs can outlive the access token, so it is checked before every poll. A
                // new one is fetched only once Expires has passed.
                refreshToken(false);
                runWrapper(report.InnerChannel, () =>
                           report.getReportJobStatus(srh, jobId, out res)
                          , APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, APIConnectorInterfaces.Interfaces.Connector_Services.ExtraInfo.Create("GetReportJob", jobId.ToString())));

                // Progress is reported as elapsed seconds out of MAX_MINUTES × 60, so after 30
                // minutes the bar shows 1800 of 7200.
                r.Progress.Set(MAX_MINUTES * 60, (int)sw.Elapsed.TotalSeconds, "Report (" + jobId + ") still not completed in " + sw.Elapsed.ToString(@"m\:ss") + ". Will wait up to " + MAX_MINUTES + " minutes...");
                // On cancel the method returns without writing any output. The job itself is left
                // as it is on the API side.
                if (r.Progress.Cancelled)
                    return;
                // Checked after the poll, so the timeout is raised on the first poll past 120
                // minutes rather than exactly at 120.
                if (sw.Elapsed.TotalMinutes > MAX_MINUTES)
                    throw new APIConnectorException("Report has exceeded " + MAX_MINUTES + " minutes execution time. This is a " + APIConnectorInterfaces.CONSTS.ProductName + " defined setting - please contact us if you believe you require a longer threshold.", this);
            }

            // From here progress switches to a four-step scale: step 2 download, step 3 unzip,
            // step 4 unzipped.
            r.Progress.Set(4, 2, "Report complete, downloading results.");

            // Refreshes the token if needed before asking for the download URL, because the loop
            // may have ended just as the token expired.
            refreshToken(false);
            //getReportDownloadUrl
            string url = "";
            // Asks for a URL using reportOptions (TSV, gzip, no report properties, no totals row).
            // The download that follows relies on that format.
            runWrapper(report.InnerChannel, () =>
                       report.getReportDownloadUrlWithOptions(srh, jobId, reportOptions, out url)
                      , APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, APIConnectorInterfaces.Interfaces.Connector_Services.ExtraInfo.Create("getReportDownloadUrlWithOptions")));

            using (WebClient webClient = new WebClient())
            {
                // Uses the host's proxy settings for the plain HTTP download, which is made
                // outside the SOAP binding.
                webClient.Proxy = APIConnectorInterfaces.Helpers.Web.GetProxy();

                //extract gzip
                r.Progress.Set(4, 3, "Report complete, unzipping results.");
                // The whole decompressed file is held in memory as one string, then either written
                // raw or parsed into a table.
                string str = "";
                var t = DateTime.Now;
                // The download URL is fetched without the bearer header. The stream is
                // decompressed as it is read, and both streams are disposed when the block ends.
                using (var gzipStream = new GZipStream(webClient.OpenRead(url), CompressionMode.Decompress))
                {
                    using (var reader = new StreamReader(gzipStream))
                    {
                        str = reader.ReadToEnd();
                        // A single tracking entry covers both the download and the decompression
                        // time.
                        base.TrackAPICall(t, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, APIConnectorInterfaces.Interfaces.Connector_Services.ExtraInfo.Create("DownloadedAndUnzippedFile")));
                        r.Progress.Set(4, 4, "Report complete, results unzipped.");

                        // The "Raw" suffix selects the unparsed TSV output for both ReportRaw and
                        // ReportViaSavedQueryRaw.
                        if (r.TableName.EndsWith("Raw"))
                        {
                            r.WriteRAW(str, "text/tab-separated-values", false);
                        }
                        else
                        {
                            //replace [ ] with _
                            using (DataTable dt = APIConnectorInterfaces.DelimitedFileHelpers.ConvertDelimitedFileToDataTable(str, "\t", true))
                            {
                                // Column names from the report file can contain square brackets.
                                // Each bracket becomes an underscore, so a header "A[B]" turns
                                // into "A_B_".
                                foreach (DataColumn c in dt.Columns)
                                {
                                    c.ColumnName = c.ColumnName.Replace("[", "_");
                                    c.ColumnName = c.ColumnName.Replace("]", "_");
                                }

                                // The header row of the TSV becomes the column names, and every
                                // later line becomes a data row.
                                r.WriteSingle(dt);
                            }
                        }
                    }
                }
            }
        }

        private DataTable convertArrayOfObjects<T>(T[] vals)
        {
            Type t = typeof(T); ;
            var props = t.GetProperties();

            DataTable d = new DataTable();
            foreach (var p in props)
            {
                string key = p.Name;
                d.Columns.Add(key);
            }

            foreach (var item in vals)
            {
                var row = d.NewRow();
                foreach (var p in props)
                {
                    string key = p.Name;
                    object value = p.GetValue(item, null);
                    row[key] = value;
                }

                d.Rows.Add(row);
            }
            return d;
        }


        /// <summary>
        /// Opens an OperationContextScope on the channel, sets the Authorization header on the
        /// outgoing HTTP request, and runs the call inside that scope. The header applies only to
        /// calls made within this scope, which is why every SOAP call is wrapped here.
        /// </summary>
        private void runWithHeader(IClientChannel channel, string token, Action ac)
        {
            using (new OperationContextScope(channel))
            {
                System.ServiceModel.Channels.HttpRequestMessageProperty requestMessageProperty = new HttpRequestMessageProperty();
                requestMessageProperty.Headers["Authorization"] = "Bearer " + token;
                // Has to be set after the scope is created. OperationContext.Current refers to the
                // scope's context, and the channel reads this property when it sends the request.
                OperationContext.Current.OutgoingMessageProperties[System.ServiceModel.Channels.HttpRequestMessageProperty.Name] = requestMessageProperty;
                ac();
            }
        }

        /// <summary>
        /// Makes one getSavedQueriesByStatement call with an empty Statement and returns that
        /// page's results. The result can be null when there are none. There is no retry wrapper
        /// here, unlike in runReport.
        /// </summary>
        private SavedQuery[] getSavedQueries(Inputs i, APIConnectorInterfaces.RequestPackage r)
        {
            var pqlClient = new ReportServiceInterfaceClient(binding, reportEndPoint);

            SavedQueryPage page = null;
            SoapRequestHeader srh = new SoapRequestHeader();
            srh.networkCode = i.networkCode;
            srh.applicationName = APIConnectorInterfaces.CONSTS.ProductName;
            // Gets the token from the helper without forcing a refresh.
            var accessToken = _oauth2APIHelper.GetCurrentToken(i.refresh_token).AccessToken;
            var t = DateTime.Now;
            var filter = new Statement();
            runWithHeader((IClientChannel)pqlClient.InnerChannel, accessToken, () => pqlClient.getSavedQueriesByStatement(srh, filter, out page));

            base.TrackAPICall(t, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, APIConnectorInterfaces.Interfaces.Connector_Services.ExtraInfo.Create("GetSavedQueries")));

            return page.results;
        }

        static readonly string[] SavedQueriesTable_Columns = new string[] { "id", "name", "isCompatibleWithApiVersion" };

        /// <summary>
        /// Writes one row per saved query. A null result produces an empty table that still has the
        /// id, name and isCompatibleWithApiVersion columns.
        /// </summary>
        private void savedQueries(Inputs i, APIConnectorInterfaces.RequestPackage r)
        {
            var queries = getSavedQueries(i, r);

            using (DataTable dt = base.DataHelper.CreateEmptyDataTable(SavedQueriesTable_Columns))
            {
                if (queries != null)
                {
                    foreach (var item in queries)
                    {
                        dt.Rows.Add(new object[] { item.id, item.name, item.isCompatibleWithApiVersion });
                    }
                }
                r.WriteSingle(dt);
            }
        }


        /// <summary>
        /// Lists the networks through getAllNetworks. The request header has no network code set,
        /// unlike the report and PQL calls, so the network code parameter is not needed.
        /// </summary>
        private void network(Inputs i, APIConnectorInterfaces.RequestPackage r)
        {
            var networkClient = new DFP_201902_Network.NetworkServiceInterfaceClient(binding, networkEndpoint);

            DFP_201902_Network.Network[] networks = null;
            DFP_201902_Network.SoapRequestHeader srhNetwork = new DFP_201902_Network.SoapRequestHeader();
            var accessToken = _oauth2APIHelper.GetCurrentToken(i.refresh_token).AccessToken;
            var t = DateTime.Now;
            runWithHeader(networkClient.InnerChannel, accessToken, () => networkClient.getAllNetworks(srhNetwork, out networks));
            base.TrackAPICall(t, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, APIConnectorInterfaces.Interfaces.Connector_Services.ExtraInfo.Create("GetAllNetworks")));

            // The seven columns follow the Network fields, and each row is filled in the same
            // order.
            using (DataTable dt = base.DataHelper.CreateEmptyDataTable("currencyCode", "displayName", "id", "isTest", "networkCode", "propertyCode", "timeZone"))
            {
                foreach (var item in networks)
                {
                    dt.Rows.Add(new object[] { item.currencyCode, item.displayName, item.id, item.isTest, item.networkCode, item.propertyCode, item.timeZone });
                }
                r.WriteSingle(dt);
            }

        }


        /// <summary>
        /// Runs one PQL select. A logging endpoint behaviour captures the raw SOAP response, which
        /// PQLAsXml returns. For the PQL table the typed result set is turned into a DataTable,
        /// with each value type mapped to a column value.
        /// </summary>
        private void runPQL(Inputs i, APIConnectorInterfaces.RequestPackage r)
        {
            var sharedStatement = new DFP_201902_PQLEx.Statement() { query = i.pql };
            var pqlClient = new DFP_201902_PQLEx.PublisherQueryLanguageServiceInterfaceClient(binding, pqlEndPoint);
            // This behaviour stores the SOAP response text in SOAPResponse. The XML branch below
            // reads it after the call.
            var scb = new APIConnectorInterfaces.HTTP_and_Authorisation.SOAP.LoggingEndPointBehaviour();
            pqlClient.Endpoint.Behaviors.Add(scb);
            DFP_201902_PQLEx.SoapRequestHeader srh = new DFP_201902_PQLEx.SoapRequestHeader() { networkCode = i.networkCode, applicationName = APIConnectorInterfaces.CONSTS.ProductName };
            var t = DateTime.Now;
            // The token is fetched without a forced refresh, and that fetch is tracked separately
            // under "GetToken".
            var accessToken = _oauth2APIHelper.GetCurrentToken(i.refresh_token).AccessToken;
            base.TrackAPICall(t, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, APIConnectorInterfaces.Interfaces.Connector_Services.ExtraInfo.Create("GetToken")));

            DFP_201902_PQLEx.ResultSet results = null;
            t = DateTime.Now;
            // A single call with no retry. Fault exceptions reach onRequestTable's caller
            // directly.
            runWithHeader(pqlClient.InnerChannel, accessToken, () => pqlClient.select(srh, sharedStatement, out results));
            base.TrackAPICall(t, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName, null));
            if (r.TableName.EndsWith("AsXml"))
            {
                // Writes the captured response envelope as XML. The parsed results object is not
                // used on this branch.
                r.WriteRAW(scb.SOAPResponse, RequestPackage.eCommonRawForm.xml, false);
            }
            else
            {
                using (System.Data.DataTable dt = new System.Data.DataTable())
                {
                    //headers
                    foreach (var item in results.columnTypes)
                    {
                        // Column headers come from the result set's label names. Row values are
                        // added by position, so they have to stay in the same order as
                        // columnTypes.
                        dt.Columns.Add(item.labelName);
                    }


                    // When the query matches nothing, rows is null and only the header columns are
                    // written.
                    if (results.rows != null)
                    {
                        foreach (var item in results.rows)
                        {
                            //pql val
                            List<object> objs = new List<object>();
                            foreach (var pqlVal in item.values)
                            {
                                // Text, number and boolean values are added as they are, and date
                                // and date-time values go through EXT_AsQwcString. Set, targeting
                                // and any other value type are replaced by a "not yet supported"
                                // text, so every row keeps one value per column.
                                if (pqlVal is DFP_201902_PQLEx.TextValue)
                                    objs.Add(((DFP_201902_PQLEx.TextValue)pqlVal).value);
                                else if (pqlVal is DFP_201902_PQLEx.SetValue)
                                    objs.Add("SetValue not yet supported.");
                                else if (pqlVal is DFP_201902_PQLEx.NumberValue)
                                    objs.Add(((DFP_201902_PQLEx.NumberValue)pqlVal).value);
                                else if (pqlVal is DFP_201902_PQLEx.DateValue)
                                    objs.Add(((DFP_201902_PQLEx.DateValue)pqlVal).value.EXT_AsQwcString());
                                else if (pqlVal is DFP_201902_PQLEx.DateTimeValue)
                                    objs.Add(((DFP_201902_PQLEx.DateTimeValue)pqlVal).value.EXT_AsQwcString());
                                else if (pqlVal is DFP_201902_PQLEx.BooleanValue)
                                    objs.Add(((DFP_201902_PQLEx.BooleanValue)pqlVal).value);
                                else if (pqlVal is DFP_201902_PQLEx.TargetingValue)
                                    objs.Add("TargetingValue not yet supported.");
                                else
                                    objs.Add(pqlVal.GetType() + " not yet supported.");
                            }

                            // The number of values has to equal the column count; otherwise
                            // DataRowCollection.Add throws.
                            dt.Rows.Add(objs.ToArray());
                        }
                    }
                    r.WriteSingle(dt);
                }
            }

        }

        #region Returns

        public override IEnumerable<UsefulLink> GetAPITermsOfUse() => new List<UsefulLink>() { new UsefulLink("Ad Manager API Terms and Conditions", "https://developers.google.com/ad-manager/api/third-parties", "") };

        /// <summary>
        /// Combines the OAuth URLs from the implementation with the three service endpoints.
        /// Because it dereferences _oauth2Implementation, PopulateTableSet has to have run first.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            //https://developers.google.com/identity/protocols/googlescopes#oauth2
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().ToArray()).AddIfNotPresent((networkEndpoint.Uri.ToString()), (reportEndPoint.Uri.ToString()), (pqlEndPoint.Uri.ToString()));
        }
        public override IEnumerable<UsefulLink> GetAPIChangeLog() => UsefulLink.Single("Change Log (v201902)", "https://developers.google.com/doubleclick-publishers/docs/rel_notes#v201902");
        public override IEnumerable<UsefulLink> GetAPIDocs() => UsefulLink.Single("API Docs (v201902)", "https://developers.google.com/doubleclick-publishers/docs/reference/v201902/ReportService");
        /// <summary>
        /// The revoke URL comes from the shared Google OAuth2 implementation, and the
        /// CanAuthenticate table notes reuse this same list.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList() => UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);
        public override IEnumerable<UsefulLink> GetAPIStatusPage() => UsefulLink.Single("Ads Status Dashboard", "https://ads.google.com/status");
        public override string GetRSSFeedForAPI() => "http://feeds.feedburner.com/blogspot/BgIHu";
        public override string LefAttributeName => "GOOGLEDFP";
        public override APIConnectorInterfaces.Interfaces.Connector_Interfaces.ePriceBand GetPriceBand() => APIConnectorInterfaces.Interfaces.Connector_Interfaces.ePriceBand.Free;
        #endregion



    }
}
