/*
 * Exposes YouTube Analytics reports and the signed-in user's channel as tables behind a Google
 * OAuth2 refresh-token flow. PopulateTableSet creates the OAuth2 helper and the parameter objects,
 * then declares each table and the parameters it needs. It must run before onRequestTable and
 * GetRequiredPermissions, which both read the fields it sets. onRequestTable validates the request
 * and copies the parameter values into an Inputs snapshot, rejects requests without a token
 * (except the auth check), then dispatches on the table name. Report builds a query URL, fetches
 * JSON, converts it to XML and flattens it with getDataTable; MyChannel maps channel items through
 * SELS.CHANNELS. The remaining overrides return fixed metadata: links, permissions, price band and
 * attribute name.
 */
using APIConnectorInterfaces.Exceptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;

namespace YouTubeAnalyticsConnector
{
    public class YouTubeAnalyticsConnector : APIConnectorBase
    {
        /// <summary>
        /// Per-request copy of the parameter values, filled inside the validation callback so the
        /// rest of the request works from that captured state and not from the shared parameter
        /// fields. The date fields hold yyyy-MM-dd text and stay null when the parameter has no
        /// date value.
        /// </summary>
        private class Inputs
        {
            internal string refresh_token;
            internal string startDate;
            internal string endDate;
            internal string ids;
            internal string metrics;
            internal string dimensions;
            internal string filters;
            internal string sort;
            internal int? maxResults;
        }

        public override string Name
        {
            get { return "Garvovex YouTube Analytics Connector"; }
        }

        public override string HelpUrl
        {
            get
            {
                return ConvertHelpIdToURL("helpid:Youtube_analytics_connector");
            }
        }

        public override string APIVersion
        {
            get
            {
                return "v2";
            }
        }

        #region Parameters

        /// <summary>
        /// Parameter fields are created in PopulateTableSet and read back in onRequestTable; the
        /// pR_ prefix marks the four parameters the Report table requires.
        /// </summary>
        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pR_StartDate = null;

        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pR_EndDate = null;

        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pR_IDs = null;

        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pR_Metrics = null;

        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pDimensions = null;

        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pFilters = null;

        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pSort = null;

        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple pMaxResults = null;

        /// <summary>
        /// Shared by pOAuth2, _gapi, the auth-check table and GetRequiredPermissions. It stays null
        /// until PopulateTableSet runs.
        /// </summary>
        private APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations.GoogleOAuth2Implementation _oauth2Implementation = null;

        /// <summary>
        /// Performs the authenticated GETs for both data tables, using the refresh token taken from
        /// pOAuth2.
        /// </summary>
        private APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.IOAuth2WithRefreshTokenAPIHelper _gapi = null;

        /// <summary>
        /// Carries the refresh token and is required by every declared table.
        /// </summary>
        private APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterOAuth2Token pOAuth2 = null;

        #endregion

        protected override void PopulateTableSet(APIConnectorInterfaces.Tables_and_Data.Parameters.TableSet ts)
        {
            // Client credentials and the redirect URL come from host settings keyed by this
            // connector's id. They feed the Google OAuth2 implementation, whose space-separated
            // scopes request email and profile plus read-only analytics, monetary analytics and
            // YouTube data.
            var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            var redirectUrl = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);

            _oauth2Implementation = new GoogleOAuth2Implementation(clientId, clientSecret, redirectUrl, "email profile https://www.googleapis.com/auth/yt-analytics.readonly https://www.googleapis.com/auth/yt-analytics-monetary.readonly https://www.googleapis.com/auth/youtube.readonly", HostServices.APICallTracker, true);
            _gapi = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
            pOAuth2 = new APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterOAuth2Token(_oauth2Implementation);

            // The rule needs letters, then "==", then letters, digits, underscore, plus or hyphen.
            // "channel==MINE" and "contentOwner==OWNER_NAME" pass, while "channel== MINE" fails
            // because of the space.
            pR_IDs = new APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple("ids") { Label = "ids", Notes = "This should be either channel==USER_ID (channel==MINE is also valid) or contentOwner==OWNER_NAME" };
                pR_IDs.Type = APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType.Mandatory;
                pR_IDs.UiType = APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType.None;
                pR_IDs.InitialUIValue = "channel==MINE";
                pR_IDs.AddValidationRule(new RegexValidationRule(@"^[a-zA-Z]+==[a-zA-Z0-9_+-]+$", pR_IDs.Label + " must match the following formats: channel==USER_ID or contentOwner==OWNER_NAME"));

            // Defaults to one month before today, which pairs with the end date defaulting to
            // today.
            pR_StartDate = new APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple("startDate") { Label = "Start Date" };
                pR_StartDate.Type = APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType.Calendar;
                pR_StartDate.UiType = APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType.None;
                pR_StartDate.InitialUIValue = APIConnectorInterfaces.Helpers.InitialParamValues.DateOneMonthAgo();

            pR_EndDate = new APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple("endDate") { Label = "End Date" };
                pR_EndDate.Type = APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType.Calendar;
                pR_EndDate.UiType = APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType.None;
                pR_EndDate.InitialUIValue = APIConnectorInterfaces.Helpers.InitialParamValues.DateToday();
                // Links the end-date rule to the start-date parameter object, which is why
                // pR_StartDate must be created before this line.
                pR_EndDate.AddValidationRule(new ValidateStartDate(pR_StartDate));

            pR_Metrics = new APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple("metrics") { Label = "Metrics" };
                pR_Metrics.Type = APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType.Mandatory;
                pR_Metrics.UiType = APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType.None;
                pR_Metrics.Notes = "A comma-separated list of metrics, such as views or likes,dislikes.";
                pR_Metrics.InitialUIValue = "views";
                 

            pDimensions = new APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple("dimensions") { Label = "Dimensions" };
                pDimensions.Type = APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType.Mandatory;
                pDimensions.UiType = APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType.None;
                pDimensions.Notes = "A comma-separated list of dimensions, such as channel or channel, day.";
                pDimensions.InitialUIValue = "day";

            pFilters = new APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple("filters") { Label = "Filters" };
                pFilters.Type = APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType.Mandatory;
                pFilters.UiType = APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType.None;
                pFilters.Notes = "Filters that should be applied when retrieving data (e.g. video==pd1FJh59zxQ,Zhawgd0REhA;country==IT).";

            pSort = new APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple("sort") { Label = "Sort" };
                pSort.Type = APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType.Mandatory;
                pSort.UiType = APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType.None;

            // An integer constrained to 1..10000. When it has a value it becomes the maxResults
            // query argument.
            pMaxResults = new APIConnectorInterfaces.Tables_and_Data.Parameters.ParameterSimple("maxResults") { Label = "Max Results" };
                pMaxResults.Type = APIConnectorInterfaces.Tables_and_Data.Parameters.eInputParameterType.Integer;
                pMaxResults.UiType = APIConnectorInterfaces.Tables_and_Data.Parameters.eParameterExUIType.None;
                pMaxResults.Minimum = 1;
                pMaxResults.Maximum = 10000;
                pMaxResults.Notes = "Max number of results 1-10000.";

            // Serves as the connection check. Its notes embed the revoke URLs returned by
            // GetRevokeAccessUrlList.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable)
                .SetSchema(GoogleOAuth2Implementation.CanAuthTableSchema)
                .AsRequired(pOAuth2)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()))
                ;

            // Needs only the token, because the channel request asks for the caller's own
            // channels.
            ts.AddTableDefinition("MyChannel")
                .AsRequired(pOAuth2)
                ;

            // The required and optional parameters here correspond one-to-one to the query
            // arguments assembled in the Report branch of onRequestTable.
            ts.AddTableDefinition("Report")
                .AsRequired(pOAuth2, pR_IDs, pR_StartDate, pR_EndDate, pR_Metrics)
                .AsOptional(pDimensions, pFilters, pSort, pMaxResults)
                .SetNotes("The ids input should be either channel==CHANNEL_ID (you can also use channel==MINE, " + buildLink("https://developers.google.com/youtube/analytics/channel_reports#retrieving-a-report", "see here") + ") or contentOwner==OWNER_NAME (" + buildLink("https://developers.google.com/youtube/analytics/content_owner_reports#Reports", "see here") + ")<br /><br />For notes on valid inputs for content owner reports (only accessible to YouTube content partners who participate in the YouTube Partner Program) see " + buildLink("https://developers.google.com/youtube/analytics/content_owner_reports#Reports", "this page") + " and " + buildLink("https://developers.google.com/youtube/analytics/channel_reports#Reports", "this page") + " for channel reports.<br /><br />The " + buildLink("https://developers.google.com/youtube/analytics/revision_history", "revision history") + " is also a good place to see updates to available metrics and other report information.")
                ;
        }

        protected override void onRequestTable(APIConnectorInterfaces.RequestPackage r)
        {
            var inp = new Inputs();
            // Rewrites the plural alias to the declared name before validation, so both the
            // parameter lookup and the switch see "MyChannel".
            if (r.TableName == "MyChannels")
            {
                r.TableName = "MyChannel";
            }

            // The callback runs after the request's values have been validated into the
            // parameters. Everything the request needs is copied into inp here.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inp.ids = pR_IDs.CurrentValue;
                inp.metrics = pR_Metrics.CurrentValue;
                inp.dimensions = pDimensions.CurrentValue;
                inp.filters = pFilters.CurrentValue;
                inp.sort = pSort.CurrentValue;
                inp.maxResults = pMaxResults.CurrentValueAsInt();
                inp.maxResults = GetMinIfRunningInSensePreview(r.Environment, inp.maxResults);
                inp.refresh_token = pOAuth2.refresh_token;

                // Each date is formatted only when it is present, so an absent start or end date
                // leaves the field null.
                if (pR_StartDate.CurrentValueAsDate().HasValue)
                    inp.startDate = ToGoogleDate(pR_StartDate.CurrentValueAsDate().Value);
                if (pR_EndDate.CurrentValueAsDate().HasValue)
                    inp.endDate = ToGoogleDate(pR_EndDate.CurrentValueAsDate().Value);
            });

            // A token is demanded only when the requested table actually lists pOAuth2. The
            // balloon is shown before the choice between continuing and throwing, so every
            // unauthenticated case shows it.
            if (string.IsNullOrEmpty(inp.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
            {
                HostServices.AttemptToShowUserBalloon(this.Name + " not authenticated.");
                if (r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                {
                    // we dont raise exception here because we need to carry on so the user can see a proper error to say 
                    // that they need to go and authenticate. The exception would cause the connector UI (for example)
                    // to not be shown by Sense/Core
                }
                else
                    throw new APIConnectorException("No refresh_token found for " + this.Name, this);
            }

            // There is no default branch, so a table name matching no case writes nothing.
            switch (r.TableName)
            {
                case "CanAuthenticate":
                    // Builds the check result from the refresh token, which may be empty here. The
                    // using block disposes the table after it has been written.
                    using (var t = _oauth2Implementation.GetAuthCheckTable(inp.refresh_token, this.DataHelper, this.Logger))
                        r.WriteSingle(t);
                    break;
                case "Report":
                    // Values are URL-encoded. Metrics, dimensions, filters and sort first have all
                    // whitespace removed, so "likes, dislikes" is sent as "likes,dislikes".
                    var url = "https://youtubeanalytics.googleapis.com/v2/reports?";
                    url += "&ids=" + Helpers.Web.UrlEncode(inp.ids);
                    url += "&startDate=" + Helpers.Web.UrlEncode(inp.startDate);
                    url += "&endDate=" + Helpers.Web.UrlEncode(inp.endDate);
                    url += "&metrics=" + Helpers.Web.UrlEncode(Helpers.RemoveAllWhiteSpaceString(inp.metrics));
                    // Optional arguments are appended only when non-empty; a blank dimensions
                    // value omits the argument entirely.
                    if (!string.IsNullOrEmpty(inp.dimensions))
                        url += "&dimensions=" + Helpers.Web.UrlEncode(Helpers.RemoveAllWhiteSpaceString(inp.dimensions));
                    if (!string.IsNullOrEmpty(inp.filters))
                        url += "&filters=" + Helpers.Web.UrlEncode(Helpers.RemoveAllWhiteSpaceString(inp.filters));
                    if (!string.IsNullOrEmpty(inp.sort))
                        url += "&sort=" + Helpers.Web.UrlEncode(Helpers.RemoveAllWhiteSpaceString(inp.sort));
                    // maxResults is an int, so it is formatted directly without encoding.
                    if (inp.maxResults.HasValue)
                        url += string.Format("&maxResults={0}", inp.maxResults);

                    // The tracking info is labelled with the table name, and the response body is
                    // read as JSON text before being converted to XML.
                    var text = _gapi
                        .GetWithRefreshToken(url, inp.refresh_token, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName))
                        .ReadString();

                    // convert
                    XmlDocument xml = DataHelper.ConvertJsonToXml(text);

                    // convert to table
                    var output = getDataTable(xml);

                    r.WriteSingle(output);
                    break;
                case "MyId":
                    throw new APIConnectorException("This table has been removed as it relied on the now deprecated YouTube API V2.", this);
                case "MyChannel":
                    // mine=true limits the result to channels of the token's owner. Several parts
                    // are requested, but SELS.CHANNELS keeps only id, kind, etag and
                    // snippet/title.
                    string url3 = "https://www.googleapis.com/youtube/v3/channels?mine=true&" +
                        "part=id,snippet,brandingSettings,contentDetails,statistics,topicDetails&";
                    var text3 = _gapi
                        .GetWithRefreshToken(url3, inp.refresh_token, APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo.Table(r.TableName))
                        .ReadString();
                    var doc3 = DataHelper.ConvertJsonToXml(text3);
                    // Each DATA/items node becomes one row. The using block disposes the table
                    // after writing.
                    using (var output3 = DataHelper.ConvertToDataTable(doc3.SafeSelectNodes("DATA/items"), SELS.CHANNELS))
                        r.WriteSingle(output3);
                    break;
            }
        }

        /// <summary>
        /// Produces a four-digit year and two-digit month and day, the form used for the Report
        /// startDate and endDate arguments.
        /// </summary>
        public static string ToGoogleDate(DateTime d)
        {
            return d.EXT_ToStringInvariant("yyyy-MM-dd");
        }

        /**
         * To understand this format, see this example:  https://developers.google.com/youtube/analytics/v1/using_analytics_data#demographic-report
         */
        private DataTable getDataTable(XmlDocument doc)
        {
            // Columns are created in columnHeaders order. DIMENSION headers get a "dim_" prefix,
            // and the "day" dimension is tagged as a date parsed with yyyy-MM-dd. Every other
            // header gets a "metric_" prefix with any "ga:" removed. For example, headers day
            // (DIMENSION) and views produce dim_day and metric_views.
            DataTable dt = new DataTable();
            var cols = dt.Columns;
            foreach (XmlNode nd in doc.SafeSelectNodes("DATA/columnHeaders"))
            {
                // Each header must contain columnType and name children; if either is missing, the
                // indexer returns null and reading InnerText throws.
                string columnType = nd["columnType"].InnerText;
                string colName = nd["name"].InnerText;
                if (columnType == "DIMENSION")
                {
                    DataColumn dc = cols.Add("dim_" + colName);
                    if (colName == "day")
                        dc.EXT_SetDataColumnTag(APIConnectorInterfaces.Tables_and_Data.eDataType.DateTimeDate, "yyyy-MM-dd");
                }
                else
                    cols.Add("metric_" + colName.Replace("ga:", ""));
            }

            // Row values are matched to columns purely by position and stored as text. A row with
            // more children than columns makes Rows.Add throw ArgumentException, while a shorter
            // row leaves the trailing columns unset.
            foreach (XmlNode nd in doc.SafeSelectNodes("DATA/rows"))
            {
                var values = new object[nd.ChildNodes.Count];
                var counter = 0;
                foreach (XmlNode vl in nd.ChildNodes)
                    values[counter++] = vl.InnerText;

                dt.Rows.Add(values);
            }

            return dt;
        }

        /// <summary>
        /// Combines the OAuth URLs with the three API endpoints; AddIfNotPresent keeps entries
        /// already in the list from being added twice. This relies on _oauth2Implementation having
        /// been set by PopulateTableSet.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            return (new SimpleRequiredPermissionsList(
                _oauth2Implementation.GetOAuthUrls().ToArray()).AddIfNotPresent(new string[] { "https://youtubeanalytics.googleapis.com/v2/reports",
                "https://gdata.youtube.com/feeds/api/users/default", "https://www.googleapis.com/youtube/v3/channels" }));
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            // A single documentation link with an empty description.
            return UsefulLink.Single("YouTube Analytics API Docs", "https://developers.google.com/youtube/analytics/", "");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            // A single link to the API revision history, which is also cited in the Report table
            // notes.
            return UsefulLink.Single("YouTube Analytics API Revision History", "https://developers.google.com/youtube/analytics/revision_history", "");
        }


        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            // The same list is embedded in the CanAuthenticate notes during PopulateTableSet.
            return UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);
        }


        /**
         * Can be null if there are no terms of use to link to.
         */
        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            // Returns a list with one entry rather than null.
            return new List<UsefulLink>() {
            new UsefulLink("Terms of Service", "https://developers.google.com/youtube/terms", "")
        };
        }

        public override ePriceBand GetPriceBand()
        {
            // A fixed band that does not vary with the table or request.
            return ePriceBand.GoldB;
        }

        public override string LefAttributeName
        {
            get
            {
                // A constant identifier returned whatever the connector's state.
                return "YOUTUBEANALYTICS";
            }
        }
    }
}
