/*
 * Exposes the AdSense Management API as queryable tables, each backed by one GET request
 * authorised with an OAuth2 refresh token. PopulateTableSet creates the OAuth2 objects and the
 * parameters, then registers every table with the parameters it needs. It must run before any
 * request, because onRequestTable reads the fields it assigns. For each request, onRequestTable
 * copies the parameter values into an Inputs snapshot, checks that a token exists, then builds a
 * resource URL and passes it to RunTable for JSON item lists or to RunReport for saved-report
 * output. Both paths wait on a throttler keyed by the token before calling the API.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.Interfaces;

namespace GoogleAdSenseConnector
{
    public class GoogleAdSenseConnector : APIConnectorBase
    {
        /// <summary>
        /// Minimum gap between calls for one token: the per-second limit converted to milliseconds
        /// plus a 200 ms cushion. If the helper turns 1 call per second into 1000 ms, the gap is
        /// 1200 ms.
        /// </summary>
        private readonly int msBetweenReqs =
             APIConnectorInterfaces.Helpers.Throttling.MsFromMaxCallsPerSecond(MAX_CALLS_PER_SECOND) 
                + 200; /// add some cushion

        /// <summary>
        /// Per-request copy of the parameter values, so the rest of the request works from values
        /// captured during validation rather than from the shared parameter objects.
        /// </summary>
        private sealed class Inputs
        {
            internal string refresh_token;
            internal string adClientId;
            internal string accountId;
            internal string reportId;
        }

        private const string API_ROOT = "https://www.googleapis.com/adsense/";
        private const string VERSION = "v1.4";
        private const int MAX_CALLS_PER_SECOND = 1;


        ParameterSimple pAdClientId;
        ParameterSimple pAccountId;
        ParameterSimple pReportId;
        IOAuth2WithRefreshTokenAPIHelper _oauth2APIHelper;
        ParameterOAuth2Token pOAuth2;
        GoogleOAuth2Implementation _oauth2Implementation;

        public override string Name => "Garvovex Google AdSense Connector";

        public override string HelpUrl
            => ConvertHelpIdToURL("helpid:Google_adsense_connector");

        public override string APIVersion => VERSION;

        protected override void PopulateTableSet(TableSet ts)
        {
            // Client credentials and the redirect address come from host settings keyed by this
            // connector's id, not from user input.
            var clientid = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            var redirectUri = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);
            
            // The same implementation backs both the token parameter and the API helper, so tokens
            // obtained through the parameter are the ones refreshed for data calls. The scope
            // string limits access to read-only AdSense plus basic identity.
            _oauth2Implementation
                = new GoogleOAuth2Implementation(clientid, clientSecret, redirectUri, "email profile https://www.googleapis.com/auth/adsense.readonly", HostServices.APICallTracker, true);

            _oauth2APIHelper = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);

            pOAuth2 = new ParameterOAuth2Token(_oauth2Implementation);
            pAccountId = new ParameterSimple("accountId") { Label = "Account ID" };
            pReportId = new ParameterSimple("reportId") { Label = "Report ID" };
            pAdClientId = new ParameterSimple("adClientId") { Label = "Ad Client ID" };


            // Connection-check table; its notes embed the revoke links from
            // GetRevokeAccessUrlList.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable)
                .SetSchema(GoogleOAuth2Implementation.CanAuthTableSchema)
                .AsRequired(pOAuth2)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));


            ts.AddTableDefinition("Accounts")
                .AsRequired(pOAuth2)
                .SetNotes("List all accounts available to this AdSense account.");


            // Each table's required parameters match the path segments its URL needs in
            // onRequestTable.
            ts.AddTableDefinition("AdClients")
                .AsRequired(pOAuth2, pAccountId)
                .SetNotes("List all ad clients in the specified account.");


            ts.AddTableDefinition("SavedReports")
                .AsRequired(pOAuth2, pAccountId)
                .SetNotes("List all saved reports in the specified AdSense account.");


            ts.AddTableDefinition("GenerateSavedReport")
                .AsRequired(pOAuth2, pAccountId, pReportId)
                .SetNotes("Generate an AdSense report based on the saved report ID.");


            ts.AddTableDefinition("UrlChannels")
                .AsRequired(pOAuth2, pAccountId, pAdClientId)
                .SetNotes("List all URL channels in the specified ad client for the specified account.");


            ts.AddTableDefinition("AdUnits")
                .AsRequired(pOAuth2, pAccountId, pAdClientId)
                .SetNotes("List all ad units in the specified ad client for the specified account.");
        }

        protected override void onRequestTable(RequestPackage r)
        {
            Inputs i = new Inputs();
            // Values are copied inside the callback so they are read while the parameters hold
            // this request's validated values.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.refresh_token = pOAuth2.refresh_token;
                i.adClientId = pAdClientId.CurrentValue;
                i.accountId = pAccountId.CurrentValue;
                i.reportId = pReportId.CurrentValue;
            });


            // A missing token is only an error for tables that actually require the OAuth2
            // parameter.
            if (string.IsNullOrEmpty(i.refresh_token) &&
                tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
            {
                HostServices.AttemptToShowUserBalloon($"{Name} not authenticated.");

                // CanAuthenticate is let through with an empty token so the auth check table can
                // report the unauthenticated state instead of failing. Every other table throws.
                if (r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                {
                    // Stop throwing - CanAuthenticate should be able to be run so we get a nice response to the app environment 
                }
                else
                    throw new APIConnectorException($"No refresh_token found for {Name}", this);
            }


            // Table names are matched exactly here, and any name without a case is rejected as
            // unsupported.
            switch (r.TableName)
            {
                case "CanAuthenticate": // Just return the auth check table
                    r.WriteSingle(_oauth2Implementation.GetAuthCheckTable(i.refresh_token, DataHelper, Logger));
                    break;
                case "UrlChannels":
                    // Every user-supplied path segment goes through TrimAndEncode, so a value such
                    // as " abc " becomes "abc" and reserved characters cannot alter the path.
                    string url1 = $"{API_ROOT}{VERSION}/accounts/{TrimAndEncode(i.accountId)}/adclients/{TrimAndEncode(i.adClientId)}/urlchannels";
                    RunTable(url1, i, r, SELS.URL_CHANNELS);
                    break;
                case "Accounts":
                    string url2 = $"{API_ROOT}{VERSION}/accounts";
                    RunTable(url2, i, r, SELS.ACCOUNTS);
                    break;
                case "AdClients":
                    string url3 = $"{API_ROOT}{VERSION}/accounts/{TrimAndEncode(i.accountId)}/adclients";
                    RunTable(url3, i, r, SELS.AD_CLIENTS);
                    break;
                case "AdUnits":
                    string url4 = $"{API_ROOT}{VERSION}/accounts/{TrimAndEncode(i.accountId)}/adclients/{TrimAndEncode(i.adClientId)}/adunits";
                    RunTable(url4, i, r, SELS.AD_UNITS);
                    break;
                case "SavedReports":
                    string url5 = $"{API_ROOT}{VERSION}/accounts/{TrimAndEncode(i.accountId)}/reports/saved";
                    RunTable(url5, i, r, SELS.SAVED_REPORTS);
                    break;
                case "GenerateSavedReport":
                    RunReport(i, r);
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Fetches one list resource and turns each node under DATA/items into a row, with the
        /// selectors deciding which columns are produced.
        /// </summary>
        void RunTable(string url, Inputs i, RequestPackage r, IList<Selector> sels)
        {
            this.GetCallThrottler(i).Wait(); /// Awhile it's likley to be rare we got this faster than 1 second.

            string emailReport = _oauth2APIHelper
                .GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(r.TableName))
                .ReadString();

            // The JSON response is converted to XML so the selectors can address fields by path.
            IList<XmlNode> items = DataHelper.ConvertJsonToXml(emailReport).SafeSelectNodes("DATA/items");
            using (DataTable dt = DataHelper.ConvertToDataTable(items, sels))
                r.WriteSingle(dt);
        }

        /// <summary>
        /// Fetches a saved report. Its output has a header list and positional row arrays rather
        /// than named items, so it is converted by GetDataTable instead of selectors.
        /// </summary>
        void RunReport(Inputs i, RequestPackage r)
        {
            this.GetCallThrottler(i).Wait(); /// Awhile it's likley to be rare we got this faster than 1 second.

            string url = $"{API_ROOT}{VERSION}/accounts/{TrimAndEncode(i.accountId)}/reports/{TrimAndEncode(i.reportId)}";


            r.Progress.Set(0, 0, "Downloading report.");
            string response = _oauth2APIHelper
                .GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(r.TableName))
                .ReadString();

            var doc = DataHelper.ConvertJsonToXml(response);

            r.Progress.Set(0, 0, "Downloaded report.");
            // Cancellation is checked after the download but before the table is built, so a
            // cancelled request writes nothing.
            if (r.Progress.Cancelled)
                return;


            // Rows are capped only for a preview run inside Sense. A null limit means all rows are
            // kept.
            int? maxrows = (HostServices.Environment.IsRunningIntegratedInSense
                && r.Environment == eEnvironment.Preview)
                    ? CONSTS.SENSE_PREVIEW_ROW_LIMIT
                    : (int?)null;


            using (DataTable dt = GetDataTable(doc, maxrows))
                r.WriteSingle(dt);
        }

        /// <summary>
        /// Null or empty input is returned unchanged, so a missing value leaves an empty path
        /// segment rather than throwing.
        /// </summary>
        static string TrimAndEncode(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return Web.UrlEncode(s.Trim());
        }

        /// <summary>
        /// Builds columns from DATA/headers and fills rows by position from DATA/rows. The cell
        /// order in each row must match the header order.
        /// </summary>
        private DataTable GetDataTable(XmlDocument doc, int? maxRows)
        {
            DataTable dt = new DataTable();

            /// Get columns
            foreach (XmlNode n in doc.SafeSelectNodes("DATA/headers"))
            {
                string type = n["type"]?.InnerText;
                string name = n["name"]?.InnerText;
                // Column names join type and name, so type DIMENSION with name DATE gives
                // "DIMENSION_DATE". GetAdditionalFields matches on that suffix. Two headers with
                // the same pair would make Columns.Add throw.
                var dc = dt.Columns.Add($"{type}_{name}");


                // Only DATE and WEEK columns are tagged as timestamps in yyyy-MM-dd form. All
                // other columns stay untyped text.
                switch (name)
                {
                    case "DATE":
                        dc.EXT_SetDataColumnTag(eDataType.Timestamp, "yyyy-MM-dd");
                        break;
                    case "WEEK":
                        dc.EXT_SetDataColumnTag(eDataType.Timestamp, "yyyy-MM-dd");
                        break;
                }
            }

            var rows = (!maxRows.HasValue)
                ? doc.SafeSelectNodes("DATA/rows")
                : doc.SafeSelectNodes("DATA/rows").Take(maxRows.Value);

            /// Fill rows
            foreach (XmlNode row in rows)
            {
                // Cells are stored as raw text in column order. A row with more cells than there
                // are headers makes Rows.Add throw.
                object[] values = new object[row.ChildNodes.Count];
                int i = 0;
                foreach (XmlNode node in row.ChildNodes)
                {
                    values[i++] = node.InnerText;
                }
                dt.Rows.Add(values);
            }

            return dt;
        }

        private ICallThrottler GetCallThrottler(Inputs i)
        {
            // Hashing the refresh token gives each token its own shared throttler without using
            // the raw token as the key. Requests with the same token are spaced msBetweenReqs
            // apart.
            string throttlerKey = "throttler-" + Security.Hash(i.refresh_token);
            return base.GetCallThrottler(throttlerKey, msBetweenReqs);
        }

        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            // For a value shaped YYYY-MM-DDThh:mm:ss, left(…,10) takes the date, and mid(…,12,8)
            // skips the separator at position 11 and takes the eight time characters.
            if (tableName == "Accounts" && columnName == "creation_time_utc")
            {
                return new[] {
                    GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date(     "left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time(     "mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }
            else if (tableName == "GenerateSavedReport")
            {
                // Relies on the type_name column naming from GetDataTable, so DATE and WEEK report
                // columns get a date field.
                if (columnName.EndsWith("_DATE") || columnName.EndsWith("_WEEK"))
                    return new[] { GetAdditionalFieldsHelper.Date(columnName, "YYYY-MM-DD", qualifier, columnName) };
            }

            // Null signals that no extra fields are derived for this column.
            return null;
        }


        /// <summary>
        /// Permissions cover the OAuth endpoints plus the versioned API root that every data URL
        /// starts with.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
            => new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().ToArray())
                .AddIfNotPresent($"{API_ROOT}{VERSION}");

        public override IEnumerable<UsefulLink> GetAPIDocs()
            => APIConnectorInterfaces.UsefulLink.Single("AdSense Management API", "https://developers.google.com/adsense/management/", "");

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
            => APIConnectorInterfaces.UsefulLink.Single("AdSense Management API Release Notes", "https://developers.google.com/adsense/management/release_notes", "");

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
            => APIConnectorInterfaces.UsefulLink.Single("AdSense Management API Terms of Service", "https://developers.google.com/adsense/management/terms", "");

        /// <summary>
        /// Also supplies the revoke links shown in the CanAuthenticate table notes.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
            => APIConnectorInterfaces.UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);

        public override string GetRSSFeedForAPI()
            => "http://feeds.feedburner.com/blogspot/IZsQp";

        public override ePriceBand GetPriceBand()
            => ePriceBand.Band4;

        public override string LefAttributeName => "GOOGLEADSENSE";
    }
}
