/*
 * Exposes a Slack workspace as a set of queryable tables: users, channels, private groups,
 * direct-message channels and the messages in each. PopulateTableSet must run first, because it
 * builds the OAuth2 handler, the HTTP helper with its retry strategy and the parameter objects
 * that onRequestTable later reads. onRequestTable copies the current parameter values into an
 * Inputs snapshot, then sends list tables through runNonPagedRequest and message tables through
 * runPagedTable. Both convert each JSON reply to XML and check its ok flag with
 * throwExceptionIfNotOK before turning the selected nodes into data tables.
 */
using System;
using System.Collections.Generic;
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
using CONSTS = APIConnectorInterfaces.CONSTS;
using DateTime = System.DateTime;

namespace SlackConnector
{
    /// <summary>
    /// Connector whose parameter objects and HTTP helper are shared fields set once in
    /// PopulateTableSet and read on every table request.
    /// </summary>
    public class SlackConnector : APIConnectorBase
    {
        private static readonly string API_URL = "https://slack.com/api/";

        /// <summary>
        /// Columns holding "DD-MM-YYYY hh:mm:ss" text; GetAdditionalFields derives timestamp, date
        /// and time fields only for these names.
        /// </summary>
        private static readonly IList<string> DATE_COLS = new List<string>
        {
            "Created",
            "Timestamp",
            "Comment_Timestamp",
            "Edited_Timestamp",
            "File_Timestamp"
        };

        private IOAuth2Implementation _oauth2;
        /// <summary>
        /// Sends every request with the access token added as the "token" query-string parameter,
        /// and retries through GetSlackRetryStrategy.
        /// </summary>
        private IOAuth2APIHelper _httpAPI;

        private ParameterOAuth2Token _pOauthToken;
        private ParameterSimple pChannelId, pCount, pSinceDate, pGroupId, pDMId;

        /// <summary>
        /// Also used as the starting page size (1000 messages per request) in runPagedTable.
        /// </summary>
        private const int MS_BETWEEN_USER_REQUESTS = 1000;

        /// <summary>
        /// The OAuth2 objects must exist before the token parameter is built from them, and the
        /// HTTP helper is configured here, so requests made before this method runs have no helper.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            var secret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            _oauth2 = new SlackOAuth2(clientId, secret, HostServices.APICallTracker);

            _pOauthToken = new ParameterOAuth2Token(_oauth2);

            _httpAPI = HostServices.GetOAuth2APIHelperNoRefreshToken();
            // Rate-limit and server-error responses are retried by the strategy built in
            // GetSlackRetryStrategy rather than failing the table at once.
            _httpAPI.UnderlyingHttpHelper.SetRetryStrategy(GetSlackRetryStrategy);
            _httpAPI.SetAccessTokenMode( eOAuth2AccessTokenPlacement.AsQueryStringParameter, "token");

            pChannelId = new ParameterSimple("channelId")
            {
                Label = "Channel ID",
                Notes = "Id of the Channel.",
                ParameterMode = eInputParameterMode.REQUIRED,
                Type = eInputParameterType.TEXT
            };

            pGroupId = new ParameterSimple("groupId")
            {
                Label = "Group ID",
                Notes = "Id of the Group.",
                ParameterMode = eInputParameterMode.REQUIRED,
                Type = eInputParameterType.TEXT
            };

            pSinceDate = new ParameterSimple("sinceDate")
            {
                Label = "Since Date",
                Notes = "Return messages since a specified point in time (use DD-MM-YYYY or DD-MM-YYYY HH:MM:SS).",
                ParameterMode = eInputParameterMode.REQUIRED,
                Type = eInputParameterType.TEXT,
            };
            // Runs parseDateToUnix only to test the value: an empty value returns null and passes,
            // while a FormatException is rethrown as an invalid-parameter error tied to the
            // sinceDate key.
            pSinceDate.AddValidationRule(new CustomValidationRule(delegate(string str)
            {
                    try
                    {
                        parseDateToUnix(str);
                    }
                    catch (Exception e)
                    {
                        throw new APIConnectorInvalidParameterException(e.Message, e.Message, pSinceDate.Key, this);
                    }
            }, "Is parsable using dd-MM-yyyy HH:mm:ss or dd-MM-yyyy."));

            pCount = new ParameterSimple("count")
                 {
                     Label = "Max Number Of Messages",
                     Notes = "Leave blank to to load all.",
                     ParameterMode = eInputParameterMode.REQUIRED,
                     Type = eInputParameterType.WHOLENUMBER,
                     Minimum = 1

                 };
            pDMId = new ParameterSimple("DMId")
                     {
                         Label = "Direct Message Channel Id",
                         Notes = "Id found in the DirectMessageChannels.",
                         ParameterMode = eInputParameterMode.REQUIRED,
                         Type = eInputParameterType.TEXT
                     };
            // The connection check reads the "authenticated" column and treats the text "true" as
            // success; on any other value it shows "error_message".
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("authenticated", "true", "error_message").AsRequired(_pOauthToken).SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            ts.AddTableDefinition("AllUsers").AsRequired(_pOauthToken).SetNotes("Returns a list of all users in the team. This includes deleted/deactivated users.");
            ts.AddTableDefinition("Channels").AsRequired(_pOauthToken).SetNotes("Returns a list of all channels in the team. This includes channels the authenticated user is in, channels they are not currently in, and archived channels but does not include private channels (groups).");
            // The three message tables take sinceDate and count as optional filters, applied
            // client-side and as a row cap in runPagedTable.
            ts.AddTableDefinition("Messages").AsRequired(_pOauthToken, pChannelId).AsOptional(pSinceDate, pCount).SetNotes("Returns messages from the specified channel.");
            ts.AddTableDefinition("PrivateGroups").AsRequired(_pOauthToken).SetNotes("Returns a list of private channels in the team that the authenticated user is in and archived groups that they were in.");
            ts.AddTableDefinition("PrivateMessages").AsRequired(_pOauthToken, pGroupId).AsOptional(pSinceDate, pCount).SetNotes("Returns messages from the specified private channel (group).");
            ts.AddTableDefinition("DirectMessageChannels").AsRequired(_pOauthToken).SetNotes("Returns a list of the authenticated users direct message channels.");
            ts.AddTableDefinition("DirectMessages").AsRequired(_pOauthToken, pDMId).AsOptional(pSinceDate, pCount).SetNotes("Return messages from the specified direct message channel.");
        }

        /// <summary>
        /// Returns Unix seconds for a date-only or date-and-time string, trying "dd-MM-yyyy" first
        /// and then "dd-MM-yyyy HH:mm:ss"; null or empty gives null, and any other text throws
        /// FormatException.
        /// </summary>
        public static long? parseDateToUnix(string sinceDate)
        {
            if (string.IsNullOrEmpty(sinceDate))
                return null;
            
            if (DateTime.TryParseExact(sinceDate, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var sinceDateArgument))
            {
                sinceDateArgument = sinceDateArgument.AddHours(0).AddMinutes(0).AddSeconds(0);
                return APIConnectorInterfaces.Helpers.UnixTime.ConvertToUnixTime(sinceDateArgument);
            }
            if (DateTime.TryParseExact(sinceDate, "dd-MM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out sinceDateArgument))
            {
                return APIConnectorInterfaces.Helpers.UnixTime.ConvertToUnixTime(sinceDateArgument);
            }
                        
            throw new FormatException("Cannot parse " + sinceDate + " - please using format dd-MM-yyyy HH:mm:ss or dd-MM-yyyy.");
        }
       
        /// <summary>
        /// Pages backwards through a history endpoint and writes each page as it arrives. Example
        /// with count=250 and pages of 1000: the first page holds 1000 kept messages, 0+1000 &gt;
        /// 250, so it is cut to 250, rowsSent becomes 250, and the loop stops because rowsSent
        /// &gt;= rowLimit.
        /// </summary>
        private void runPagedTable(string urlFragment, string channelId, Inputs i, RequestPackage r, List<Selector> selectors, string extraErrorInfo)
        {
            int totalRecords = 0;
            // With no count, int.MaxValue means the loop ends only on has_more=false, an empty
            // page, cancellation or a message older than sinceDate.
            int rowLimit = i.count ?? int.MaxValue;
            int pageSize = MS_BETWEEN_USER_REQUESTS;
            // In an integrated preview both the page size and the row cap drop to the preview
            // limit, and a smaller count is still honoured.
            if (r.Environment == eEnvironment.Preview && HostServices.Environment.IsRunningIntegratedInSense)
            {
                pageSize = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
                rowLimit = i.count.HasValue && i.count.Value <= CONSTS.SENSE_PREVIEW_ROW_LIMIT
                                ? i.count.Value
                                : CONSTS.SENSE_PREVIEW_ROW_LIMIT;
            }
            var url = $"{API_URL}{urlFragment}?channel={channelId}&count={pageSize}";
            // The FormatException for a bad date is raised here, before any request is sent.
            var sinceDateToUse = parseDateToUnix(i.sinceDate);
            int pageCount = 0;
            int rowsSent = 0;
            bool hadRecords = false;
            while (true)
            {
                pageCount++;
                var res = _httpAPI.RequestWithAccessToken(eHTTPMethod.GET, url, i.access_token,
                    TrackingInfo.TableAndPage(r.TableName, pageCount)).ReadString();

                // Checked after the request but before parsing, so a cancelled run writes nothing
                // more.
                if (r.Progress.Cancelled)
                    break;

                var xml = DataHelper.ConvertJsonToXml(res);
                // An error reply throws, with the table-specific hint attached to the API error
                // text.
                throwExceptionIfNotOK(xml, url, extraErrorInfo);
                var nodes = xml.SafeSelectNodes("//DATA/messages");
                totalRecords += nodes.Count;

                // Without a count there is no known total, so progress is reported against 0.
                if (i.count != null)
                    r.Progress.Set(i.count.Value, totalRecords, $"Retrieving page ({pageCount}) of results ({totalRecords}) of ({i.count.Value})");
                else
                    r.Progress.Set(0, totalRecords, $"Retrieving page ({pageCount}) of results ({totalRecords})");


                // Message ts values are Unix seconds with a fractional part, so they are compared
                // as decimals with the since value. If any message on the page is older, this page
                // is the last one fetched, because later pages reach further back.
                bool haveRecordsLessThanDate = false;
                if (sinceDateToUse != null)
                {
                    haveRecordsLessThanDate = nodes.Any(a => Parsing.ParseStandardDecimal(a["ts"].InnerText) < sinceDateToUse);
                    nodes = nodes.Where(a => Parsing.ParseStandardDecimal(a["ts"].InnerText) >= (sinceDateToUse ?? 0)).ToList();
                }

                /*Do not include messages such as pinned_item (which are linked to another message), bot messages allow*/
                nodes = nodes.Select(item => new {item, subtypeNode = item.SelectSingleNode("subtype")})
                             .Where(a => (a.subtypeNode != null && a.subtypeNode.InnerText != "pinned_item") || a.subtypeNode == null)
                             .Select(a => a.item)
                             .ToList();
                
                // A page with no rows left after filtering ends the loop without writing.
                if (nodes.Count == 0)
                    break;

                // Trims the page so the running total never goes past rowLimit.
                if (rowsSent + nodes.Count > rowLimit)
                    nodes = nodes.Take(rowLimit - rowsSent).ToList();

                using (var dt = DataHelper.ConvertToDataTable(nodes, selectors))
                {
                    r.Write(dt);
                    rowsSent += dt.Rows.Count;
                    hadRecords = true;
                }

                // The has_more node must be present in the reply; a missing node would throw here
                // rather than end the loop.
                if (rowsSent >= rowLimit || xml.SelectSingleNode("//DATA/has_more").InnerText.ToLower() == "false" || r.Progress.Cancelled || haveRecordsLessThanDate)
                    break;

                // The ts of the last message on this page becomes the latest bound of the next
                // request, so paging continues from where this page ended.
                var latest = xml.SafeSelectNodes("//DATA/messages/ts");
                url = $"{API_URL}{urlFragment}?channel={channelId}&count={pageSize}&latest={latest.Last().InnerText}";
            }

            // When no page produced rows, an empty table built from the selectors is written so
            // the caller still receives the column layout.
            if (!hadRecords)
            {
                using (var dt = DataHelper.CreateDataTable(selectors, false))
                {
                    r.Write(dt);
                }
            }
        }

        /// <summary>
        /// Routes a table request by name; an unknown name throws an unsupported-table exception.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            var i = new Inputs();
            // Parameter values are read inside the thread-safe validation callback and copied into
            // a local Inputs object, so the rest of the request does not read the shared parameter
            // objects again.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                i.access_token = _pOauthToken.access_token;
                i.channelId = pChannelId.CurrentValue;
                i.count = pCount.CurrentValueAsInt();
                i.sinceDate = pSinceDate.CurrentValue;
                i.groupId = pGroupId.CurrentValue;
                i.DMId = pDMId.CurrentValue;
            });

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    // Unlike the other tables, a failed auth.test is not thrown; it becomes a
                    // single row with authenticated="false" and the API error text.
                    var res = _httpAPI.RequestWithAccessToken(eHTTPMethod.GET, API_URL + "auth.test", i.access_token, TrackingInfo.Table(r.TableName)).ReadString();
                    var xml = DataHelper.ConvertJsonToXml(res);
                    var dt = DataHelper.CreateEmptyDataTable("authenticated", "error_message");

                    if (xml.SelectSingleNode("//DATA/ok").InnerText == "false")
                        dt.Rows.Add("false", "Could not authenticate (" + xml.SelectSingleNode("//DATA/error").InnerText + ")");
                    else
                        dt.Rows.Add("true", "NA");

                    r.WriteSingle(dt);
                    break;

                case "Channels":
                    runNonPagedRequest(API_URL + "channels.list", i, r, "//DATA/channels", SELS.Channels);
                    break;

                case "AllUsers":
                    runNonPagedRequest(API_URL + "users.list", i, r, "//DATA/members", SELS.AllUsers);
                    break;

                case "Messages":
                    // The extra text is appended only to API errors, for example when an id of the
                    // wrong channel kind is passed to the history endpoint.
                    runPagedTable("channels.history", i.channelId, i, r, SELS.BuildMessageSels(i.channelId), "Please also ensure you enter a public channel ID as this table will not work with private channel IDs.");
                    break;

                case "PrivateGroups":
                    runNonPagedRequest(API_URL + "groups.list", i, r, "//DATA/groups", SELS.PrivateGroups);
                    break;

                case "PrivateMessages":
                    runPagedTable("groups.history", i.groupId, i, r, SELS.BuildMessageSels(i.groupId), "Please also ensure you enter a private channel ID as this table will not work with public channel IDs.");
                    break;

                case "DirectMessageChannels":
                    runNonPagedRequest(API_URL + "im.list", i, r, "//DATA/ims", SELS.DmChannels);
                    break;

                case "DirectMessages":
                    runPagedTable("im.history", i.DMId, i, r, SELS.BuildMessageSels(i.DMId), "Please also ensure you enter a direct message channel ID as this table will not work with public or private channel IDs.");
                    break;

                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Throws only when the ok node's text is exactly "false"; the ok node must exist. A
        /// failure without an error node reports the URL, otherwise the error text is used,
        /// followed by extraErrorInfo when one is given.
        /// </summary>
        private void throwExceptionIfNotOK(XmlDocument doc, string url, string extraErrorInfo = null)
        {
            var ok = doc.SelectSingleNode("//DATA/ok");

            if (ok.InnerText == "false")
            {
                var error = doc.SelectSingleNode("//DATA/error");
                if (error == null)
                {
                    throw new APIConnectorException("Error requesting " + url + " but error node empty - ok=" + ok.InnerText, this);
                }
                else if (string.IsNullOrEmpty(extraErrorInfo))
                {
                    throw new APIConnectorException(error.InnerText, this);
                }
                else
                {
                    throw new APIConnectorException(error.InnerText + " - " + extraErrorInfo, this);
                }
            }
        }

        /// <summary>
        /// Makes a single request and writes all matching nodes as one table; no paging is done, so
        /// only what the first reply holds is returned.
        /// </summary>
        private void runNonPagedRequest(string url, Inputs i, RequestPackage r, string xPath, IList<Selector> SELS)
        {
            var extraParams = "";
            if (r.Environment == eEnvironment.Preview && HostServices.Environment.IsRunningIntegratedInSense)
            {
                // In an integrated preview, limit=50 is appended with "?" or "&" depending on
                // whether the URL already has a query string.
                extraParams = url.Contains("?") ? "&limit=50" : "?limit=50";
            }
            var res = _httpAPI.RequestWithAccessToken(eHTTPMethod.GET, url + extraParams, i.access_token, TrackingInfo.Table(r.TableName)).ReadString();
            var xml = DataHelper.ConvertJsonToXml(res);
            // The error check uses the URL without the preview limit.
            throwExceptionIfNotOK(xml, url);
            var nodes = xml.SafeSelectNodes(xPath);
            using (var dt = DataHelper.ConvertToDataTable(nodes, SELS))
            {
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Retries only for HTTP 429 and 500; any other status, or an exception with no parseable
        /// web details, is not retried.
        /// </summary>
        private IRetryWebRequestStrategy GetSlackRetryStrategy()
        {
            return new SimpleRetryWebRequestStrategy(ex =>
            {
                var details = WebExceptionDetails.FindAndParseWebException(ex);

                if (details?.StatusCode == 429 || details?.StatusCode == 500)
                {
                    if (details.StatusCode == 429)
                    {
                        int retryAfter;
                        // Waits for the number of seconds in the Retry-After header, or 1 second
                        // when the header is missing or not an integer.
                        if (!int.TryParse(details.ResponseHeader("Retry-After"), out retryAfter))
                            retryAfter = 1;
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(retryAfter));
                    }
                    
                    if (details.StatusCode == 500)
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));

                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// For a value such as "DD-MM-YYYY hh:mm:ss" (19 characters), left(…,10) takes the date
        /// part, and mid(…,12,8) skips the space at position 11 and takes the 8-character time.
        /// Columns not in DATE_COLS return null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (DATE_COLS.Contains(columnName))
            {
                return new[]
                {
                    GetAdditionalFieldsHelper.Timestamp(columnName, "DD-MM-YYYY hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "DD-MM-YYYY", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }

            return null;
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.C;
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            // Allows the distinct OAuth URLs plus the API base that data requests use.
            return new SimpleRequiredPermissionsList(_oauth2.GetOAuthUrls().Distinct().ToArray())
                                        .AddIfNotPresent("https://slack.com/api/"); // the URL that will be hit once authenticated
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://api.slack.com/");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("API Status", "https://status.slack.com/");
        }

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return UsefulLink.Single("https://api.slack.com/tokens");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Slack API Terms of Service", "https://slack.com/terms-of-service");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Changelog", "https://api.slack.com/changelog");
        }

        public override IEnumerable<string> Tags => new List<string>() { "Deprecated" };

        public override string Name => "Garvovex Slack Connector";

        public override string HelpUrl => ConvertHelpIdToURL("helpid:Slack_connector");

        public override string LefAttributeName
        {
            get { return "SLACK"; }
        }

        /// <summary>
        /// Throws on the first selector with no Type in any table's selector list; message
        /// selectors are built through BuildMessageSels with a fixed id so they can be checked too.
        /// </summary>
        public static void CheckAllSelsHaveDataTypeSet()
        {
            SELS.AllUsers.ForEach(Check);
            SELS.Channels.ForEach(Check);
            SELS.DmChannels.ForEach(Check);
            SELS.PrivateGroups.ForEach(Check);
            SELS.BuildMessageSels("dummyId").ForEach(Check);
        }

        private static void Check(Selector selector)
        {
            if (selector.Type == null)
            {
                throw new Exception(selector.Name + " has no Type set!");
            }
        }


        /// <summary>
        /// Snapshot of the parameter values taken for one table request in onRequestTable.
        /// </summary>
        private class Inputs
        {
            public string access_token { get; set; }
            public string channelId { get; set; }
            public string DMId { get; set; }

            /// <summary>
            /// Null when no count was given, which runPagedTable treats as no row cap.
            /// </summary>
            public int? count { get; set; }

            public string sinceDate { get; set; }

            public string groupId { get; set; }
        }
    }
}
