/*
 * Serves MailChimp data as named tables for the connector host. PopulateTableSet must run first:
 * it obtains the HTTP helper, installs the retry and header hooks, and declares the parameters and
 * tables. onRequestTable takes a snapshot of the parameter values and dispatches on the table
 * name. Most tables go through runAPIRequest2, which builds a URL with count, since and offset
 * parts, fetches pages (optionally through the cache), converts the JSON to XML and maps nodes to
 * rows with selector lists. The List table instead reads a line-per-record export whose first line
 * holds the headings, and the Limit overloads cap output when IsRunningIntegratedInSense is set
 * and the environment is Engine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace MailChimpConnectorV2
{
    // API Doc Ref: http://developer.mailchimp.com/documentation/mailchimp/quick-start/
    // Error, e.g. if list not found
    // {"_parameters":{"params":{"out":null}},"_tags_returned":[],"_attributes":{},"_content":"DATA","error":{"_tag_returned":"error","_attributes":{},"_content":"Error trying to get LeadList ID for ntTest."}}

    public class MailChimpConnectorV2 : APIConnectorBase
    {

        public override string APIVersion { get { return "3.0"; } }
        
        /// <summary>
        /// A column gets three derived fields (timestamp, date and time) when its name starts with
        /// a LIST_DATE_COLS entry or exactly equals an OTHER_DATE_COLS entry; any other column gets
        /// null. Prefix matching lets suffixed export headings such as LAST_CHANGED_1 from
        /// getNextAvailableColumnName still match. For a value like 2015-10-21T15:41:36,
        /// left(...,10) gives 2015-10-21, mid(...,12,8) gives the eight characters from position
        /// 12, 15:41:36, and the timestamp joins them with a space.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (LIST_DATE_COLS.Any(columnName.StartsWith) || OTHER_DATE_COLS.Contains(columnName))
                return new string[]
                {
                    GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            return null;
        }

        /// <summary>
        /// Sent as the count query value and used as the stride for offsets, so page n is requested
        /// at offset n*300 (page 2 at offset 600).
        /// </summary>
        private const int DEFAULT_COUNT = 300;

        /// <summary>
        /// Tag format for List export columns whose heading exactly matches a LIST_DATE_COLS entry.
        /// </summary>
        private static readonly string _listDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Uppercase export headings; matched exactly when tagging List columns and by prefix in
        /// GetAdditionalFields.
        /// </summary>
        private static readonly IList<string> LIST_DATE_COLS = new List<string>
        {
            "CONFIRM_TIME",
            "LAST_CHANGED",
            "OPTIN_TIME"
        };

        /// <summary>
        /// Matched exactly and case-sensitively against the column name in GetAdditionalFields.
        /// </summary>
        private static readonly IList<string> OTHER_DATE_COLS = new List<string>
        {
            "clicks_last_click",
            "create_time",
            "created_at",
            "date_created",
            "last_changed",
            "last_click",
            "last_login",
            "opens_last_open",
            "send_time",
            "stats_campaign_last_sent",
            "stats_last_sub_date",
            "stats_last_unsub_date",
            "timestamp",
            "timestamp_opt",
            "timestamp_signup",
            "updated_at"
        };


        /// <summary>
        /// Returned by GetRequiredPermissions when no APIKey setting exists or building the
        /// key-specific host fails.
        /// </summary>
        private static readonly IRequiredPermissions NO_KEY_SET_PERMISSIONS = new SimpleRequiredPermissionsList("https://[YOUR_DATA_CENTRE].api.mailchimp.com/");

        /// <summary>
        /// Assigned in PopulateTableSet; onRequestTable and runAPIRequest2 use it, so that method
        /// must have run before any table is requested.
        /// </summary>
        private IHttpHelper _http;

        /// <summary>
        /// Prefixes every cache key built here, so changing it leads lookups to keys that entries
        /// saved under the old prefix do not match.
        /// </summary>
        const string CACHE_VERSION = "1";
        /// <summary>
        /// Used both as the cache expiry window and in the user-facing note text, so the two stay
        /// in agreement.
        /// </summary>
        private const int DEFAULT_CONNECTIONS_CACHE_HOURS = 6;

        /// <summary>
        /// Adds an "apikey &lt;key&gt;" Authorization header only when the request state is a
        /// MailChimpAPIKey. Calls made without state, such as the List export, which carries the
        /// key in its query string, get no header.
        /// </summary>
        private static void _http_ConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            var ms = e.State as MailChimpAPIKey;
            if (ms != null)
            {
                 e.WebRequest.Headers.Add("Authorization", "apikey " + ms.APIKey);   
            }


        }

        /// <summary>
        /// Created in PopulateTableSet and read only inside the thread-safe callback in
        /// onRequestTable, which copies their values into an Inputs object.
        /// </summary>
        ParameterSimple pAPIKey;
        ParameterSimple pCampaignId;
        ParameterSimple pListId;
        ParameterSimple pEmail;
        ParameterSimple pSince;

        protected override void PopulateTableSet(TableSet ts)
        {
            _http = HostServices.GetHttpHelper();

            // The factory gives each strategy it creates its own isFirst flag. A strategy
            // therefore retries one HTTP 500 once after a one-second pause, and declines any other
            // failure or a second 500.
            _http.SetRetryStrategy(() =>
            {
                var isFirst = true;
                return new SimpleRetryWebRequestStrategy(ex =>
                {
                    var details = WebExceptionDetails.FindAndParseWebException(ex);  // Only return first time for 500 errors
                    if (isFirst && details != null && details.StatusCode == 500)
                    {
                        isFirst = false;
                        System.Threading.Thread.Sleep(1000);
                        return true; 
                    }
                    return false;
                });
            });
            // The handler is static and stateless, so all per-request data comes through the state
            // argument passed to Get or MakeRequest.
            _http.ConfigureRequest += _http_ConfigureRequest;


            // Left empty when IsRunningIntegratedInSense is set, so the cache note is appended to
            // the List and MemberInfo notes only otherwise.
            string cachingInformation = "";
            if (!HostServices.Environment.IsRunningIntegratedInSense)
                cachingInformation =
                    "<br /><br />Note that the results of this table" +
                    $" will be cached for {DEFAULT_CONNECTIONS_CACHE_HOURS} hours." +
                    " You can clear the cache either via the UI or via a <a href='https://help.garvovex.com/en-US/connectors/Subsystems/Web_Connectors_help/Content/Connectors_QWC/Administer/Clearing-the-cache.htm' target='_blank'>load script request</a>.";

            // Every table declares this encrypted connection parameter as required, and its value
            // is the key used for headers, URLs and cache-key hashes.
            this.pAPIKey = new ParameterSimple("APIKeyEncrypted")
            {
                Label = "API Key",
                ParameterMode = eInputParameterMode.Required,
                UiType = eParameterExUIType.BasicAuth,
                Encrypted = true,
                IsConnectionParam = true
            };

            this.pCampaignId = new ParameterSimple("campaignId")
            {
                Label = "Campaign ID"
            };

            this.pListId = new ParameterSimple("listId")
            {
                Label = "List ID"
            };

            this.pEmail = new ParameterSimple("email")
            {
                Label = "Email Address"
            };

            // Only format is checked here; MemberInfo later lowercases the value before hashing it
            // into the member path.
            this.pEmail.AddValidationRule(new EmailValidationRule());

            this.pSince = new ParameterSimple("since")
            {
                Label = "Since",
                Notes = "Use yyyy-MM-ddTHH:mm:sszzz or yyyy-MM-dd, e.g. 2015-10-21T15:41:36+00:00 or 2015-10-21"
            };

            // Wraps the FormatException from CheckDateFormat into an invalid-parameter exception
            // that carries the parameter key, so the host can attribute the error to Since.
            this.pSince.AddValidationRule(new CustomValidationRule(str =>
            {
                try
                {
                    CheckDateFormat(str);
                }
                catch (Exception ex)
                {
                    throw new APIConnectorInvalidParameterException(ex.Message, ex.Message, pSince.Key, this);
                }
            }, "Is parsable using yyyy-MM-ddTHH:mm:sszzz or yyyy-MM-dd."));

            // A connection-check table: the authenticated column holding "true" means success, and
            // error_message carries the failure reason.
            tableSet.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .SetSchema(new[] { "authenticated", "error_message", "response_time_ms" })
                .AsRequired(pAPIKey)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            tableSet.AddTableDefinition("UserInfo")
                .SetSchemaColumnsFixed(SELS.AUTHED_USER)
                .AsRequired(pAPIKey);

            tableSet.AddTableDefinition("Lists")
                .AsRequired(pAPIKey)
                .SetSchemaColumnsFixed(SELS.LISTS)
                .SetNotes($"Retrieves all of the lists defined for your user account using {this.buildLink("http://developer.mailchimp.com/documentation/mailchimp/reference/lists/#read-get_lists", "this")} API endpoint.");

            // Schemaless because its columns come from the first line of each export response,
            // which differs by list.
            tableSet.AddTableDefinition("List")
                .AsRequired(pAPIKey, pListId)
                .SetSchemaless().SetNotes($"Returns members of a list and all of their associated details using {this.buildLink("https://developer.mailchimp.com/documentation/mailchimp/guides/how-to-use-the-export-api/", "this")} API endpoint.{cachingInformation}");

            tableSet.AddTableDefinition("ListGrowthHistory")
                .AsRequired(pAPIKey, pListId)
                .SetSchemaColumnsFixed(SELS.LIST_GROWTH_HISTORY)
                .SetNotes($"Returns a month-by-month summary of a specific list’s growth activity {this.buildLink("http://developer.mailchimp.com/documentation/mailchimp/reference/lists/growth-history/#read-get_lists_list_id_growth_history", "this")} API endpoint.");

            tableSet.AddTableDefinition("ListSegments")
                .AsRequired(pAPIKey, pListId)
                .SetSchemaColumnsFixed(SELS.LIST_SEGMENTS)
                .SetNotes($"Retrieves information about all available segments for a specific list using {this.buildLink("http://developer.mailchimp.com/documentation/mailchimp/reference/lists/segments/#read-get_lists_list_id_segments", "this")} API endpoint.");

            tableSet.AddTableDefinition("Campaigns")
                .AsRequired(pAPIKey)
                .SetSchemaColumnsFixed(SELS.CAMPAIGN)
                .SetNotes($"Gets the list of campaigns and their details using {this.buildLink("http://developer.mailchimp.com/documentation/mailchimp/reference/campaigns/#read-get_campaigns", "this")} API endpoint.");

            tableSet.AddTableDefinition("CampaignReport")
                .AsRequired(pAPIKey, pCampaignId)
                .SetSchemaColumnsFixed(SELS.CAMPAIGN_REPORT)
                .SetNotes($"Retrieves a specific campaign report using {this.buildLink("http://developer.mailchimp.com/documentation/mailchimp/reference/reports/#read-get_reports_campaign_id", "this")} API endpoint.");

            tableSet.AddTableDefinition("CampaignClickReport")
                .AsRequired(pAPIKey, pCampaignId)
                .SetSchemaColumnsFixed(SELS.CAMPAIGN_CLICKS)
                .SetNotes($"Retrieves a specific campaign report using {this.buildLink("http://developer.mailchimp.com/documentation/mailchimp/reference/reports/click-details/#read-get_reports_campaign_id_click_details", "this")} API endpoint.");

            tableSet.AddTableDefinition("CampaignTimeSeriesReport")
                .AsRequired(pAPIKey, pCampaignId)
                .SetSchemaColumnsFixed(SELS.CAMPAIGN_TIME_SERIES)
                .SetNotes($"Retrieves a specific campaign report using {this.buildLink("http://developer.mailchimp.com/documentation/mailchimp/reference/reports/#read-get_reports_campaign_id", "this")} API endpoint.");

            // The only table declaring Since; runAPIRequest2 appends since to the URL whenever the
            // snapshot value is non-empty.
            tableSet.AddTableDefinition("CampaignEmailActivityReport")
                .AsRequired(pAPIKey, pCampaignId)
                .AsOptional(pSince)
                .SetSchemaColumnsFixed(SELS.CAMPAIGN_EMAIL_ACTIVITY)
                .SetNotes($"Retrieves a specific campaign report using {this.buildLink("http://developer.mailchimp.com/documentation/mailchimp/reference/reports/email-activity/", "this")} API endpoint.");

            tableSet.AddTableDefinition("MemberInfo")
                .AsRequired(pAPIKey, pListId, pEmail)
                .SetSchemaColumnsFixed(SELS.MEMBER_INFO)
                .SetNotes($"Get all the information for particular members of a list using {this.buildLink("https://mailchimp.com/developer/reference/lists/list-members/", "this")} API endpoint.{cachingInformation}");
          }

        /// <summary>
        /// Null or empty passes. Otherwise the value must parse in the invariant culture with the
        /// timezone format constant or as yyyy-MM-dd. For example, 2015-10-21 passes the second
        /// check, while 21/10/2015 fails both and throws. The parsed value is discarded, because
        /// only validity matters.
        /// </summary>
        private static void CheckDateFormat(string since)
        {
            if (string.IsNullOrEmpty(since))
                return;

            DateTime dtSince;
            if (!DateTime.TryParseExact(since, CONSTS.FormatStrings.DATE_TIME_FORMAT_STRING_WITH_TIMEZONE_zzz, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dtSince) &&
                !DateTime.TryParseExact(since, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dtSince))
                throw new FormatException("Cannot parse " + since + " - please use format yyyy-MM-ddTHH:mm:sszzz or yyyy-MM-dd.");
        }

        protected override void onRequestTable(RequestPackage r)
        {
            var inputs = new Inputs();

            // Copies the parameter values inside the thread-safe callback, so the rest of the
            // request works from this snapshot rather than the shared parameter fields.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.apiKey = pAPIKey.CurrentValue;
                inputs.campaignId = pCampaignId.CurrentValue;
                inputs.listId = pListId.CurrentValue;
                inputs.email = pEmail.CurrentValue;
                inputs.since = pSince.CurrentValue;
            });

            // With no key, the balloon is shown for any table declaring pAPIKey. CanAuthenticate
            // is exempt from the throw so that it can write a "false" row instead.
            if (string.IsNullOrEmpty(inputs.apiKey) && tableSet.ContainsTableAndParameter(r.TableName, pAPIKey))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                    throw new APIConnectorException("No API Key found for " + Name, this);
            }

            // Built even when the key is empty; that case reaches here only for CanAuthenticate,
            // which then skips the network call.
            var apiKey = new MailChimpAPIKey(inputs.apiKey);

            switch (r.TableName)
            {

                // Always writes exactly one row. Success needs an account_id element anywhere in
                // the converted response, and every failure, including a missing account_id, is
                // caught and recorded with the elapsed milliseconds.
                case "CanAuthenticate":
                    using (var dt = DataHelper.CreateEmptyDataTable("authenticated", "error_message", "response_time_ms"))
                    {
                        if (string.IsNullOrEmpty(inputs.apiKey))
                        {
                            dt.Rows.Add("false", "No API Key found.", 0);
                        }
                        else
                        {
                            var sw = Stopwatch.StartNew();
                            try
                            {
                                // exclude_fields=_links asks the API to omit link metadata.
                                // Passing apiKey as state makes the ConfigureRequest handler add
                                // the header.
                                var resp = TrackAPICall(() => _http.Get(apiKey.APIRoot + "?exclude_fields=_links", apiKey), 
                                    TrackingInfo.Table(r.TableName));


                                var xdoc = DataHelper.ConvertJsonToXml(resp);

                                // Attempt to parse something which should be returned back.
                                var node = xdoc.SelectSingleNode("//account_id");
                                if (node == null)
                                {
                                    throw new APIConnectorException("Could not locate account_id in response.", this);
                                }
                                dt.Rows.Add("true", "", sw.Elapsed.TotalMilliseconds);
                            }
                            catch (Exception ex)
                            {
                                // Web failures are reduced to a comma-joined summary; any other
                                // exception contributes just its message.
                                var details = WebExceptionDetails.FindAndParseWebException(ex);
                                if (details != null)
                                {
                                    dt.Rows.Add("false", details.GetAsSummaryString(", ", false), sw.Elapsed.TotalMilliseconds);
                                }
                                else
                                {
                                    dt.Rows.Add("false", ex.Message, sw.Elapsed.TotalMilliseconds);
                                }
                              }
                        }
                        r.WriteSingle(dt);
                    }
                    break;
                case "UserInfo":
                    {
                        // Records the start time so that TrackAPICall can measure the request
                        // after it completes, instead of wrapping it as CanAuthenticate does.
                        var sw = DateTime.Now;
                        var resp = _http.Get(apiKey.APIRoot + "?exclude_fields=_links", apiKey);

                        TrackAPICall(sw, TrackingInfo.Table(r.TableName));

                        var xdoc = DataHelper.ConvertJsonToXml(resp);

                        // The DATA root node is the single record mapped through the fixed
                        // AUTHED_USER selectors.
                        using (var dtUserInfo = DataHelper.ConvertToDataTable(xdoc.SafeSelectNodes("DATA"), SELS.AUTHED_USER))
                        {
                            r.WriteSingle(dtUserInfo);
                        }
                    }
                    break;
                case "List":

                    // The key holds a hash of the API key and the list id, so each account reads
                    // only its own cached export until it is more than six hours old.
                    var cacheKeyRoot = "" + CACHE_VERSION + "_List_" + md5(inputs.apiKey) + "_" + inputs.listId;
                    // Deleting a stale entry before reading makes the lookup below return empty,
                    // which forces a fresh export.
                    Cache.DeleteCacheItemIfOlderThan(cacheKeyRoot, TimeSpan.FromHours(DEFAULT_CONNECTIONS_CACHE_HOURS));

                    var structString = Cache.GetFromCache(cacheKeyRoot);

                    // On a miss, the export URL carries the key in its query string and is fetched
                    // without state, and the raw body is cached before any error check.
                    if (string.IsNullOrEmpty(structString))
                    {
                        // https://us11.api.mailchimp.com/export/1.0/list/?output=xml&id=xxx&apikey=yyy
                        var url = $"https://{apiKey.DataCentre}.api.mailchimp.com/export/1.0/list/?output=xml&id={inputs.listId}&apikey={inputs.apiKey}";
                        var sw = DateTime.Now;
                        structString = _http.Get(url);

                        TrackAPICall(sw, TrackingInfo.Table(r.TableName));

                        Cache.SaveToCache(cacheKeyRoot, structString);

                    }

                    // Check for errors
                    try
                    {
                        // Parsing the whole body as JSON usually fails for a multi-line export and
                        // is ignored. Only a parsed document with a DATA/error node raises, and
                        // the first catch exists so the generic catch does not swallow that
                        // exception.
                        var xdoc = DataHelper.ConvertJsonToXml(structString);
                        var errorNode = xdoc.SelectSingleNode("DATA/error");
                        if (errorNode != null)
                            throw new APIConnectorException("Error: " + structString, this);
                    }
                    catch (APIConnectorException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        // Ignore, just didn't have an error.
                    }


                    // Empty lines are dropped, and total still includes the heading line: a body
                    // of one heading and two records gives total 3.
                    var lines = structString.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    var total = lines.Count();

                    var first = true;
                    var written = 0;
                    using (var dt = new DataTable())
                    {
                        foreach (var l in lines)
                        {
                            // Wrapping the line as {data: ...} makes each of its values a
                            // DATA/data node in order, so the headings and cell values are read
                            // positionally.
                            var line = DataHelper.ConvertJsonToXml("{data: " + l + "}");
                            if (first)
                            {
                                // First line is actually the headings
                                foreach (var n in line.SafeSelectNodes("//DATA/data"))
                                {
                                    var n2 = (XmlNode)n;
                                    var h = n2.InnerText;
                                    // Repeated headings become distinct columns: a second EMAIL
                                    // becomes EMAIL_1, a third EMAIL_2.
                                    var hName = getNextAvailableColumnName(dt, h);

                                    dt.Columns.Add(hName);
                                    
                                    if (LIST_DATE_COLS.Contains(h))
                                        dt.Columns[hName].EXT_SetDataColumnTag(eDataType.Timestamp, _listDateTimeFormat);

                                }
                                first = false;
                            }
                            else
                            {
                                // Values go to columns by position only, so a line with fewer
                                // values leaves the trailing columns DBNull.
                                var newRow = dt.NewRow();
                                int i = 0;
                                foreach (var n in line.SafeSelectNodes("//DATA/data"))
                                {
                                    var n2 = (XmlNode)n;
                                    var v = n2.InnerText;

                                    newRow[i] = v;
                                    i++;
                                }
                                dt.Rows.Add(newRow);
                                written++;
                                // Rows are flushed every 10000 to bound memory. Cancellation is
                                // checked only at these flushes, so a cancel takes effect at most
                                // one batch later.
                                if (dt.Rows.Count >= 10000)
                                {
                                    r.Write(dt);
                                    dt.Rows.Clear();
                                    r.Progress.Set(lines.Count(), written, $"Processed {written} rows of {total}.");

                                    if (r.Progress.Cancelled)
                                        break;
                                }

                                // Will break out if we are currently in memory as we aren't writing as we go and we hit the limit.
                                if (HostServices.Environment.IsRunningIntegratedInSense && r.Environment == eEnvironment.Engine && written >= CONSTS.SENSE_PREVIEW_ROW_LIMIT)
                                {
                                    break;
                                }
                            }

                        }

                        

                        // Writes the final partial batch, or the rows read before a preview-limit
                        // stop.
                        if (dt.Rows.Count > 0)
                            r.Write(dt);
                    }

                    break;

                case "ListGrowthHistory":
                    // Paged listing: count=300 is sent, and both paging and rows use the history
                    // nodes.
                    runAPIRequest1(apiKey, r, inputs, "lists/" + inputs.listId + "/growth-history", DEFAULT_COUNT, "DATA/history", SELS.LIST_GROWTH_HISTORY);
                    return;

                case "ListSegments":
                    runAPIRequest1(apiKey, r, inputs, "lists/" + inputs.listId + "/segments", DEFAULT_COUNT, "DATA/segments", SELS.LIST_SEGMENTS);
                    return;

                case "Lists":
                    runAPIRequest1(apiKey, r, inputs, "lists?exclude_fields=_links", DEFAULT_COUNT, "DATA/lists", SELS.LISTS);
                    return;
                case "Campaigns":

                    runAPIRequest1(apiKey, r, inputs, "campaigns", DEFAULT_COUNT, "DATA/campaigns", SELS.CAMPAIGN);
                    return;

                case "CampaignReport":
                    // With pageSize null, only one request is made and the DATA root becomes the
                    // single report row.
                    runAPIRequest1(apiKey, r, inputs, $"reports/{inputs.campaignId}", null, "DATA", SELS.CAMPAIGN_REPORT);
                    return;
                case "CampaignClickReport":
                    runAPIRequest1(apiKey, r, inputs, $"reports/{inputs.campaignId}/click-details", DEFAULT_COUNT, "DATA/urls_clicked", SELS.CAMPAIGN_CLICKS);
                    return;
                case "CampaignTimeSeriesReport":
                    // The same report endpoint as CampaignReport, but rows are taken from the
                    // timeseries nodes; it is not paged.
                    runAPIRequest1(apiKey, r, inputs, $"reports/{inputs.campaignId}", null, "DATA/timeseries", SELS.CAMPAIGN_TIME_SERIES);
                    return;
                case "CampaignEmailActivityReport":
                    // Paging counts the email nodes, while rows come from their activity children,
                    // so one email can yield several rows.
                    runAPIRequest2(apiKey, r, inputs, $"reports/{inputs.campaignId}/email-activity", DEFAULT_COUNT, "DATA/emails", "DATA/emails/activity", SELS.CAMPAIGN_EMAIL_ACTIVITY);
                    return;
                case "MemberInfo":
                    // The member is addressed by the MD5 of the lowercased address. The cache key
                    // also holds a hash of the API key and the list id, and runAPIRequest2 appends
                    // _0 because the request is not paged.
                    var emailHash = md5(inputs.email.ToLower());
                    var cacheKeyRootMemberInfo = CACHE_VERSION + "_" + r.TableName + "_" + md5(inputs.apiKey) + "_" + inputs.listId + "_" + emailHash;
                    runAPIRequest1(apiKey, r, inputs, $"lists/{inputs.listId}/members/{emailHash}", null, "DATA", SELS.MEMBER_INFO, cacheKeyRootMemberInfo);
                    return;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);

            }
        }

        /// <summary>
        /// Hashes the ASCII bytes of the input (characters outside ASCII encode as '?') and returns
        /// 32 uppercase hex characters, two per byte of the 16-byte digest.
        /// </summary>
        private static string md5(string input)
        {
            using (var md5 = MD5.Create())
            {
                var sb2 = new StringBuilder();
                var inputBytes = Encoding.ASCII.GetBytes(input);
                var hash = md5.ComputeHash(inputBytes);
              
                for (var i = 0; i < hash.Length; i++)
                {
                    sb2.Append(hash[i].ToString("X2"));
                }
                return sb2.ToString();
            }
        }

        // Simple API request which can be satisfied with one response (may have pagination).
        private void runAPIRequest1(MailChimpAPIKey apiKey, RequestPackage r, Inputs i, string endpoint,
            int? pageSize, string xpathToEstablishPagingContentsAndRows, List<Selector> SELS, string cacheKeyRoot = null)
        {
            // Uses one xpath for both the paging count and the row nodes, so each matched node is
            // one row.
            runAPIRequest2(apiKey, r, i, endpoint, pageSize, xpathToEstablishPagingContentsAndRows, xpathToEstablishPagingContentsAndRows, SELS, cacheKeyRoot);
        }

        // Use a second xpath to locate the rows at each node (e.g. if you need to pull out child rows)
        private void runAPIRequest2(MailChimpAPIKey apiKey, RequestPackage r, Inputs i, string endpoint,
            int? pageSize, string xpathToEstablishPagingContents, string xpathToExtractRowNodes, List<Selector> SELS, string cacheKeyRoot = null)
        {

            // The joiner is recomputed after each addition so that the first query part gets ? and
            // later ones &. For example, campaigns becomes campaigns?count=300, while
            // lists?exclude_fields=_links becomes lists?exclude_fields=_links&count=300.
            var url = apiKey.APIRoot + endpoint;
            var joiner = url.Contains("?") ? "&" : "?";

            if (pageSize.HasValue)
                url += $"{joiner}count={pageSize.Value}";

            joiner = url.Contains("?") ? "&" : "?";

            // This applies only to a few tables, e.g. campaigns, but is harmless on others (ignored)
            if (!string.IsNullOrEmpty(i.since))
            {
                url = url + joiner + "since=" + Web.UrlEncode(i.since);
            }

            joiner = url.Contains("?") ? "&" : "?";

            // Fetches one page by offset; the offset is appended only when paging. With a cache
            // root, the key is root_offset: a stale entry is deleted, then the cache is read, and
            // on a miss the GET is made with apiKey as state, tracked with the offset, and saved.
            Func<int, XmlDocument> getData = offset =>
            {
                var theUrl = url;
                if (pageSize.HasValue)
                    theUrl += $"{joiner}offset={offset}";

                var thisCacheKey = string.IsNullOrEmpty(cacheKeyRoot) ? null : $"{cacheKeyRoot}_{offset}";

                var structString = "";
                if (!string.IsNullOrEmpty(thisCacheKey))
                {
                    Cache.DeleteCacheItemIfOlderThan(thisCacheKey, TimeSpan.FromHours(DEFAULT_CONNECTIONS_CACHE_HOURS));
                    structString = Cache.GetFromCache(thisCacheKey);
                }              

                if (string.IsNullOrEmpty(structString))
                {
                    var sw = DateTime.Now;
                    var response = _http.MakeRequest(eHTTPMethod.GET, theUrl, null, apiKey);
                    TrackAPICall(sw, TrackingInfo.Table(r.TableName, ExtraInfo.Create(offset.ToString())));

                    structString = response.ReadString();

                    if (!string.IsNullOrEmpty(thisCacheKey))
                        Cache.SaveToCache(thisCacheKey, structString);
                }

                var xdoc = DataHelper.ConvertJsonToXml(structString);

                return xdoc;

            };
            // Zero totals here only reset the progress display before the first request.
            r.Progress.Set(0, 0, "Beginning download for " + r.TableName + ".");

            int page = 0;
            int pagesDownloaded = 0;
            int rowsDownloaded = 0;

            // Offset 0 is always fetched, even for unpaged requests; this first page is written
            // before anything else is checked.
            var firstXdoc = getData(0);
            // pagesDownloaded adds the number of nodes matched at the paging xpath, which is the
            // count later compared with total_items.
            var nodesAtPagingLevel = firstXdoc.SafeSelectNodes(xpathToEstablishPagingContents);
            pagesDownloaded += nodesAtPagingLevel.Count;
            // Row nodes pass through Limit before mapping, so preview runs write no more than the
            // remaining allowance.
            var firstRows = Limit(firstXdoc.SafeSelectNodes(xpathToExtractRowNodes), r.Environment, rowsDownloaded);
            rowsDownloaded += firstRows.Count;
            // Add the first results on to the table set.
            using (var dt = DataHelper.ConvertToDataTable(firstRows, SELS))
            {
                r.Write(dt);
            }

            // Searched anywhere in the first response; if it is absent or not an integer, only the
            // first page is returned.
            var total = firstXdoc.SelectSingleNode("//total_items");

            // Don't page?
            if (!pageSize.HasValue)
                return;

            // With total_items 750 and count 300, the first page brings 300. The loop then fetches
            // offsets 300 (total 600) and 600 (total 750) and stops. It also stops on cancellation
            // or on a page with no paging nodes.
            if (total != null && int.TryParse(total.InnerText, out int totalInt))
            {
                // In a preview run, the bound becomes the preview row limit even when total_items
                // is smaller; the loop then ends through the empty-page check.
                var totalIntLimited = Limit(totalInt, r.Environment);

                while (pagesDownloaded < totalIntLimited)
                {
                    if (r.Progress.Cancelled)
                        break;

                    page++;
                    var xdoc = getData(page * pageSize.Value);
                    nodesAtPagingLevel = xdoc.SafeSelectNodes(xpathToEstablishPagingContents);
                    // Progress is reported before this page's rows are counted, so it lags by one
                    // page.
                    r.Progress.Set(totalIntLimited, rowsDownloaded, $"Processed {rowsDownloaded} rows.");
                    
                    pagesDownloaded += nodesAtPagingLevel.Count;

                    if (nodesAtPagingLevel.Count == 0)
                        break;

                    var rows = Limit(xdoc.SafeSelectNodes(xpathToExtractRowNodes), r.Environment, rowsDownloaded);
                    rowsDownloaded += rows.Count;


                    using (var dt = DataHelper.ConvertToDataTable(rows, SELS))
                    {
                        r.Write(dt);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the total with the preview row limit when IsRunningIntegratedInSense is set and
        /// env is Engine; otherwise it returns the total unchanged.
        /// </summary>
        private int Limit(int total, eEnvironment env)
        {
            if (HostServices.Environment.IsRunningIntegratedInSense && env == eEnvironment.Engine)
                return CONSTS.SENSE_PREVIEW_ROW_LIMIT;
            return total;
        }

        /// <summary>
        /// Returns only the remaining preview allowance. With limit L and L-5 nodes already
        /// written, it takes 5; at or beyond L, it returns an empty list. Outside preview, the
        /// nodes pass through unchanged.
        /// </summary>
        private IList<XmlNode> Limit(IList<XmlNode> nodes, eEnvironment env, int nodesDownloadedAlready)
        {
            if (HostServices.Environment.IsRunningIntegratedInSense && env == eEnvironment.Engine)
            {
               var limit = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
               if (nodesDownloadedAlready >= limit)
                   return new List<XmlNode>(); 
               return nodes.Take(limit - nodesDownloadedAlready).ToList();
            }
            return nodes;
        }

        /// <summary>
        /// Tries the desired name, then desired_1, desired_2 and so on until an unused name is
        /// found. With EMAIL and EMAIL_1 taken, it returns EMAIL_2.
        /// </summary>
        private static string getNextAvailableColumnName(DataTable dt, string desiredColumnName)
        {
            if (dt.Columns[desiredColumnName] == null)
                return desiredColumnName;

            var hName = desiredColumnName;
            var hNext = 1;
            while (dt.Columns[hName] != null)
            {
                hName = $"{desiredColumnName}_{hNext}";
                hNext++;
            }
            return hName;
        }

        /// <summary>
        /// Always true; the List and MemberInfo paths read and write through Cache.
        /// </summary>
        public override bool NeedCache
        {
            get
            {
                return true;
            }
        }


        public override string Name => "Garvovex MailChimp Connector V2";
        public override string HelpUrl => ConvertHelpIdToURL("helpid:Mailchimp_connector");

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("API Use Policy", "http://mailchimp.com/legal/api_use/");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("API Status", "http://developer.mailchimp.com/status/");
        }


        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.ABCDExFree;
        }


        public override string LefAttributeName => "MAILCHIMP";

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("API Changelog", "http://developer.mailchimp.com/documentation/mailchimp/guides/changelog/");
        }

        /// <summary>
        /// Builds the permission host from the key's data centre when an APIKey setting exists. Any
        /// exception while reading or parsing falls through to the generic permissions.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            try
            {
                var apiKey = Settings.GetSetting("APIKey", "").ToString();
                if (string.IsNullOrEmpty(apiKey))
                    return NO_KEY_SET_PERMISSIONS;

                var key = new MailChimpAPIKey(apiKey);

                return new SimpleRequiredPermissionsList($"https://{key.DataCentre}.api.mailchimp.com/");
            }

            catch (Exception)
            {
            }

            return NO_KEY_SET_PERMISSIONS;
        }

        /// <summary>
        /// Per-request snapshot of parameter values, filled inside the thread-safe callback and
        /// passed to the request helpers.
        /// </summary>
        class Inputs
        {
            internal string apiKey;
            internal string campaignId;
            internal string listId;
            internal string email;
            internal string since;
        }


    }



}
