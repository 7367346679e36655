/*
 * Exposes read-only tables backed by the Bitly v3 REST API to the host connector framework.
 * PopulateTableSet must run first: it builds the OAuth2 and HTTP helpers, creates the parameters
 * and registers each table with its required parameters and schema. Each request then enters
 * onRequestTable, which copies validated parameter values into an Inputs snapshot, checks for an
 * access token and dispatches by table name. Most tables go through WriteSingleTable, LinkHistory
 * goes through the offset-based WritePagedTable, and CanAuthenticate and CustomRequest build their
 * output directly. Each JSON response is converted to XML under a DATA root and judged by the
 * status fields in its body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.Helpers;
using BitlyConnectorV2;
using System.Data;
using System.Xml;
using System.Text.RegularExpressions;

namespace BitlyConnector
{
    /// <summary>
    /// The connector keeps the helpers and parameter objects as instance fields set in
    /// PopulateTableSet. onRequestTable and the write helpers read those fields, so they depend on
    /// PopulateTableSet having run.
    /// </summary>
    public class BitlyConnector : APIConnectorBase
    {
        /// <summary>
        /// Per-request snapshot of parameter values, filled once inside the validation callback in
        /// onRequestTable and then passed to the write helpers instead of the shared parameter
        /// fields.
        /// </summary>
        class Inputs
        {
            internal string bitlink;
            internal string bitlinkOrHash;
            internal string urlPartAfterRootUrl;
            internal string access_token;
            /// <summary>
            /// Null when the hidden pageSize parameter has no value; LinkHistory then defaults it
            /// to 100, and a host preview request overrides it with the preview row limit.
            /// </summary>
            internal int? pageSizeHIDDEN;
        }

        /// <summary>
        /// Classifies a user string as an absolute http(s) link, a bare alphanumeric hash, or
        /// neither, and renders the matching query parameter for the expand and info endpoints.
        /// </summary>
        class BitlinkOrHash
        {
            internal enum eType { Link, Hash, None }

            /// <summary>
            /// Value is only set when Type is Link or Hash; OriginalValue keeps the raw input so
            /// error messages can quote it.
            /// </summary>
            internal string Value = null;
            internal string OriginalValue = null;
            internal eType Type = eType.None;
            /// <summary>
            /// Private so instances come only from Parse, which always sets Type.
            /// </summary>
            private BitlinkOrHash(string val) { OriginalValue = val; }

            internal static bool IsUrl(string txt)
            {
                Uri uriResult;
                return Uri.TryCreate(txt, UriKind.Absolute, out uriResult)
                       && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
            }
            internal static BitlinkOrHash Parse(string bitlinkOrHash)
            {
                var pars = new BitlinkOrHash(bitlinkOrHash) { Type = eType.None };
                if (IsUrl(bitlinkOrHash))
                {
                    pars.Type = eType.Link;
                    pars.Value = bitlinkOrHash;
                }
                else
                {
                    // The star quantifier also matches an empty string, so "" is classed as a Hash
                    // rather than None.
                    Regex r = new Regex("^[a-zA-Z0-9]*$");
                    if (r.IsMatch(bitlinkOrHash))
                    {
                        pars.Type = eType.Hash;
                        pars.Value = bitlinkOrHash;
                    }
                }
                return pars;
            }
            /// <summary>
            /// A link is URL-encoded because it contains ':' and '/', while a hash is appended raw
            /// since Parse only accepts letters and digits for it. A None value throws here, so
            /// callers reach this only after the parameter validation or must expect the exception.
            /// </summary>
            public string ToUrlParam()
            {
                switch (Type)
                {
                    case eType.Link:
                        return "shortUrl=" + Web.UrlEncode(Value);
                    case eType.Hash:
                        return "hash=" + Value;
                    case eType.None:
                        throw new APIConnectorException(OriginalValue + " cannot be parsed as a URL or Hash", this);
                }
                // Reached only if Type holds a value outside the three enum members, which still
                // produces the same parse error.
                throw new APIConnectorException(OriginalValue + " cannot be parsed as a URL or Hash", this);
            }
        }
        

        /// <summary>
        /// The parameter objects are shared across requests; their CurrentValue is read only inside
        /// the validation callback in onRequestTable.
        /// </summary>
        ParameterSimple pBitlink;
        ParameterSimple pBitlinkOrHash;
        ParameterSimple pCustomRequestUrl;
        ParameterSimple pPageSizeHIDDEN;
        ParameterOAuth2Token pOauthToken;

        /// <summary>
        /// Created in PopulateTableSet; GetRequiredPermissions dereferences it, so it must not be
        /// called before the table set is populated.
        /// </summary>
        BitlyOAuth2 _oauth2Implementation = null;
        /// <summary>
        /// HTTP helper without refresh-token support, configured in PopulateTableSet to put the
        /// token in the query string; every request in this class goes through it.
        /// </summary>
        IOAuth2APIHelper _httpAPI = null;
        /// <summary>
        /// The cache enabled here is what WriteSingleTable reads and writes for the Expand table.
        /// </summary>
        public override bool NeedCache { get { return true; } }

        public override string Name { get { return "Garvovex Bitly Connector"; } }
        public override string HelpUrl { get { return APIConnectorInterfaces.APIConnectorBase.ConvertHelpIdToURL("helpid:Bitly_connector"); } }
        public override string APIVersion { get { return "v3"; } }

        /// <summary>
        /// Base for the CustomRequest table, which strips this prefix from user input if present;
        /// other tables spell out the full endpoint URLs themselves.
        /// </summary>
        static readonly string ROOT_URL = "https://api-ssl.bitly.com/v3/";

        /// <summary>
        /// Declares the two columns WriteAuthCheckTable produces; both error and column modes are
        /// IGNORE.
        /// </summary>
        public static readonly TableSchema CanAuthTableSchema = new TableSchema(new[] { new TableColumn("authenticated"), new TableColumn("error_message") }, eSchemaErrorMode.IGNORE, eSchemaColumnMode.IGNORE);

        /// <summary>
        /// The helpers and token parameter must be created before the table definitions, because
        /// each definition takes pOauthToken as a required parameter.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            // Client id and secret come from host settings keyed by this connector's id and are
            // passed straight into the OAuth2 implementation.
            string clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            _oauth2Implementation = new BitlyOAuth2(clientId, clientSecret, HostServices.APICallTracker);
            // The token goes into the query string as "access_token", so each GetWithAccessToken
            // call appends it to the URL rather than sending a header.
            _httpAPI = HostServices.GetOAuth2APIHelperNoRefreshToken();
            _httpAPI.SetAccessTokenMode(eOAuth2AccessTokenPlacement.QueryString, "access_token");
            // The factory lambda returns a new SSLFailureRetryStrategy each time it is invoked
            // rather than sharing one instance.
            _httpAPI.UnderlyingHttpHelper.SetRetryStrategy(() => { return new SSLFailureRetryStrategy(); });

            // The token parameter wraps the OAuth2 implementation; onRequestTable later reads its
            // access_token field.
            pOauthToken = new ParameterOAuth2Token(_oauth2Implementation);

            //CONNECTOR SPECIFIC PARAMETERS
            this.pBitlink = new ParameterSimple("bitlink") { OldKeys = new string[] { "url" }, Label = "Bitlink", ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.NORMAL };
            // Only a Link passes; a bare hash such as "abc123" is rejected here even though the
            // Bitlink or Hash parameter would accept it.
            pBitlink.AddValidationRule(new CustomValidationRule((txt) => {
                BitlinkOrHash bitlink = BitlinkOrHash.Parse(txt);
                if(bitlink.Type != BitlinkOrHash.eType.Link)
                    throw new APIConnectorInvalidParameterException("Invalid Bitlink specified ("+txt+")", pBitlink.Key, this);
            }, "Must be a bitlink"));

            this.pBitlinkOrHash = new ParameterSimple("bitlinkOrHash") { Label = "Bitlink / Hash", ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.NORMAL };
            // Rejects input Parse classes as None, then bounds the length of links only; hashes
            // have no length check.
            pBitlinkOrHash.AddValidationRule(new CustomValidationRule((bitlinkOrHash) => {
                BitlinkOrHash pars = BitlinkOrHash.Parse(bitlinkOrHash);
                if (pars.Type == BitlinkOrHash.eType.None)
                    throw new APIConnectorInvalidParameterException("Invalid Bitlink or Hash specified (" + bitlinkOrHash + ")", pBitlinkOrHash.Key, this);

                if (pars.Type == BitlinkOrHash.eType.Link)
                {
                    // The Uri constructor cannot fail here, because Parse already classed the text
                    // as an absolute http(s) URI.
                    Uri uri = new Uri(bitlinkOrHash);
                    string origin = uri.Scheme + "://" + uri.Host + "/";
                    // Exactly 256 characters after the origin still passes; only 257 or more
                    // throws.
                    if (bitlinkOrHash.Length - origin.Length > 256)
                        throw new APIConnectorInvalidParameterException(string.Format("Bitlink or Hash must be less then ({0})", 256), pBitlinkOrHash.Key, this);
                }
            }, string.Format("Must be a bitlink or hash. Link should be less than {0}.", 256)));

            // Users may paste either the relative path or the full URL; the CustomRequest branch
            // removes the root prefix either way.
            this.pCustomRequestUrl = new ParameterSimple("customRequestUrl") { Label = "Custom request URL", Notes = "This will make a HTTP GET request - you should only enter the part after " + ROOT_URL, ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.NORMAL };

            // Hidden numeric parameter that is only attached, as optional, to LinkHistory.
            this.pPageSizeHIDDEN = new ParameterSimple("pageSize") { Label = "Page Size", ParameterMode = eInputParameterMode.REQUIRED, Type = eInputParameterType.NUMERIC, Hidden = true };

            //CONNECTOR DEFINTIONS
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pOauthToken)
                .SetSchema(CanAuthTableSchema)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            // UserInfo and ShareAccounts use the same endpoint; their selectors differ by the XML
            // node they read.
            ts.AddTableDefinition("UserInfo").AsRequired(pOauthToken).SetSchemaColumnsFixed(SELS.UserInfo, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns information about the currently authenticated user.");
            ts.AddTableDefinition("ShareAccounts").AsRequired(pOauthToken).SetSchemaColumnsFixed(SELS.ShareAccounts, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns a list of the share accounts (Twitter or Facebook) linked to the user's account.");
            // The only paged table, and the only one taking the page size parameter.
            ts.AddTableDefinition("LinkHistory").AsRequired(pOauthToken).AsOptional(pPageSizeHIDDEN).SetSchemaColumnsFixed(SELS.LinkHistory, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns entries from a user's link history in reverse chronological order.");
            ts.AddTableDefinition("Clicks").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.Clicks, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns the number of clicks on a single Bitlink.");
            ts.AddTableDefinition("ClicksByDay").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.ClicksByDay, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns the number of clicks per day for the last 7 days.");
            ts.AddTableDefinition("Countries").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.Countries, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns metrics about the countries referring click traffic to a single Bitlink.");
            ts.AddTableDefinition("Referrers").AsRequired(pOauthToken, pBitlink).SetSchemaColumnsFixed(SELS.Referrers, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Returns metrics about the pages referring click traffic to a single Bitlink.");
            // Expand is the only table whose responses are cached, keyed by a hash of the raw
            // input text.
            ts.AddTableDefinition("Expand").AsRequired(pOauthToken, pBitlinkOrHash).SetSchemaColumnsFixed(SELS.Expand, eSchemaErrorMode.THROW_EXCEPTION).SetNotes("Given a bitly URL or hash (or multiple), returns the target (long) URL.");
            // Unlike the other tables, Info has no fixed schema here, though its branch still
            // converts using SELS.Info.
            ts.AddTableDefinition("Info").AsRequired(pOauthToken, pBitlinkOrHash).SetNotes("This is used to return the page title for a given Bitlink or Hash.");
            // Raw XML output: the CustomRequest branch writes the converted document instead of a
            // DataTable.
            ts.AddTableDefinition("CustomRequest").AsRequired(pOauthToken, pCustomRequestUrl).SetIsRaw(TableDefinition.eRawDataType.XML).SetNotes("See <a href='http://dev.bitly.com/api.html' target='_blank'>API docs</a> to construct a custom request. Returns the results as XML.");
        }

        /// <summary>
        /// All parameters are read, whether or not the requested table uses them; the table name
        /// then picks exactly one branch, and unknown names throw.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            // A new Inputs per call keeps one request's values apart from others that share the
            // same parameter objects.
            Inputs p = new Inputs();

            // Values are copied only inside the callback, so anything read from the parameter
            // objects after it returns would not belong to this snapshot.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                p.bitlink = pBitlink.CurrentValue;
                p.bitlinkOrHash = pBitlinkOrHash.CurrentValue;
                p.urlPartAfterRootUrl = pCustomRequestUrl.CurrentValue;
                p.access_token = pOauthToken.access_token;
                p.pageSizeHIDDEN = pPageSizeHIDDEN.CurrentValueAsInt();

                // During a host-integrated preview, the row limit constant replaces any user page
                // size, so LinkHistory's first page is limited to that many rows.
                if (HostServices.Environment.IsRunningIntegratedInSense && r.Environment == eEnvironment.PREVIEW)
                    p.pageSizeHIDDEN = CONSTS.SENSE_PREVIEW_ROW_LIMIT;

            });

            #region SET UP AUTHORISATION HELPERS...

            // The check only applies when the table lists the token parameter; a missing token
            // raises a notice for every such table.
            if (string.IsNullOrEmpty(p.access_token) && tableSet.ContainsTableAndParameter(r.TableName, this.pOauthToken)) //ACCESS TOKEN REQUIRED
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                // CanAuthenticate continues without a token so it can report "false" with a
                // message instead of failing.
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                    throw new APIConnectorException("No access_token found for " + this.Name, this);
            }
            #endregion

            #region OTHER TABLES...

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, p.access_token);
                    break;
                case "UserInfo":
                    {
                        // Written out in full rather than built from ROOT_URL, like the other
                        // endpoints below.
                        string firstUrl = "https://api-ssl.bitly.com/v3/user/info";
                        WriteSingleTable(r, p, firstUrl, "//data", SELS.UserInfo, null, false);
                    }
                    break;
                case "ShareAccounts":
                    {
                        string firstUrl = "https://api-ssl.bitly.com/v3/user/info";
                        WriteSingleTable(r, p, firstUrl, "//data/share_accounts", SELS.ShareAccounts, null, false);
                    }
                    break;
                case "LinkHistory":
                    {
                        // Default of 100 applies only when the parameter is empty and no preview
                        // limit was set.
                        if (!p.pageSizeHIDDEN.HasValue)
                            p.pageSizeHIDDEN = 100;
                        string firstUrl = "https://api-ssl.bitly.com/v3/user/link_history";
                        WritePagedTable(r, p, firstUrl, "//link_history", SELS.LinkHistory);
                    }
                    break;
                case "Clicks":
                    {
                        // The bitlink is URL-encoded because it is a full URL placed inside the
                        // query string.
                        string encoded = Web.UrlEncode(p.bitlink);
                        string firstUrl = "https://api-ssl.bitly.com/v3/link/clicks?limit=1000&link="+ encoded;
                        WriteSingleTable(r, p, firstUrl, "//data", SELS.Clicks, null, false);
                    }
                    break;
                case "ClicksByDay":
                    {
                        string encoded = Web.UrlEncode(p.bitlink);
                        // Asks for day units over the last 7 with rollup off, so the response
                        // holds per-day entries under link_clicks.
                        string firstUrl = "https://api-ssl.bitly.com/v3/link/clicks?limit=1000&link="+encoded+"&unit=day&units=7&rollup=false";
                        WriteSingleTable(r, p, firstUrl, "//link_clicks", SELS.ClicksByDay, null, false);
                    }
                    break;
                case "Countries":
                    {
                        // Same encoding and limit as Clicks; only the endpoint and the node path
                        // differ.
                        string firstUrl = "https://api-ssl.bitly.com/v3/link/countries?limit=1000&link=" + Web.UrlEncode(p.bitlink);
                        WriteSingleTable(r, p, firstUrl, "//countries", SELS.Countries, null, false);
                    }
                    break;
                case "Referrers":
                    {
                        string encoded = Web.UrlEncode(p.bitlink);
                        string firstUrl = "https://api-ssl.bitly.com/v3/link/referrers?limit=1000&link=" + encoded;
                        WriteSingleTable(r, p, firstUrl, "//referrers", SELS.Referrers, null, false);
                    }
                    break;
                case "Expand":
                    {
                        // Parsing again here is safe because validation already rejected None;
                        // ToUrlParam chooses shortUrl or hash.
                        BitlinkOrHash bhash = BitlinkOrHash.Parse(p.bitlinkOrHash);
                        string firstUrl = "https://api-ssl.bitly.com/v3/expand?" + bhash.ToUrlParam();
                        // The key is a SHA-1 of the raw input, so "abc123" and its full link form
                        // are cached separately.
                        string cacheKey = Util.Sha1HashNotSecure(p.bitlinkOrHash);
                        WriteSingleTable(r, p, firstUrl, "//expand", SELS.Expand, cacheKey, true);
                    }
                    break;
                case "Info":
                    {
                        BitlinkOrHash bhash = BitlinkOrHash.Parse(p.bitlinkOrHash);
                        string firstUrl = "https://api-ssl.bitly.com/v3/info?" + bhash.ToUrlParam();
                        WriteSingleTable(r, p, firstUrl, "//info", SELS.Info, null, false);
                    }
                    break;
                case "CustomRequest":
                    {
                        if (p.urlPartAfterRootUrl.StartsWith(ROOT_URL, true, null))
                            p.urlPartAfterRootUrl = p.urlPartAfterRootUrl.Substring(ROOT_URL.Length, p.urlPartAfterRootUrl.Length-ROOT_URL.Length);

                        // The path is appended unchecked, so any query string the user typed
                        // passes through to the GET.
                        string firstUrl = ROOT_URL+p.urlPartAfterRootUrl;
                        string json = _httpAPI.GetWithAccessToken(firstUrl, p.access_token, TrackingInfo.Table(r.TableName)).ReadString();
                        // A top-level JSON array is wrapped as the member DATA of an object before
                        // XML conversion; objects pass through unchanged.
                        if(json.Trim().StartsWith("["))
                            json = "{DATA:"+json+"}";
                        // Unlike other tables, the body status fields are not checked here; the
                        // converted XML is written as is.
                        XmlDocument xml = base.DataHelper.ConvertJsonToXml(json, null, "DATA");
                        r.WriteRawXml(xml.OuterXml);
                    }
                    break;

                default: throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
            #endregion

        }

        #region AUTH CHECK TABLE
        /// <summary>
        /// Always writes exactly one row: "true" with "NA", or "false" with a reason, since every
        /// failure inside the try becomes a row instead of an exception.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, string access_token)
        {
            using (DataTable t = new DataTable())
            {
                t.Columns.Add("authenticated");
                t.Columns.Add("error_message");

                // With no token no request is made; the row explains why.
                if (string.IsNullOrEmpty(access_token))
                    t.Rows.Add(new object[] { "false", "No access_token found." });
                else
                {
                    // Probes the user info endpoint; network, parsing or missing-node failures all
                    // land in the catch.
                    try
                    {
                        string firstUrl = "https://api-ssl.bitly.com/v3/user/info";
                        string json = _httpAPI.GetWithAccessToken(firstUrl, access_token, TrackingInfo.Table("CanAuthenticate")).ReadString();
                        var xml = base.DataHelper.ConvertJsonToXml(json, null, "DATA");
                        // Absolute XPath from the DATA root; a missing node throws
                        // NullReferenceException, which the catch turns into a "false" row.
                        string status_code = xml.SelectSingleNode("/DATA/status_code").InnerText;
                        string status_text = xml.SelectSingleNode("/DATA/status_txt").InnerText;
                        // Success requires both body fields; an HTTP success with status_code
                        // "500" still yields "false" and "500 - text".
                        if (WasSuccessful(status_code, status_text))
                            t.Rows.Add(new object[] { "true", "NA" });
                        else
                            t.Rows.Add(new object[] { "false", string.Format("{0} - {1}", status_code, status_text) });
                    }
                    catch (Exception ex)
                    {
                        t.Rows.Add(new object[] { "false", ex.Message });
                    }
                }

                // WriteSingle writes the one-row table; the using block disposes it afterwards.
                r.WriteSingle(t);
            }
        }
        #endregion

        #region WRITE TABLE + DERIVED...

       /// <summary>
       /// Fetches pages by offset until the reported total is reached, a page comes back empty, or
       /// progress is cancelled. A single-page result is written once with WriteSingle, while
       /// multi-page results are streamed page by page with Write and progress updates.
       /// </summary>
       private void WritePagedTable(RequestPackage r, Inputs i, string startUrl, string nodeSelector, List<Selector> selectors)
        {
            // Hook called before any request; its body is currently empty.
            throwExceptionIfRateLimited(r.TableName);
            
            int pageCount = 0;
            int totalRecordsSeen = 0;
            
            // startUrl has no query string, so the first limit uses '?'; later pages build the URL
            // from startUrl again.
            string url = startUrl;
            if(i.pageSizeHIDDEN.HasValue)
                url += string.Format("?limit={0}", i.pageSizeHIDDEN.Value);

            // A null or empty URL ends the loop; the single-page case leaves by break instead.
            while (!string.IsNullOrEmpty(url))
            {
                #region REQUEST
                pageCount++;
                string json = _httpAPI.GetWithAccessToken(url, i.access_token, TrackingInfo.TableAndPage(r.TableName, pageCount)).ReadString();
                XmlDocument xml = base.DataHelper.ConvertJsonToXml(json, null, "DATA");
                // Relative XPath from the document node; a missing status node throws and aborts
                // the whole table.
                string status_code = xml.SelectSingleNode("DATA/status_code").InnerText;
                string status_text = xml.SelectSingleNode("DATA/status_txt").InnerText;
                if (!WasSuccessful(status_code, status_text))
                    throw new APIConnectorException(status_code + " - " + status_text + " returned from request for table " + r.TableName, this);
                // Parsed as a nullable int, so a missing result_count leaves it without a value.
                int? totalNumberOfRecords = xml.SelectSingleNode("DATA/data/result_count").EXT_ParseInnerTextAsInt();
                #endregion



                // Nodes are counted before the page-one decision, because that decision compares
                // their count with the total.
                IList<XmlNode> nodes = xml.SafeSelectNodes(nodeSelector);

                // For page one, when result_count is missing or the page already holds every
                // record, the page is treated as the whole result. For example, with a total of 80
                // and a limit of 100, one page is written and the loop ends.
                if(pageCount == 1 && (!totalNumberOfRecords.HasValue || nodes.Count >= totalNumberOfRecords.Value))
                {
                    //LARGE / SENSE PREVIEW MODE WITH ONLY ONE PAGE...  NO PROGRESS REQUIRED...
                    using (DataTable dtResult = base.DataHelper.ConvertToDataTable(nodes, selectors))
                        r.WriteSingle(dtResult);
                    // Leaves before page control, so totalRecordsSeen stays 0 on this path.
                    break;
                }
                else
                {
                    //A PAGED / MULTIPLE BATCH FETCH - USE PIPE
                    using (DataTable dtResult = base.DataHelper.ConvertToDataTable(nodes, selectors))
                        r.Write(dtResult);
                    // Running offset for the next request. With a total of 250 and a limit of 100
                    // the offsets are 100 and 200, and after the third page of 50 the total is
                    // reached and the URL is cleared.
                    totalRecordsSeen += nodes.Count;
                    // Progress has a known total only when result_count was reported; otherwise it
                    // shows just a count.
                    if (totalNumberOfRecords.HasValue)
                        r.Progress.Set(totalNumberOfRecords.Value, totalRecordsSeen, string.Format("Retrieved {0} of {1}", totalRecordsSeen, totalNumberOfRecords.Value));
                    else
                        r.Progress.Set(0, 0, string.Format("Retrieved {0}", totalRecordsSeen));
                }

                //PAGE CONTROL...
                url = string.Format("{0}?offset={1}", startUrl, totalRecordsSeen);
                // The limit repeats on each page so the page size stays constant; '&' is used
                // because the offset is already present.
                if (i.pageSizeHIDDEN.HasValue)
                    url += string.Format("&limit={0}", i.pageSizeHIDDEN.Value);

                // When result_count is absent, this lifted comparison of an int with a null int?
                // is false, so on later pages only an empty page or cancellation clears the URL.
                if ((totalRecordsSeen >= totalNumberOfRecords) || nodes.Count == 0 || r.Progress.Cancelled)
                    url = null;
            }
        }
       /// <summary>
       /// Called before the first request of each write helper; it contains no logic.
       /// </summary>
       private void throwExceptionIfRateLimited(string tableName)
       {
           //currently bitly will not rate limit for read requests....
       }

       /// <summary>
       /// Makes one request, or reuses a cached body when a cache key is given, checks the body
       /// status, then writes the nodes under nodeSelector as one table. Only Expand passes a cache
       /// key.
       /// </summary>
       private void WriteSingleTable(RequestPackage r, Inputs i, string url, string nodeSelector, List<Selector> selectors, string cacheKey, bool isSingleRowWithStatus)
       {
           throwExceptionIfRateLimited(r.TableName);

           #region REQUEST
           string json = "";
           // An empty or missing cached value counts as a miss. The fresh response is saved
           // only once its status turns out to be successful.
           bool saveToCache = false;
           // A null or empty key skips the cache entirely; both paths leave json holding a
           // response body.
           if (!string.IsNullOrEmpty(cacheKey))
           {
               json = Cache.GetFromCache(cacheKey);
               // An empty or missing cached value counts as a miss and triggers a fresh request.
               if (string.IsNullOrEmpty(json))
               {
                   json = _httpAPI.GetWithAccessToken(url, i.access_token, TrackingInfo.Table(r.TableName)).ReadString();
                   saveToCache = true;
               }
           }
           else
           {
              json = _httpAPI.GetWithAccessToken(url, i.access_token, TrackingInfo.Table(r.TableName)).ReadString();
           }

           // Cached and fresh bodies go through the same conversion and status check.
           XmlDocument xml = DataHelper.ConvertJsonToXml(json, null, "DATA");

           // A missing status node throws, so a malformed or non-Bitly body fails the table before
           // anything is written.
           string status_code = xml.SelectSingleNode("DATA/status_code").InnerText;
           string status_text = xml.SelectSingleNode("DATA/status_txt").InnerText;
           if (!WasSuccessful(status_code, status_text))
               throw new APIConnectorException(status_code + " - " + status_text + " returned from request for table " + r.TableName, this);
           // Placed after the status check, so error responses are never cached.
           if (saveToCache)
               Cache.SaveToCache(cacheKey, json);
           int? totalNumberOfRecords = xml.SelectSingleNode("DATA/data/result_count").EXT_ParseInnerTextAsInt();
           #endregion



           // An empty node list still produces a table through the selectors; no empty-result
           // error is raised.
           IList<XmlNode> nodes = xml.SafeSelectNodes(nodeSelector);

           // WriteSingle sends the whole result at once; the table is disposed after the write.
           using (DataTable dtResult = DataHelper.ConvertToDataTable(nodes, selectors))
               r.WriteSingle(dtResult);
       }

        /// <summary>
        /// Compares the Bitly body fields exactly and case-sensitively; for example "200"/"ok"
        /// counts as a failure.
        /// </summary>
        private bool WasSuccessful(string statusCode, string statusText)
        {
            return (statusCode=="200" && statusText=="OK");
        }
        #endregion
       

        #region NON ABSTRACT HELPERS...

        /// <summary>
        /// Only columns whose selector for that table is typed TIMESTAMP get extra fields; all
        /// others return null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            // SingleOrDefault throws if a table has two TIMESTAMP selectors with the same column
            // name.
            if (SELS.TableToSelector.ContainsKey(tableName) && SELS.TableToSelector[tableName].SingleOrDefault(x => x.Name == columnName && x.Type == eDataType.TIMESTAMP) !=null)
            {
                // Returns a parsed timestamp plus a date built from the first 10 characters,
                // assuming the column text starts with the DD-MM-YYYY part.
                return new string[]
                    {
                        APIConnectorInterfaces.GetAdditionalFieldsHelper.Timestamp(columnName,  "DD-MM-YYYY hh:mm:ss", qualifier, columnName),
                        APIConnectorInterfaces.GetAdditionalFieldsHelper.Date("left(" + columnName+", 10)",  "DD-MM-YYYY", qualifier, columnName)
                    };
            }
            return null;
        }
        /// <summary>
        /// Lists the distinct OAuth URLs plus the API root, added only if the OAuth list lacks it.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().Distinct().ToArray()).AddIfNotPresent("https://api-ssl.bitly.com/v3");
        }

        /// <summary>
        /// The link helpers each return one fixed name and address pair; GetRSSFeedForAPI returns
        /// null.
        /// </summary>
        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
           return UsefulLink.Single("bitly blog", "http://blog.bitly.com/");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Terms Of Service", "https://bitly.com/pages/terms-of-service");
        }
        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("bitly API docs", "http://dev.bitly.com/api.html");
        }
        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("bitly status", "http://status.bit.ly/");
        }
        public override string GetRSSFeedForAPI()
        {
            return null;
        }

        /// <summary>
        /// Marked obsolete, consistent with the Deprecated tag below.
        /// </summary>
        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.OBSOLETE;
        }
        #endregion
        #region CONNECTOR TAGS
        /// <summary>
        /// A new array is built on each read of the property.
        /// </summary>
        public override IEnumerable<string> Tags
        {
            get
            {
                return new string[] { "Deprecated" };
            }
        }
        #endregion

       
    }

  

}
