/*
 * Implements a Bitly v4 connector. PopulateTableSet creates the OAuth2 sign-in and the
 * token-carrying HTTP helper and declares the parameters and tables; onRequestTable then copies
 * parameter values into an Inputs snapshot and dispatches on the table name. Each data table makes
 * one request through RequestXml, which turns the JSON reply into XML under a DATA root, except
 * BitlinksByGroup, which walks pages through WritePagedTable. Rows are cut out of that XML by node
 * paths and the SELS selector lists, the same lists that fix each table's schema. PopulateTableSet
 * must run before any request or permission query, since it sets the fields they use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace BitlyConnectorV2
{
    /// <summary>
    /// Bitly API v4. The tables, parameters and flow follow the v1 connector (009); the paths, the JSON shapes
    /// that SELS reads and the Bearer token are v4's.
    /// </summary>
    public class BitlyConnectorV2 : APIConnectorBase
    {
        /// <summary>
        /// Per-request snapshot of parameter values, filled inside the thread-safe validation block
        /// so later steps read these copies instead of the parameter objects held on the connector.
        /// </summary>
        class Inputs
        {
            internal string bitlink;
            internal string groupGuid;
            internal string access_token;
            /// <summary>
            /// Null means no size was given; only BitlinksByGroup reads it, defaulting to 50, while
            /// a preview with IsRunningIntegratedInSense set forces CONSTS.SENSE_PREVIEW_ROW_LIMIT.
            /// </summary>
            internal int? pageSizeHIDDEN;
        }

        ParameterSimple pBitlink;
        ParameterSimple pGroupGuid;
        ParameterSimple pPageSizeHIDDEN;
        ParameterOAuth2Token pOauthToken;

        /// <summary>
        /// Both stay null until PopulateTableSet runs; GetRequiredPermissions and every request
        /// rely on them.
        /// </summary>
        BitlyOAuth2 _oauth2Implementation = null;
        IOAuth2APIHelper _httpAPI = null;

        public override string Name { get { return "Garvovex Bitly Connector V2"; } }
        public override string HelpUrl { get { return APIConnectorInterfaces.APIConnectorBase.ConvertHelpIdToURL("helpid:Bitly_connector"); } }
        public override string APIVersion { get { return "v4"; } }

        /// <summary>
        /// Every request URL except the pagination next links is this root plus a relative path.
        /// </summary>
        static readonly string ROOT_URL = "https://api-ssl.bitly.com/v4/";

        /// <summary>
        /// The same two columns that WriteAuthCheckTable adds to its DataTable, in the same order.
        /// </summary>
        public static readonly TableSchema CanAuthTableSchema = new TableSchema(new[] { new TableColumn("authenticated"), new TableColumn("error_message") }, eSchemaErrorMode.IGNORE, eSchemaColumnMode.IGNORE);

        protected override void PopulateTableSet(TableSet ts)
        {
            string clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            _oauth2Implementation = new BitlyOAuth2(clientId, clientSecret, HostServices.APICallTracker);
            // Obtained from the host in its no-refresh-token form; the settings below apply to
            // every request made through it.
            _httpAPI = HostServices.GetOAuth2APIHelperNoRefreshToken();
            // v4 takes the token only as a Bearer header.
            _httpAPI.SetAccessTokenMode(eOAuth2AccessTokenPlacement.BearerHeader);
            // The only POST (expand) sends a JSON body.
            _httpAPI.ConfigureRequest += (sender, e) =>
            {
                // The handler runs for each request made through _httpAPI; GET requests are left
                // unchanged.
                if (e.WebRequest.Method == "POST")
                    e.WebRequest.ContentType = "application/json";
            };
            // The lambda is a factory, so each time the helper asks for a strategy it gets a new
            // SSLFailureRetryStrategy rather than a shared one.
            _httpAPI.UnderlyingHttpHelper.SetRetryStrategy(() => { return new SSLFailureRetryStrategy(); });

            pOauthToken = new ParameterOAuth2Token(_oauth2Implementation);

            //CONNECTOR SPECIFIC PARAMETERS
            this.pBitlink = new ParameterSimple("bitlink") { Label = "Bitlink", Notes = "e.g. bit.ly/12a4b6c (with or without http(s)://)", ParameterMode = eInputParameterMode.Required, Type = eInputParameterType.String };
            pBitlink.AddValidationRule(new CustomValidationRule((txt) => {
                if (string.IsNullOrEmpty(ToBitlinkId(txt)) || !ToBitlinkId(txt).Contains("/"))
                    throw new APIConnectorInvalidParameterException("Invalid Bitlink specified (" + txt + ")", pBitlink.Key, this);
            }, "Must be a bitlink"));

            this.pGroupGuid = new ParameterSimple("groupGuid") { Label = "Group GUID", Notes = "The group's guid (see the Groups table). If left empty the user's default group is used.", ParameterMode = eInputParameterMode.Optional, Type = eInputParameterType.String };

            // Hidden from the user; declared optional only on BitlinksByGroup.
            this.pPageSizeHIDDEN = new ParameterSimple("pageSize") { Label = "Page Size", ParameterMode = eInputParameterMode.Optional, Type = eInputParameterType.Integer, Hidden = true };

            //CONNECTOR DEFINTIONS
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pOauthToken)
                .SetSchema(CanAuthTableSchema)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            // Each table's fixed schema uses the same SELS list that onRequestTable later passes
            // to ConvertToDataTable, so the two must change together.
            ts.AddTableDefinition("UserInfo").AsRequired(pOauthToken).SetSchemaColumnsFixed(SELS.UserInfo, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns information about the currently authenticated user.");
            ts.AddTableDefinition("Groups").AsRequired(pOauthToken).SetSchemaColumnsFixed(SELS.Groups, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns the groups the current user belongs to.");
            ts.AddTableDefinition("BitlinksByGroup").AsRequired(pOauthToken).AsOptional(pGroupGuid, pPageSizeHIDDEN).SetSchemaColumnsFixed(SELS.BitlinksByGroup, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns the Bitlinks of a group, newest first.");
            ts.AddTableDefinition("Clicks").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.Clicks, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns the number of clicks on a single Bitlink per day.");
            ts.AddTableDefinition("ClicksSummary").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.ClicksSummary, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns the total number of clicks on a single Bitlink.");
            ts.AddTableDefinition("Countries").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.Countries, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns metrics about the countries referring click traffic to a single Bitlink.");
            ts.AddTableDefinition("Referrers").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.Referrers, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns metrics about the pages referring click traffic to a single Bitlink.");
            ts.AddTableDefinition("Expand").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.Expand, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Given a Bitlink, returns the target (long) URL.");
            ts.AddTableDefinition("Info").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.Info, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns the details of a Bitlink, such as its title, long URL and tags.");
        }

        /// <summary>
        /// v4 names a Bitlink by domain and hash without the scheme: "https://bit.ly/abc" becomes "bit.ly/abc".
        /// </summary>
        static string ToBitlinkId(string bitlink)
        {
            if (string.IsNullOrEmpty(bitlink))
                return bitlink;
            var id = bitlink.Trim();
            int scheme = id.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
                id = id.Substring(scheme + 3);
            return id.TrimEnd('/');
        }

        protected override void onRequestTable(RequestPackage r)
        {
            Inputs p = new Inputs();

            // The callback copies the freshly validated values into p, which keeps that copy tied
            // to this request's values.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                p.bitlink = ToBitlinkId(pBitlink.CurrentValue);
                p.groupGuid = pGroupGuid.CurrentValue;
                p.access_token = pOauthToken.access_token;
                p.pageSizeHIDDEN = pPageSizeHIDDEN.CurrentValueAsInt();

                if (HostServices.Environment.IsRunningIntegratedInSense && r.Environment == eEnvironment.Preview)
                    p.pageSizeHIDDEN = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
            });

            // Applies only to tables that declare the token parameter; CanAuthenticate is let
            // through so it can report false with a message instead of failing.
            if (string.IsNullOrEmpty(p.access_token) && tableSet.ContainsTableAndParameter(r.TableName, this.pOauthToken))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                    throw new APIConnectorException("No access_token found for " + this.Name, this);
            }

            // Table names match case-sensitively here; an unknown name throws
            // APIConnectorUnsupportedTableException.
            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, p.access_token);
                    break;
                case "UserInfo":
                    WriteSingleTable(r, p, eHTTPMethod.GET, ROOT_URL + "user", null, "/DATA", SELS.UserInfo);
                    break;
                case "Groups":
                    WriteSingleTable(r, p, eHTTPMethod.GET, ROOT_URL + "groups", null, "/DATA/groups", SELS.Groups);
                    break;
                case "BitlinksByGroup":
                    {
                        // An empty group costs one extra request to the user endpoint to read
                        // default_group_guid; if that node is absent the GUID stays null.
                        if (string.IsNullOrEmpty(p.groupGuid))
                            p.groupGuid = RequestXml(r, p, eHTTPMethod.GET, ROOT_URL + "user", null).SelectSingleNode("/DATA/default_group_guid")?.InnerText;
                        if (!p.pageSizeHIDDEN.HasValue)
                            p.pageSizeHIDDEN = 50;
                        // With GUID g1 and no size this requests groups/g1/bitlinks?size=50 under
                        // the root; later pages come from the reply's next link.
                        string firstUrl = ROOT_URL + "groups/" + Web.UrlEncode(p.groupGuid) + "/bitlinks?size=" + p.pageSizeHIDDEN.Value;
                        WritePagedTable(r, p, firstUrl, "/DATA/links", SELS.BitlinksByGroup);
                    }
                    break;
                case "Clicks":
                    // One row per day for all the days Bitly holds (units=-1).
                    WriteSingleTable(r, p, eHTTPMethod.GET, ROOT_URL + "bitlinks/" + p.bitlink + "/clicks?unit=day&units=-1", null, "/DATA/link_clicks", SELS.Clicks);
                    break;
                case "ClicksSummary":
                    // The summary comes back as one object, so /DATA selects a single node and the
                    // table gets one row.
                    WriteSingleTable(r, p, eHTTPMethod.GET, ROOT_URL + "bitlinks/" + p.bitlink + "/clicks/summary?unit=day&units=-1", null, "/DATA", SELS.ClicksSummary);
                    break;
                case "Countries":
                    WriteSingleTable(r, p, eHTTPMethod.GET, ROOT_URL + "bitlinks/" + p.bitlink + "/countries?unit=day&units=-1", null, "/DATA/metrics", SELS.Countries);
                    break;
                case "Referrers":
                    WriteSingleTable(r, p, eHTTPMethod.GET, ROOT_URL + "bitlinks/" + p.bitlink + "/referrers?unit=day&units=-1", null, "/DATA/metrics", SELS.Referrers);
                    break;
                case "Expand":
                    // Json.ToJson supplies the JSON value for the bitlink id, and the
                    // ConfigureRequest handler marks this POST body as JSON.
                    WriteSingleTable(r, p, eHTTPMethod.POST, ROOT_URL + "expand", "{\"bitlink_id\":" + Json.ToJson(p.bitlink, false) + "}", "/DATA", SELS.Expand);
                    break;
                case "Info":
                    WriteSingleTable(r, p, eHTTPMethod.GET, ROOT_URL + "bitlinks/" + p.bitlink, null, "/DATA", SELS.Info);
                    break;

                default: throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        #region AUTH CHECK TABLE
        /// <summary>
        /// Always writes exactly one row: true with NA when the user call returns a non-empty
        /// login, otherwise false with a reason, including the message of any exception, which is
        /// not rethrown.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, string access_token)
        {
            using (DataTable t = new DataTable())
            {
                t.Columns.Add("authenticated");
                t.Columns.Add("error_message");

                if (string.IsNullOrEmpty(access_token))
                    t.Rows.Add(new object[] { "false", "No access_token found." });
                else
                {
                    try
                    {
                        // RequestXml reads only access_token from Inputs, so a fresh Inputs
                        // carrying just the token is enough.
                        var xml = RequestXml(r, new Inputs { access_token = access_token }, eHTTPMethod.GET, ROOT_URL + "user", null);
                        if (!string.IsNullOrEmpty(xml.SelectSingleNode("/DATA/login")?.InnerText))
                            t.Rows.Add(new object[] { "true", "NA" });
                        else
                            t.Rows.Add(new object[] { "false", "No user login returned." });
                    }
                    catch (Exception ex)
                    {
                        t.Rows.Add(new object[] { "false", ex.Message });
                    }
                }

                r.WriteSingle(t);
            }
        }
        #endregion

        #region WRITE TABLE + DERIVED...

        /// <summary>
        /// v4 answers errors with an HTTP error status and a JSON body {message, description}; its
        /// message and description become the connector's error.
        /// </summary>
        private XmlDocument RequestXml(RequestPackage r, Inputs i, eHTTPMethod method, string url, string body, int page = 0)
        {
            string json;
            try
            {
                // Paged calls pass page 1, 2 and so on, each tracked with its page; single calls
                // pass 0 and are tracked by table alone.
                var tracking = page > 0 ? TrackingInfo.TableAndPage(r.TableName, page) : TrackingInfo.Table(r.TableName);
                json = _httpAPI.RequestWithAccessToken(method, url, i.access_token, body, null, tracking).ReadString();
            }
            catch (Exception ex)
            {
                var details = WebExceptionDetails.FindAndParseWebException(ex);
                // Failures without parsed details, with an empty body, or whose trimmed body does
                // not start with { are rethrown unchanged.
                if (details == null || string.IsNullOrEmpty(details.ResponseBody) || !details.ResponseBody.Trim().StartsWith("{"))
                    throw;
                var error = DataHelper.ConvertJsonToXml(details.ResponseBody, null, "DATA");
                // A 404 whose body holds message M and description D gives '404 - M D returned
                // from request for table Info'; a missing node adds nothing, since concatenating
                // null yields an empty string.
                throw new APIConnectorException(details.StatusCode + " - " + error.SelectSingleNode("/DATA/message")?.InnerText + " " + error.SelectSingleNode("/DATA/description")?.InnerText + " returned from request for table " + r.TableName, this, ex);
            }
            // Wrapping under DATA is why every node path in this class starts with /DATA.
            return DataHelper.ConvertJsonToXml(json, null, "DATA");
        }

        /// <summary>
        /// Makes one request and turns all nodes matched by nodeSelector into rows of a single
        /// DataTable, written in one WriteSingle call.
        /// </summary>
        private void WriteSingleTable(RequestPackage r, Inputs i, eHTTPMethod method, string url, string body, string nodeSelector, List<Selector> selectors)
        {
            XmlDocument xml = RequestXml(r, i, method, url, body);
            IList<XmlNode> nodes = xml.SafeSelectNodes(nodeSelector);
            using (DataTable dtResult = DataHelper.ConvertToDataTable(nodes, selectors))
                r.WriteSingle(dtResult);
        }

        /// <summary>
        /// Follows pagination/next, the full URL of the next page, until it is empty, a page holds no
        /// rows, or the load is cancelled.
        /// </summary>
        private void WritePagedTable(RequestPackage r, Inputs i, string startUrl, string nodeSelector, List<Selector> selectors)
        {
            // pageCount numbers the requests for tracking; totalRecordsSeen sums rows across pages
            // for the progress text.
            int pageCount = 0;
            int totalRecordsSeen = 0;
            string url = startUrl;

            while (!string.IsNullOrEmpty(url))
            {
                pageCount++;
                XmlDocument xml = RequestXml(r, i, eHTTPMethod.GET, url, null, pageCount);
                // Read on every page; when it is absent the progress shows only the running count.
                int? totalNumberOfRecords = xml.SelectSingleNode("/DATA/pagination/total").EXT_ParseInnerTextAsInt();
                IList<XmlNode> nodes = xml.SafeSelectNodes(nodeSelector);

                using (DataTable dtResult = DataHelper.ConvertToDataTable(nodes, selectors))
                    r.Write(dtResult);
                totalRecordsSeen += nodes.Count;
                if (totalNumberOfRecords.HasValue)
                    r.Progress.Set(totalNumberOfRecords.Value, totalRecordsSeen, string.Format("Retrieved {0} of {1}", totalRecordsSeen, totalNumberOfRecords.Value));
                else
                    r.Progress.Set(0, 0, string.Format("Retrieved {0}", totalRecordsSeen));

                // With a total of 120 and a size of 50, the pages bring 50, 50 and 20 rows,
                // showing 'Retrieved 50 of 120', '100 of 120' and '120 of 120'; the loop ends once
                // next is missing or empty.
                url = xml.SelectSingleNode("/DATA/pagination/next")?.InnerText;
                // An empty page ends the loop even if next is present, so a repeated next link on
                // an empty page cannot loop forever; cancellation stops after the current page is
                // written.
                if (nodes.Count == 0 || r.Progress.Cancelled)
                    url = null;
            }
        }
        #endregion

        #region NON ABSTRACT HELPERS...

        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            // Applies only to columns typed DateTime in this table's selector list;
            // SingleOrDefault throws if that list has two DateTime selectors with the same name.
            if (SELS.TableToSelector.ContainsKey(tableName) && SELS.TableToSelector[tableName].SingleOrDefault(x => x.Name == columnName && x.Type == eDataType.DateTime) != null)
            {
                // Both expressions keep the first ten characters; the timestamp adds a space and
                // the eight characters from position 12, so text shaped YYYY-MM-DDThh:mm:ss skips
                // the T and fits the format given.
                return new string[]
                    {
                        APIConnectorInterfaces.GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                        APIConnectorInterfaces.GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName)
                    };
            }
            // Null for unknown tables and for columns that are not DateTime.
            return null;
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            // Distinct removes repeated OAuth URLs, and the API root is added only when the list
            // lacks it; this needs PopulateTableSet to have set _oauth2Implementation.
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().Distinct().ToArray()).AddIfNotPresent("https://api-ssl.bitly.com/v4");
        }

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            // This list also feeds the CanAuthenticate table notes built in PopulateTableSet.
            return UsefulLink.Single("https://app.bitly.com/settings/integrations/");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("bitly changelog", "https://dev.bitly.com/changelog/");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Terms Of Service", "https://bitly.com/pages/terms-of-service");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("bitly API docs", "https://dev.bitly.com/api-reference");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("bitly status", "https://status.bitly.com/");
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Standard;
        }
        #endregion
    }
}
