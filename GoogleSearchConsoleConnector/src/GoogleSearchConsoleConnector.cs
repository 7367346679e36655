/*
 * Exposes the Search Console API as tables: a site list, a single site, search analytics queries
 * and an authentication check. PopulateTableSet builds the OAuth2 helper and the parameters and
 * registers the tables, so it must run before any request. onRequestTable then copies parameter
 * values into an Inputs object, enforces the refresh token and dispatches by table name to one of
 * three writers. Each call waits on a per-token throttler, goes through the shared OAuth2 helper,
 * and has its JSON response converted to XML and read with XPath into data tables. Analytics
 * queries page by startRow until a page is empty, a row cap is reached, a preview ends or the
 * request is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Exceptions;



namespace GoogleSearchConsoleConnector {
    public class GoogleSearchConsoleConnector : APIConnectorBase {

        #region constants

        /// <summary>
        /// Passed as the spacing to the per-token throttler in GetCallThrottler, which every writer
        /// waits on before its HTTP request.
        /// </summary>
        private const int MS_BETWEEN_API_CALLS = 330;

        /// <summary>
        /// Combined with VERSION and a path to form every request URL; the trailing slash lets
        /// VERSION be appended directly.
        /// </summary>
        private const string API_ROOT = "https://www.googleapis.com/webmasters/";

        private const string VERSION = "v3";

        #endregion


        #region Parameters

        /// <summary>
        /// Created in PopulateTableSet and shared by all tables; their values are read only inside
        /// the validation callback in onRequestTable.
        /// </summary>
        ParameterSimple pSiteUrl;
        ParameterSimple pStartDate;
        ParameterSimple pEndDate;
        ParameterSimple pDimensions;
        ParameterSimple pSearchType;
        ParameterSimple pDimensionFilter;
        ParameterSimple pAggregationType;
        ParameterSimple pMaxResults;
        ParameterOAuth2Token pOauthToken;

        #endregion // parameters

        /// <summary>
        /// Set in PopulateTableSet and also read by the CanAuthenticate table and
        /// GetRequiredPermissions, so both need PopulateTableSet to have run first.
        /// </summary>
        private GoogleOAuth2Implementation _oauth2Implementation;

        /// <summary>
        /// Every API call in this class goes through this helper with the user's refresh token; its
        /// ConfigureRequest event is wired to onConfigureRequest.
        /// </summary>
        private IOAuth2WithRefreshTokenAPIHelper _httpGAPI;



        public override string HelpUrl {
            get { return ConvertHelpIdToURL("helpid:Google_search_console_connector"); }
        }

        public override string APIVersion {
            get { return VERSION; }
        }

        public override String Name {
            get { return "Garvovex Google Search Console Connector"; }
        }


        protected override void PopulateTableSet(TableSet ts) {

            // Client id, secret and redirect come from host settings keyed by this connector's id.
            string clientId = HostServices.Environment.ConnectorSettings.GetClientId(base.ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(base.ConnectorId);
            string redirectUri = HostServices.Environment.ConnectorSettings.GetRedirectUrl(base.ConnectorId);
            // Read-only Search Console scope plus email; changing it changes what the token allows
            // and what the user is asked to grant.
            const String scope = "email https://www.googleapis.com/auth/webmasters.readonly";

            //instantiate the OAuth2Implementation
            _oauth2Implementation = new GoogleOAuth2Implementation(clientId, clientSecret, redirectUri, scope, HostServices.APICallTracker, true);

            //Initialize the OAuth2APIHelper
            _httpGAPI = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);

            // Runs before each request the helper makes and marks it as JSON, matching the body
            // built for analytics queries; GET requests get the same header.
            _httpGAPI.ConfigureRequest += onConfigureRequest;
            
            //instantiate the OAuth2Parameter with the OAuth2Implementation
            pOauthToken = new ParameterOAuth2Token(_oauth2Implementation);

            //Init other parameters

            pSiteUrl = new ParameterSimple("siteUrl") {
                Label = "Site Url",
                Notes = "Site URL as returned by ListSites table.",
            };


            // Typed as a date so onRequestTable can read it with CurrentValueAsDate into a
            // nullable DateTime.
            pStartDate = new ParameterSimple("startDate") {
                Label = "Start Date",
                Type = eInputParameterType.Date,
                Notes = "Start date of the requested date range, in PST time (UTC - 8:00). " +
                        "Must be less than or equal to the end date. This value is included in the range.",
            };

            pEndDate = new ParameterSimple("endDate") {
                Label = "End Date",
                Type = eInputParameterType.Date,
                Notes = "End date of the requested date range, in PST time (UTC - 8:00). " +
                        "Must be greater than or equal to the start date. This value is included in the range.",
            };

            // The end date gets a rule tied to the start date parameter; ValidateDates checks the
            // order again at request time.
            pEndDate.AddValidationRule(new ValidateStartDate(pStartDate));

            // Comma-separated text; the same string is sent as the dimensions array and later
            // split to name the dimension_ columns, so the order given sets both the grouping and
            // the column order.
            pDimensions = new ParameterSimple("dimensions") {
                Label = "Dimensions",
                Notes = "Zero or more dimensions to group results by. " +
                        "Results are grouped in the order that you supply these dimensions. " +
                        "The list of valid dimension names is: date, country, device, page, query",
            };

            pSearchType = new ParameterSimple("searchType") {
                Label = "Search type",
                UiType = eParameterExUIType.ComboBox,
                Notes = "The search type to filter for.",
            };

            // Only these three values pass validation once SetValidateAgainstPossibleVals is
            // applied.
            pSearchType.SetPossibleValues("image", "video", "web");
            pSearchType.SetValidateAgainstPossibleVals();

            
            // Integrated hosts show the documentation link as bracketed plain text, other hosts as
            // an HTML anchor.
            var docLink = HostServices.Environment.IsRunningIntegratedInSense ? @"[https://developers.google.com/webmaster-tools/v3/searchanalytics/query]" : @"<a href='https://developers.google.com/webmaster-tools/v3/searchanalytics/query' target='_blank'>docs</a>";

            pDimensionFilter = new ParameterSimple("dimensionFilter") {
                Label = "Dimension Filter (JSON)",
                Type = eInputParameterType.Custom,
                UiType = eParameterExUIType.Multiline,
                Notes = @"Filter to apply to the dimension grouping values. Must be in JSON format as per "+
                        docLink +
                        @". Consists of a dimension name, an operator, and a value. Examples: " +
                        @"country equals FRA is [{""groupType"": ""and"", ""filters"": [{""dimension"": ""country"", ""operator"": ""equals"", ""expression"": ""FRA""}]}]",
            };

            // The rule is given the field name dimensionFilterGroups, the same key under which the
            // filter is sent in onRequestTable.
            pDimensionFilter.AddValidationRule(new DimensionValidationRule("dimensionFilterGroups"));

            pAggregationType = new ParameterSimple("aggregationType") {
                Label = "Aggregation Type",
                UiType = eParameterExUIType.ComboBox,
                Notes = @"How data is aggregated. If aggregated by property, all data for the same property is aggregated; " +
                        @"if aggregated by page, all data is aggregated by canonical URI. If you filter or group by page, choose auto; otherwise you can aggregate either by property or by page, depending on how you want your data calculated.",
            };

            pAggregationType.SetPossibleValues("auto", "byPage", "byProperty");
            pAggregationType.SetValidateAgainstPossibleVals();

            // When left blank, maxResults stays null and the analytics loop runs until a page
            // comes back empty.
            pMaxResults = new ParameterSimple("maxResults") {
                Label = "Max results",
                Type = eInputParameterType.Integer,
                Minimum = 1,
                Notes = "Value should be greater than 0.",
            };


            // Connection check table; onRequestTable lets it run without a refresh token so it can
            // report the unauthenticated state instead of failing.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable)
                .SetSchema(GoogleOAuth2Implementation.CanAuthTableSchema)
                .AsRequired(pOauthToken)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            ts.AddTableDefinition("ListSites")
                .AsRequired(pOauthToken)
                .SetNotes("Lists the user's Search Console sites.");

            // Read with WriteTableWithStatusColumn, so a failing site lookup still returns one row
            // carrying the error text.
            ts.AddTableDefinition("Site")
                .AsRequired(pOauthToken, pSiteUrl)
                .SetNotes("Retrieves information about specific site.");

            // The only paged table; its optional parameters become JSON body fields in
            // onRequestTable.
            ts.AddTableDefinition("SearchAnalyticsQuery")
                .AsRequired(pOauthToken, pSiteUrl, pStartDate, pEndDate)
                .AsOptional(pDimensions, pSearchType, pDimensionFilter, pAggregationType, pMaxResults)
                .SetNotes(@"Allows you to query your search traffic data with filters and parameters that you define. " +
                          @"The method returns zero or more rows grouped by the row keys (dimensions) that you define. " +
                          @"You must define a date range of one or more days. When date is one of the dimensions, any days without data are omitted from the result list. " +
                          @"To learn which days have data, issue a query without filters grouped by date, for the date range of interest." +
                          @"<br />" +
                          @"<strong>NOTE</strong> that totals as viewed in the Google Search Console may differ from values returned by the API/this connector - see " +
                          buildLink(@"https://support.google.com/webmasters/answer/6155685?hl=en&ref_topic=4589099", "here") + @" 'Totals' section.<br />" +
                          @"<strong>NOTE</strong> that aggregating data by site may give different results to aggregating by page - see " +
                          buildLink(@"https://support.google.com/webmasters/answer/6155685#urlorsite", "here") + @" (also see the responseAggregationType column).") ;
                  
        }

        void onConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e) {
            e.WebRequest.ContentType = "application/json";
        }



        protected override void onRequestTable(RequestPackage r) {

            // Per-request copy of parameter values; the shared parameter objects are read only
            // inside the callback below, and every later step uses this copy.
            Inputs i = new Inputs();

            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () => {
                i.refresh_token = pOauthToken.refresh_token;
                i.siteUrl = pSiteUrl.CurrentValue;
                i.startDate = pStartDate.CurrentValueAsDate();
                i.endDate = pEndDate.CurrentValueAsDate();
                i.dimensions = pDimensions.CurrentValue;
                i.searchType = pSearchType.CurrentValue;
                i.dimensionFilter = pDimensionFilter.CurrentValue;
                i.aggregationType = pAggregationType.CurrentValue;
                // Null when max results is blank, which switches off the row cap in
                // WriteLoopedTable.
                i.maxResults = pMaxResults.CurrentValueAsInt();
            });
            

            // Code to handle not being authenticated

            if (string.IsNullOrEmpty(i.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, pOauthToken)) {
                // The token check applies only to tables that declare the token parameter; the
                // balloon is shown either way, and every such table except CanAuthenticate then
                // fails.
                HostServices.AttemptToShowUserBalloon(this.Name + " not authenticated.");

                // CanAuthenticate table is used to test for authorisation, so don't stop it returning
                // data by throwing an exception
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true)) {
                    throw new APIConnectorException("No refresh_token found for " + this.Name, this);
                }
            }


            // Names match the definitions registered in PopulateTableSet; any other name raises
            // the unsupported-table exception.
            switch (r.TableName) {
                case "CanAuthenticate":
                    // The auth check table comes from the OAuth implementation and is disposed
                    // once written.
                    using (var t = _oauth2Implementation.GetAuthCheckTable(i.refresh_token, DataHelper, Logger)) {
                        r.WriteSingle(t);
                    }
                    break;
                case "ListSites": 
                    const string listSitesUrl = API_ROOT + VERSION + "/sites";
                    // Each siteEntry element in the converted response becomes one row.
                    WriteTable(listSitesUrl, r, i, "//siteEntry", SELS.ListSites);
                    break;
                case "Site":
                    string siteUrl = API_ROOT + VERSION + "/sites/" + GetSiteUrl(i.siteUrl);
                    // A single site is read from the response root, which ConvertJsonToXml names
                    // DATA; failures come back as a status row rather than an exception.
                    WriteTableWithStatusColumn(siteUrl, r, i, @"//DATA", SELS.ListSites);
                    break;
                case "SearchAnalyticsQuery":
                    // Runs before any HTTP call, so a reversed range fails without a request being
                    // sent.
                    ValidateDates(i);
                    // e.g.
                    //POST https://www.googleapis.com/webmasters/v3/sites/http%3A%2F%2Fwww.example.com%2F/searchAnalytics/query HTTP/1.1
                    //Authorization: Bearer y92.G…w
                    //Content-Type: application/json
                    //{
                    //  "startDate": "2015-08-20",
                    //  "endDate": "2015-08-20",
                    //  "dimensions": [
                    //  "country",
                    //  "device"
                    //  ]
                    //}
                    string url = API_ROOT + VERSION + "/sites/" + GetSiteUrl(i.siteUrl) + "/searchAnalytics/query";
                    // Base body fields reused for every page; WriteLoopedTable appends startRow
                    // and rowLimit on each call. A missing date is sent as an empty string, and
                    // the filter text, already JSON, goes in through its own param type instead of
                    // as a plain string value.
                    var startParameters = new IJsonParam[] {
                        new JsonParam("startDate", i.startDate.HasValue ? ToGoogleDate(i.startDate.Value) : string.Empty),
                        new JsonParam("endDate", i.endDate.HasValue ? ToGoogleDate(i.endDate.Value) : string.Empty),
                        new JsonArrayParam("dimensions", i.dimensions),
                        new JsonParam("searchType", i.searchType),
                        new UnescapedJsonParam("dimensionFilterGroups", i.dimensionFilter),
                        new JsonParam("aggregationType", i.aggregationType),
                    };
                    // Each element of the response's rows array becomes one result row.
                    WriteLoopedTable(url, startParameters, r, i, @"//rows", SELS.Analytics);
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }
        
        
        #region helper functions

        /// <summary>
        /// Fails only when both dates are set and start is strictly later; start equal to end is a
        /// one-day query and passes, and a missing date skips the check.
        /// </summary>
        private void ValidateDates(Inputs i) {
            if (i.startDate.HasValue && i.endDate.HasValue && i.startDate > i.endDate) {
                throw new QwcException(@"Start date must be earlier than end date");
            }
        }

        /// <summary>
        /// Formats with invariant culture as four-digit year, month and day joined by hyphens, so
        /// the machine's locale never changes the text sent.
        /// </summary>
        public static string ToGoogleDate(DateTime d) {
            return d.EXT_ToStringInvariant(@"yyyy-MM-dd");
        }

        /// <summary>
        /// Trims and URL-encodes the whole site URL so its colon and slashes stay inside one path
        /// segment of the request URL; a null siteUrl throws on Trim.
        /// </summary>
        string GetSiteUrl(string siteUrl) {
            return Web.UrlEncode(siteUrl.Trim());
        }

        /// <summary>
        /// Pages through a POST query by raising startRow by rowLimit on each pass and writing each
        /// page as it arrives. currentUrl changes only to null, so every page posts to the same URL
        /// with a different startRow.
        /// </summary>
        void WriteLoopedTable(string startUrl, IJsonParam[] startParameters, RequestPackage r, Inputs inputs, string nodeXPath, List<Selector> sels) {

            // https://developers.google.com/webmaster-tools/v3/searchanalytics/query

            string currentUrl = startUrl;
            int startRow = 0;
            int totalRecords = 0;
            int loopCount = 0;
            // Page size sent as rowLimit; in an integrated data-load preview it is replaced by the
            // preview limit and only one page is fetched.
            int rowLimit = 5000;
            bool isSense = r.Environment == eEnvironment.SenseDataLoad && HostServices.Environment.IsRunningIntegratedInSense;
            if (isSense) {
                rowLimit = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
            }


            // Created once outside the loop so repeats are caught across page boundaries, not just
            // within one page.
            var uniqueChecker = new DuplicatedNodesChecker();

            // get url from contuation from previous loop 
            while (currentUrl != null) {

                loopCount++;

                // add startRow to main parameter array
                var allParameters = startParameters.ToList();
                // startRow is a running offset: 0, then 5000, then 10000 with the default page
                // size.
                allParameters.Add(new JsonParam("startRow", startRow));
                allParameters.Add(new JsonParam("rowLimit", rowLimit));
                string jsonParams = JsonParameterHelper.Get(allParameters);

                // Waits on the per-token throttler before each page, so long queries are spaced
                // out.
                GetCallThrottler(inputs).Wait();
                
                // empty response is {}
                var response = _httpGAPI.MakeRequestWithRefreshToken(eHTTPMethod.POST, currentUrl, inputs.refresh_token, jsonParams, null,
                    trackingInfo: TrackingInfo.TableAndPage(r.TableName, loopCount)).ReadString();

                // com been cancelled
                if (r.Progress.Cancelled) {
                    // A cancel noticed after the call skips writing that page.
                    break;
                }

                // JSON is converted to XML under a DATA root so the XPath selectors can read it.
                System.Xml.XmlDocument xmlDoc = DataHelper.ConvertJsonToXml(response, null, "DATA");


                // XPATH to cut out useful bits 
                var detail = xmlDoc.SafeSelectNodes(nodeXPath);

                int detailsCount = detail.Count;

                // check records have not gone over limit
                if (inputs.maxResults.HasValue) {
                    // Caps this page at what is left of maxResults. With maxResults 12000 and
                    // 5000-row pages: 5000, then 5000, then min(5000, 2000) = 2000, bringing the
                    // total to 12000 and ending the loop. The API is still asked for a full
                    // rowLimit.
                    detailsCount = Math.Min(detailsCount, inputs.maxResults.Value - totalRecords);
                }
                var xNodes = new List<XmlNode>();
                for (int j = 0; j < detailsCount; j++) {
                    xNodes.Add(detail[j]);
                }


                // Remove duplicated nodes - as continuation token sometimes repeats the last record of the last page as the first of the new page
                xNodes = uniqueChecker.RemoveDuplicatedNodes(xNodes);


                // Counted after duplicate removal, so totalRecords matches the rows actually
                // written.
                totalRecords += xNodes.Count;

                if (inputs.maxResults.HasValue) {
                    // With a cap the progress has a known maximum; without one, 0 is passed as the
                    // maximum and only the running count is reported.
                    r.Progress.Set(inputs.maxResults.Value, totalRecords, string.Format("Retrieving page ({0}) of results ({1}) of ({2})", loopCount, totalRecords, inputs.maxResults.Value));
                }
                else {
                    r.Progress.Set(0, totalRecords, string.Format("Retrieving page ({0}) of results ({1})", loopCount, totalRecords));
                }


                using (var dataTable = DataHelper.ConvertToDataTable(xNodes, sels)) {
                    
                    // prefix returned dimensions column names with 'dimension'
                    string dims = inputs.dimensions == null ? string.Empty : inputs.dimensions.Trim();
                    // Each row carries its dimension values in a tempKeys column as a
                    // List<string>, in request order. E.g. dimensions "country, device" adds
                    // dimension_country at ordinal 0 and dimension_device at ordinal 1, filled
                    // from keys[0] and keys[1].
                    if (!string.IsNullOrEmpty(dims) && dataTable.Columns.Contains("tempKeys")) {
                        // Blank entries are dropped, so "date,,page" gives two columns; a keys
                        // list shorter than dimList would throw on indexing.
                        var dimList = dims.Split(',').Select(d => d.Trim()).Where(d => d.Length > 0).ToList();
                        int i = 0;
                        foreach (var d in dimList) {
                            dataTable.Columns.Add(@"dimension_" + d).SetOrdinal(i++);
                        }
                        foreach (DataRow row in dataTable.Rows) {
                            var keys = (List<string>)row["tempKeys"];
                            int j = 0;
                            foreach (var d in dimList) {
                                row[@"dimension_" + d] = keys[j++];
                            }
                        }
                    }

                    // tempKeys is removed whether or not dimensions were given, so it never
                    // reaches the output.
                    if (dataTable.Columns.Contains("tempKeys")) {
                        dataTable.Columns.Remove("tempKeys");
                    }

                    // add column for aggregation type
                    var node = xmlDoc.SelectSingleNode("//responseAggregationType");
                    // Read once from the whole response and copied to every row; the column is
                    // added only when the response holds a non-empty value.
                    string responseAggregationType = null;
                    if (node != null && !string.IsNullOrEmpty(node.InnerText)) {
                        responseAggregationType = node.InnerText;
                    }
                    if (!string.IsNullOrEmpty(responseAggregationType)) {
                        dataTable.Columns.Add("responseAggregationType");
                        foreach (DataRow row in dataTable.Rows) {
                            row["responseAggregationType"] = responseAggregationType;
                        }
                    }

                    // Each page is written as its own chunk through r.Write, unlike the
                    // single-shot writers that use WriteSingle.
                    r.Write(dataTable);
                }

                // check if com has been cancelled
                if (r.Progress.Cancelled) {
                    break;
                }

                // Stop conditions checked in order; when none holds, the loop posts again at the
                // next offset.
                if ((xNodes.Count == 0)) {
                    // stop when no results
                    currentUrl = null;
                }
                else if (inputs.maxResults.HasValue && totalRecords == inputs.maxResults.Value) {
                    // stop when reach the record limit
                    currentUrl = null;
                } else if (isSense) {
                    // if previewing stop early
                    currentUrl = null;
                }


                // Also advanced on the final pass, which has no effect because the loop then
                // exits.
                startRow += rowLimit;

            }
        }


        /// <summary>
        /// Single GET with no paging: the response is converted and written once through
        /// WriteSingle. It shares the dimension and aggregation-type steps of WriteLoopedTable,
        /// which take effect only if the selectors yield a tempKeys column or the response has
        /// responseAggregationType.
        /// </summary>
        void WriteTable(string url, RequestPackage r, Inputs inputs, string nodeXPath, List<Selector> sels) {

            GetCallThrottler(inputs).Wait();
            
            // no params, no md url encoding
            var response = _httpGAPI.GetWithRefreshToken(url,
                inputs.refresh_token,
                trackingInfo: TrackingInfo.Table(r.TableName)).ReadString();
            
            XmlDocument xmlDoc = DataHelper.ConvertJsonToXml(response, null, "DATA");



            var detail = xmlDoc.SafeSelectNodes(nodeXPath);
            
            using (var dataTable = DataHelper.ConvertToDataTable(detail, sels)) {
                // prefix returned dimensions column names with 'dimension'
                if (dataTable.Columns.Contains("tempKeys")) {
                    var dims = inputs.dimensions == null ? string.Empty : inputs.dimensions.Trim();
                    if (!string.IsNullOrEmpty(dims)) {
                        var dimList = dims.Split(',').Select(d => d.Trim()).Where(d => d.Length > 0).ToList();
                        int i = 0;
                        foreach (var d in dimList) {
                            dataTable.Columns.Add(@"dimension_" + d).SetOrdinal(i++);
                        }
                        foreach (DataRow row in dataTable.Rows) {
                            var keys = (List<string>)row["tempKeys"];
                            int j = 0;
                            foreach (var d in dimList) {
                                row[@"dimension_" + d] = keys[j++];
                            }
                        }
                    }
                }

                if (dataTable.Columns.Contains("tempKeys")) {
                    dataTable.Columns.Remove("tempKeys");
                }


                // add column for aggregation type
                var node = xmlDoc.SelectSingleNode("//responseAggregationType");
                string responseAggregationType = null;
                if (node != null && !string.IsNullOrEmpty(node.InnerText)) {
                    responseAggregationType = node.InnerText;
                }
                if (!string.IsNullOrEmpty(responseAggregationType)) {
                    dataTable.Columns.Add("responseAggregationType");
                    foreach (DataRow row in dataTable.Rows) {
                        row["responseAggregationType"] = responseAggregationType;
                    }
                }
                r.WriteSingle(dataTable);
            }
        }


        /// <summary>
        /// Fetches one object with a GET and adds a status column; any exception in the call or the
        /// conversion becomes a single placeholder row, so the table always yields one row.
        /// </summary>
        void WriteTableWithStatusColumn(string url, RequestPackage r, Inputs inputs, string nodeXPath, List<Selector> sels) {
            try {

                GetCallThrottler(inputs).Wait();
                
                // no params, no md url encoding
                var response = _httpGAPI.GetWithRefreshToken(url,
                    inputs.refresh_token,                
                    trackingInfo: TrackingInfo.Table(r.TableName)).ReadString();

                XmlDocument xmlDoc = DataHelper.ConvertJsonToXml(response, null, "DATA");


                var detail = xmlDoc.SafeSelectNodes(nodeXPath);
                
                using (var dataTable = DataHelper.ConvertToDataTable(detail, sels)) {

                    dataTable.Columns.Add("status");
                    // Status is set on the first row only; if the XPath matched nothing, Rows[0]
                    // throws and the catch writes the placeholder row instead.
                    dataTable.Rows[0]["status"] = "OK";
                    r.WriteSingle(dataTable);
                }

            }
            catch (Exception ex) {

                // Fallback table mirrors the selector columns, each filled with "-", plus status
                // holding the exception message.
                using (var dataTable = new DataTable()) {
                    foreach (var s in sels) {
                        dataTable.Columns.Add(s.Name);
                    }
                    dataTable.Columns.Add("status");
                    var row = dataTable.NewRow();
                    foreach (var s in sels) {
                        row[s.Name] = "-";
                    }
                    var msg = ex.Message;
                    // When a web exception is found in the exception, its parsed summary is
                    // appended to the message.
                    var details = WebExceptionDetails.FindAndParseWebException(ex);
                    if (details!=null) {
                        msg += " Details: " + details.GetAsSummaryString(", ", false);
                    }
                    row["status"] = msg;

                    dataTable.Rows.Add(row);
                    r.WriteSingle(dataTable);
                }
            }
        }
        #endregion

        #region throttling

        /// <summary>
        /// The name comes from a hash of the refresh token, so requests with the same token share
        /// one throttler, different tokens are spaced independently, and the raw token never
        /// appears in the name.
        /// </summary>
        private ICallThrottler GetCallThrottler(Inputs i) {
            // Each distinct token can go up to the limit (in bulk)
            string name = "throttler-" + Security.Hash(i.refresh_token);
            return base.GetCallThrottler(name, MS_BETWEEN_API_CALLS);
        }


        /// <summary>
        /// Filled in onRequestTable's validation callback; the nullable fields stay null when their
        /// parameter is blank.
        /// </summary>
        class Inputs {
            internal string refresh_token;
            internal string siteUrl;
            internal string dimensions;
            internal string searchType;
            internal string dimensionFilter;
            internal string aggregationType;
            internal DateTime? startDate;
            internal DateTime? endDate;
            internal int? maxResults;
        }

        #endregion

        #region Change Log and API documentation     UPDATE

        //https://support.google.com/webmasters/answer/4564998
        const string rssFeedForAPI = @"http://feeds.feedburner.com/blogspot/amDG";
        const string apiDocsLink = @"https://developers.google.com/webmaster-tools/v3/";
        const string blogLink = @"https://googlewebmastercentral.blogspot.co.uk/";
        /// <summary>
        /// Wildcard over this API version, added to the required permissions if the OAuth
        /// implementation's URLs do not already contain it.
        /// </summary>
        const string oAuthLink = @"https://www.googleapis.com/webmasters/" + VERSION + "/*";
        const string apiTermsLink = @"https://developers.google.com/terms/";

        public override IEnumerable<UsefulLink> GetAPIChangeLog() {
            return UsefulLink.Single("Blog", blogLink);
        }
        public override IEnumerable<UsefulLink> GetAPIDocs() {
            return UsefulLink.Single("Products Search Console API (Search Console API) Reference", apiDocsLink);
        }
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList() {
            // Also feeds the notes of the CanAuthenticate table built in PopulateTableSet.
            return UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL); 
        }
        public override IRequiredPermissions GetRequiredPermissions() {
            // Uses _oauth2Implementation, which PopulateTableSet creates; repeated OAuth URLs are
            // removed before the list is built.
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().Distinct().ToArray())
                .AddIfNotPresent(oAuthLink);
        }
        public override string GetRSSFeedForAPI() {
            return rssFeedForAPI;
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse() {
            return UsefulLink.Single("Google APIs Terms of Service", apiTermsLink);
        }

        public override ePriceBand GetPriceBand() {
            return ePriceBand.Band4;
        }

        public override string LefAttributeName { get { return "GOOGLESEARCHCONSOLE"; } }

        #endregion

    }
}
