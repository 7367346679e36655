/*
 * Exposes the Slack Web API as a set of named tables behind OAuth2. PopulateTableSet builds the
 * OAuth2 client, the shared HTTP helper and the parameter objects, then registers each table with
 * its required and optional parameters. onRequestTable copies the validated parameter values into
 * an Inputs snapshot and dispatches by table name. Most tables go through RunPagedTable, which
 * follows Slack's cursor paging and writes rows page by page, while Profile and the connection
 * check make single requests. The fields are only set in PopulateTableSet, so it must run before
 * any table request, permission query, dropdown population or RunCommand call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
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

namespace SlackConnectorV2
{
    /// <summary>
    /// Also implements ICanRunCommand so the host can ask for the user dropdown contents through
    /// RunCommand, outside any table request.
    /// </summary>
    public class SlackConnectorV2 : APIConnectorBase, ICanRunCommand
    {
        /// <summary>
        /// Endpoint names are appended straight onto this base, so it has to keep its trailing
        /// slash.
        /// </summary>
        private static readonly string API_URL = "https://slack.com/api/";
        /// <summary>
        /// Columns that GetAdditionalFields splits into timestamp, date and time fields; the match
        /// is on exact, case-sensitive column name, whatever table the column comes from.
        /// </summary>
        private static readonly IList<string> DATE_COLS = new List<string>() { "created", "ts", "message_ts", "message_thread_ts", "message_latest_reply", "message_last_read", "first_attachments_ts", "first_files_ts", "updated", "edited_ts", "comment_ts" };

        /// <summary>
        /// Stays null until PopulateTableSet runs, and GetRequiredPermissions reads it.
        /// </summary>
        private IOAuth2Implementation _oauth2;
        /// <summary>
        /// The single HTTP helper used for every API call, carrying the retry strategy and token
        /// placement set in PopulateTableSet.
        /// </summary>
        private IOAuth2APIHelper _httpAPI;
        private ParameterOAuth2Token _pOauthToken;
        /// <summary>
        /// Table name shared by the registration, the dispatch switch and RunPagedTable, where it
        /// selects the single-column output.
        /// </summary>
        private const string Members = "Members";
        /// <summary>
        /// Caps both the page size and the total rows when a table is previewed in the integrated
        /// host.
        /// </summary>
        private const int SENSE_PREVIEW_ROW_LIMIT = 100;
        /// <summary>
        /// Parameter objects are shared by several tables; their current values are only read
        /// inside the thread-safe callback in onRequestTable.
        /// </summary>
        private ParameterSimple pChannelId;
        private ParameterSimple pCount;
        private ParameterSimple pSinceDate;
        private ParameterSimple pUserId;
        private ParameterSimple pTypes;

        protected override void PopulateTableSet(TableSet ts)
        {
            // Client id and secret are looked up per connector id and handed to the OAuth2
            // implementation below.
            string clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);

            bool isNotRunningInSense = !HostServices.Environment.IsRunningIntegratedInSense;

            _oauth2 = new SlackOAuth2(clientId, clientSecret, HostServices.APICallTracker);
            _pOauthToken = new ParameterOAuth2Token(_oauth2);

            _httpAPI = HostServices.GetOAuth2APIHelperNoRefreshToken();
            // Registers GetSlackRetryStrategy as a factory, so rate-limit and server errors are
            // retried as that method decides.
            _httpAPI.UnderlyingHttpHelper.SetRetryStrategy(GetSlackRetryStrategy);
            // The access token is sent as a query-string parameter named token on every request
            // made through this helper.
            _httpAPI.SetAccessTokenMode(eOAuth2AccessTokenPlacement.HTTP_Query_Param_access_token, "token");

            pChannelId = new ParameterSimple("channelId")
            {
                Label = "Channel ID",
                Notes = "Id of the Channel.",
                Type = eInputParameterType.String,
                ParameterMode = eInputParameterMode.Optional
            };

            // Held as text and only turned into Unix seconds when a request is built, using the
            // same parser as the validation rule below.
            pSinceDate = new ParameterSimple("sinceDate")
            {
                Label = "Since Date",
                Notes = "Return messages since a specified point in time (use dd-MM-yyyy or dd-MM-yyyy HH:mm:ss).",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };
            // Reuses ParseDateToUnix, wrapping whatever it throws so the failure is reported
            // against this parameter's key with the parser's own message.
            pSinceDate.AddValidationRule(new CustomValidationRule(str =>
            {
                try
                {
                    ParseDateToUnix(str);
                }
                catch (Exception e)
                {
                    throw new APIConnectorInvalidParameterException(e.Message, e.Message, pSinceDate.Key, this);
                }
            }, "Is parsable using dd-MM-yyyy HH:mm:ss or dd-MM-yyyy."));

            // Blank leaves count null, which RunPagedTable treats as no cap; the minimum of 1
            // keeps the derived page limit positive.
            pCount = new ParameterSimple("count")
            {
                Label = "Max results",
                Notes = "Leave blank to load all.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Integer,
                Minimum = 1
            };

            pUserId = new ParameterSimple("userId")
            {
                Label = "User ID",
                ParameterMode = eInputParameterMode.Optional,
                UiType = eParameterExUIType.Dropdown,
                PossibleValueSource = ParameterSimple.ePossibleValueSource.Dynamic
            };

            // Outside the integrated host the dropdown fills itself from the stored token; inside
            // it, the list is reached through RunCommand.
            if (isNotRunningInSense)
            {
                pUserId.PopulatePossibleValues = () =>
                {
                    // Falls back to an empty string, which makes GetMembersForDropdownParameter
                    // return only the missing-credentials entry without calling the API.
                    var accessToken = Settings.GetSetting(CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN, "").ToString();
                    var membersForDropdownParameter = GetMembersForDropdownParameter(accessToken);
                    pUserId.SetPossibleValues(membersForDropdownParameter.ToArray());
                };
            }

            pUserId.AddValidationRule(new PopulateDropdownValidationRule());

            // The value goes into the query string as typed, so a comma-separated mix is passed
            // through unchanged.
            pTypes = new ParameterSimple("types")
            {
                Label = "Types",
                Notes = "Mix and match channel types by providing a comma-separated list of any combination of public_channel, private_channel, mpim, im.",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                DefaultValue = "public_channel"
            };

            // The connection check reads the authenticated column and treats the text "true" as
            // success, taking its message from error_message.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(_pOauthToken)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));

            ts.AddTableDefinition("Profile")
                .AsRequired(_pOauthToken)
                .SetNotes("Lists a user's profile information.");

            ts.AddTableDefinition("AllUsers")
                .AsRequired(_pOauthToken)
                .SetNotes("Lists all users in a Slack team. This includes deleted/deactivated users.");

            ts.AddTableDefinition("Channels")
                .AsRequired(_pOauthToken)
                .AsOptional(pTypes, pCount)
                .SetNotes("Lists all channels in a Slack team.");

            // Members and Messages are the only tables that require a channel id.
            ts.AddTableDefinition(Members)
                .AsRequired(_pOauthToken, pChannelId)
                .AsOptional(pCount)
                .SetNotes("Lists members of a conversation.");

            // The only table offering sinceDate, which RunPagedTable turns into the oldest query
            // parameter.
            ts.AddTableDefinition("Messages")
                .AsRequired(_pOauthToken, pChannelId)
                .AsOptional(pSinceDate, pCount)
                .SetNotes("Lists a conversation's history of messages and events.");

            ts.AddTableDefinition("UsersConversations")
                .AsRequired(_pOauthToken)
                .AsOptional(pTypes, pUserId, pCount)
                .SetNotes("Lists conversations the calling user may access.");

            ts.AddTableDefinition("Reactions")
                .AsRequired(_pOauthToken)
                .AsOptional(pUserId, pCount)
                .SetNotes("Lists reactions made by a user.");
        }

        /// <summary>
        /// Turns the since-date text into Unix seconds, trying the day-only form first and then the
        /// form with a time, both with the invariant culture and the universal-time adjustment
        /// style. Null or empty text gives null, so callers can skip the filter; any other text
        /// matching neither form throws FormatException. A day-only value yields time 00:00:00.
        /// Public and static so the validation rule and RunPagedTable share one parser.
        /// </summary>
        public static long? ParseDateToUnix(string sinceDate)
        {
            if (String.IsNullOrEmpty(sinceDate))
            {
                return null;
            }

            if (DateTime.TryParseExact(sinceDate, "dd-MM-yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out var date))
            {
                var dateWithTime = date.AddHours(0);
                dateWithTime = dateWithTime.AddMinutes(0);
                return UnixTime.ConvertToUnixTime(dateWithTime.AddSeconds(0));
            }

            if (DateTime.TryParseExact(sinceDate, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out date))
            {
                return UnixTime.ConvertToUnixTime(date);
            }

            // This message surfaces to the user through the validation rule, which reuses it as
            // the parameter error.
            throw new FormatException("Cannot parse " + sinceDate + " - please using format dd-MM-yyyy HH:mm:ss or dd-MM-yyyy.");
        }


        /// <summary>
        /// Handles one table request: snapshots the parameters, then per table name builds the
        /// endpoint URL and picks the XPath and selectors that turn the JSON response into rows.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            // Filled inside the callback so the rest of the request works from this copy rather
            // than the shared parameter fields.
            var inputs = new Inputs();
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.access_token = _pOauthToken.access_token;
                inputs.channelId = pChannelId.CurrentValue;
                // Null when the count is left blank; RunPagedTable reads that as no row cap.
                inputs.count = pCount.CurrentValueAsInt();
                inputs.sinceDate = pSinceDate.CurrentValue;
                inputs.userId = pUserId.CurrentValue;
                inputs.types = pTypes.CurrentValue;
            });

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    {
                        var response = _httpAPI.RequestWithAccessToken(eHTTPMethod.GET, API_URL + "auth.test",
                            inputs.access_token, TrackingInfo.Table(r.TableName)).ReadString();
                        var doc = DataHelper.ConvertJsonToXml(response);
                        var dataTable = DataHelper.CreateEmptyDataTable("authenticated", "error_message");

                        // Only an explicit ok of "false" counts as failure; a response with no ok
                        // node takes the success branch.
                        if (doc.SelectSingleNode("//DATA/ok")?.InnerText == "false")
                        {
                            // The Slack error code goes in the parentheses; if the error node is
                            // absent the null-conditional yields null and the parentheses stay
                            // empty.
                            dataTable.Rows.Add("false", "Could not authenticate (" + doc.SelectSingleNode("//DATA/error")?.InnerText + ")");
                        }
                        else
                        {
                            dataTable.Rows.Add("true", "NA");
                        }

                        r.WriteSingle(dataTable);
                        break;
                    }
                case "Profile":
                    // Profile returns one object, so it skips paging and goes through
                    // RunProfileRequest.
                    RunProfileRequest(API_URL + "users.profile.get", inputs, r, "//DATA/profile", SELS.Profile);
                    break;
                case "Channels":
                    {
                        string url = API_URL + "conversations.list?types=" + inputs.types;
                        RunPagedTable(url, inputs, r, "//DATA/channels", SELS.Channels);
                        break;
                    }
                case Members:
                    {
                        string url = API_URL + "conversations.members?channel=" + inputs.channelId;
                        // No selectors here because RunPagedTable writes each member node's text
                        // into a single user column instead of mapping fields.
                        RunPagedTable(url, inputs, r, "//DATA/members", new List<Selector>());
                        break;
                    }
                case "AllUsers":
                    RunPagedTable(API_URL + "users.list", inputs, r, "//DATA/members", SELS.AllUsers);
                    break;
                case "Messages":
                    {
                        string url = API_URL + "conversations.history?channel=" + inputs.channelId;
                        // Message selectors are built per channel id, so they are created for each
                        // request.
                        RunPagedTable(url, inputs, r, "//DATA/messages", SELS.Messages(inputs.channelId));
                        break;
                    }
                case "UsersConversations":
                    {
                        string url = API_URL + "users.conversations?types=" + inputs.types;
                        // The user filter is added only when a member was picked; the empty-valued
                        // "Authenticated user" entry leaves it off.
                        if (!String.IsNullOrEmpty(inputs.userId)) url += "&user=" + inputs.userId;
                        RunPagedTable(url, inputs, r, "//DATA/channels", SELS.UsersConversations);
                        break;
                    }
                case "Reactions":
                    {
                        string url = API_URL + "reactions.list";
                        // This URL has no query yet, so the filter starts with "?", and
                        // RunPagedTable then appends its limit with "&".
                        if (!String.IsNullOrEmpty(inputs.userId)) url += "?user=" + inputs.userId;
                        RunPagedTable(url, inputs, r, "//DATA/items", SELS.Reactions);
                        break;
                    }
                default:
                    // Any name not registered in PopulateTableSet ends here.
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }


        /// <summary>
        /// Fetches a cursor-paged list endpoint and writes each page to the request as its own
        /// DataTable. The row cap is the count input, or int.MaxValue when count is blank, and the
        /// page size is the smaller of that cap and 1000. The loop stops on an empty page, on
        /// reaching the cap, on has_more "false", on a missing or empty cursor, or on cancellation.
        /// For example with count 1500 the limit is 1000; page one writes 1000 rows and page two is
        /// trimmed to 500, after which the cap is reached.
        /// </summary>
        private void RunPagedTable(string url, Inputs i, APIConnectorInterfaces.RequestPackage r, string xPath, List<Selector> selectors)
        {
            var actual = 0;

            int count = i.count != null ? i.count.Value : int.MaxValue;

            int limit = 1000;
            // In the integrated host's preview both values drop to at most 100: count 40 stays 40,
            // while count 500 or a blank count becomes 100.
            if (r.Environment == eEnvironment.Preview && HostServices.Environment.IsRunningIntegratedInSense)
            {
                // This is the preview mode for NPrinting / Sense
                limit = SENSE_PREVIEW_ROW_LIMIT;
                count = i.count != null && i.count.Value <= SENSE_PREVIEW_ROW_LIMIT ? i.count.Value : SENSE_PREVIEW_ROW_LIMIT;
            }
            int page = 0;
            int returnedInFullLoad = 0;
            var returnedSomethingAtLeast = false;

            // With count 40 the requested page size becomes 40, so a small cap is met in one
            // request.
            limit = count < limit ? count : limit;
            // Uses "?" or "&" depending on whether the URL already carries a query, which keeps
            // Channels, Members, Messages and the filtered tables valid.
            url += !url.Contains("?") ? "?" + string.Format("limit={0}", limit) : "&" + string.Format("limit={0}", limit);

            if (!string.IsNullOrEmpty(i.sinceDate))
            {
                // Re-parsed here from the snapshot text; a value that passed validation parses the
                // same way.
                long? unixTime = ParseDateToUnix(i.sinceDate);
                url += !url.Contains("?") ? "?" + string.Format("oldest={0}", unixTime) : "&" + string.Format("oldest={0}", unixTime);
            }
            // Every later page is rebuilt from this URL plus only the newest cursor, so cursors
            // never pile up; it always contains "?" by now, which makes "&cursor=" valid.
            var firstPageUrl = url;

            while (true)
            {
                page++;
                var response = _httpAPI.RequestWithAccessToken(eHTTPMethod.GET, url,
                    i.access_token, TrackingInfo.TableAndPage(r.TableName, page)).ReadString();

                // Checked after the request returns, so a cancelled load discards that response
                // without writing it.
                if (r.Progress.Cancelled)
                {
                    break;
                }

                var doc = DataHelper.ConvertJsonToXml(response);
                // An ok of "false" on any page throws, ending the load after earlier pages have
                // already been passed to r.Write.
                var errorMessage = ReturnErrorMessageIfNotOk(doc, url);
                if (errorMessage != null) throw new APIConnectorException(errorMessage, this);

                // Despite the name, these are whatever nodes the table's XPath selects: channels,
                // members, messages or reaction items.
                var users = doc.SafeSelectNodes(xPath);

                // Counted before trimming, so on the last page the progress can run past the
                // requested count, for example 2000 shown against a count of 1500.
                actual += users.Count;

                // With no count the total is passed as 0 and only the running number of results is
                // reported.
                if (i.count != null)
                {
                    r.Progress.Set(i.count.Value, actual, $"Retrieving page ({page}) of results ({actual}) of ({i.count.Value})");
                }
                else
                {
                    r.Progress.Set(0, actual, $"Retrieving page ({page}) of results ({actual})");
                }

                // An empty page ends the loop before anything is written, leaving
                // returnedSomethingAtLeast false if it was the first page.
                if (users.Count == 0) break;

                // Keeps only enough nodes to reach the cap: with count 1500 and 1000 rows already
                // written, a page of 1000 is cut to 500.
                if (returnedInFullLoad + users.Count > count)
                {
                    users = users.Take(count - returnedInFullLoad).ToList();
                }
                // Members responses hold plain ids rather than objects, so they bypass the
                // selectors and each node's text becomes one user row.
                if (r.TableName != Members)
                {
                    using (var dt = DataHelper.ConvertToDataTable(users, selectors))
                    {
                        r.Write(dt);
                        returnedInFullLoad += dt.Rows.Count;
                        returnedSomethingAtLeast = true;
                    }
                }
                else
                {
                    using (var dt = DataHelper.CreateEmptyDataTable("user"))
                    {

                        foreach (XmlNode user in users)
                        {
                            dt.Rows.Add(user.InnerText);
                        }
                        r.Write(dt);
                        returnedInFullLoad += dt.Rows.Count;

                        returnedSomethingAtLeast = true;
                    }

                }

                // Stops as soon as the cap is met, saving a request that would only be trimmed
                // away.
                if (returnedInFullLoad >= count) break;

                // A missing has_more node does not stop the loop; the cursor check below then
                // decides.
                if (doc.SelectSingleNode("//DATA/has_more")?.InnerText.ToLower() == "false" || r.Progress.Cancelled)
                {
                    break;
                }

                var nextCursor = doc.SelectSingleNode("//DATA/response_metadata/next_cursor");
                // A missing or empty next_cursor is treated as the last page even when has_more
                // was not "false".
                if (nextCursor != null && nextCursor.InnerText.Length > 0)
                {
                    url = firstPageUrl + "&cursor=" + nextCursor.InnerText;
                }
                else
                {
                    break;
                }
            }

            // When no page produced rows, an empty table built from the selectors is written so
            // the request still yields a result with the table's columns.
            if (!returnedSomethingAtLeast)
            {
                using (var dt = DataHelper.CreateDataTable(selectors))
                {
                    r.Write(dt);
                }
            }
        }

        /// <summary>
        /// Returns null unless the ok node exists with the text "false"; then it returns a message
        /// naming the URL when the error node is absent, or the Slack error code, followed by
        /// extraErrorInfo when that is given.
        /// </summary>
        private string ReturnErrorMessageIfNotOk(XmlDocument doc, string url, string extraErrorInfo = null)
        {
            var okNode = doc.SelectSingleNode("//DATA/ok");

            if (okNode != null && okNode.InnerText == "false")
            {
                // Get the error node
                var errorNode = doc.SelectSingleNode("//DATA/error");
                if (errorNode == null)
                {
                    return "Error requesting " + url + " but error node empty - ok=" + okNode.InnerText;
                }
                else
                {
                    if (!string.IsNullOrEmpty(extraErrorInfo))
                    {
                        return "Error: " + errorNode.InnerText + " - " + extraErrorInfo;
                    }
                    else
                    {
                        return "Error: " + errorNode.InnerText;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Fetches one object, then makes a second auth.test call to learn the token's user id and
        /// puts it into a new first column, user_id, on the first row. An ok of "false" from either
        /// call throws before anything is written.
        /// </summary>
        private void RunProfileRequest(string url, Inputs i, APIConnectorInterfaces.RequestPackage r, string xPath, IList<Selector> SELS)
        {
            // Adds a limit only in the integrated host's preview, choosing "?" or "&" as
            // RunPagedTable does.
            if (r.Environment == eEnvironment.Preview && HostServices.Environment.IsRunningIntegratedInSense)
            {
                // This is the preview mode for NPrinting / Sense
                url += url.Contains("?") ? $"&limit={SENSE_PREVIEW_ROW_LIMIT}" : $"?limit={SENSE_PREVIEW_ROW_LIMIT}";
            }

            var response = _httpAPI.RequestWithAccessToken(eHTTPMethod.GET, url ?? "",
                i.access_token, TrackingInfo.Table(r.TableName)).ReadString();
            var doc = DataHelper.ConvertJsonToXml(response);
            var errorMessage = ReturnErrorMessageIfNotOk(doc, url);
            if (errorMessage != null) throw new APIConnectorException(errorMessage, this);

            var messages = doc.SafeSelectNodes(xPath);

            // Tracked as a separate operation so this identity lookup is not counted as a table
            // page.
            var userIdResponse = _httpAPI.RequestWithAccessToken(eHTTPMethod.GET, "https://slack.com/api/auth.test",
                i.access_token, TrackingInfo.Operation("userIdentity")).ReadString();
            var userNode = DataHelper.ConvertJsonToXml(userIdResponse);
            var errorMessage2 = ReturnErrorMessageIfNotOk(userNode, "https://slack.com/api/auth.test");
            if (errorMessage2 != null) throw new APIConnectorException(errorMessage2, this);

            using (DataTable dt = DataHelper.ConvertToDataTable(messages, SELS))
            {
                // SetOrdinal(0) moves the added column to the front of the output.
                dt.Columns.Add("user_id").SetOrdinal(0);
                // The XPath has no leading slashes but still resolves from the document node,
                // whose root element is DATA.
                dt.Rows[0]["user_id"] = userNode.SelectSingleNode("DATA/user_id")?.InnerText;

                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Retries only HTTP 429 and 500 responses, returning true for both after a blocking wait.
        /// For 429 it sleeps the number of seconds in the retry-after header when present, so "30"
        /// waits 30 seconds; for 500 it waits 2 seconds. Any other status, or an exception with no
        /// parsable web details, returns false and is not retried. How many attempts are made is up
        /// to SimpleRetryWebRequestStrategy.
        /// </summary>
        private IRetryWebRequestStrategy GetSlackRetryStrategy()
        {
            return new SimpleRetryWebRequestStrategy((ex) =>
            {
                var webExceptionDetails = WebExceptionDetails.FindAndParseWebException(ex);

                if (null != webExceptionDetails && (webExceptionDetails.StatusCode == 429 || webExceptionDetails.StatusCode == 500))
                {
                    // Handle Rate Limit (429)
                    if (webExceptionDetails.StatusCode == 429)
                    {
                        var retryAfter = webExceptionDetails.ResponseHeader("retry-after");
                        if (!string.IsNullOrEmpty(retryAfter))
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(int.Parse(retryAfter)));
                        }
                    }

                    if (webExceptionDetails.StatusCode == 500)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                    }
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// For known date columns it returns three derived fields: the full timestamp, a date from
        /// left(col, 10) and a time from mid(col, 12, 8). With values shaped "DD-MM-YYYY hh:mm:ss",
        /// characters 1 to 10 hold the date, character 11 is the space and 12 to 19 hold the time.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (DATE_COLS.Contains(columnName))
            {
                return new string[] {
                    GetAdditionalFieldsHelper.Timestamp(columnName, "DD-MM-YYYY hh:mm:ss", qualifier, columnName),
                        GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "DD-MM-YYYY", qualifier, columnName),
                        GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }
            else
            {
                // Null tells the caller the column gets no extra fields.
                return null;
            }
        }
        #region Declarative members

        public override string Name
        {
            get { return "Garvovex Slack Connector V2"; }
        }

        public override string LefAttributeName
        {
            get { return "SLACK"; }
        }

        public override string HelpUrl
        {
            get
            {
                return APIConnectorBase.ConvertHelpIdToURL("helpid:Slack_connectorv2");
            }
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.UNLIMITED;
        }

        /// <summary>
        /// Combines the distinct OAuth2 URLs with the API base, which is added only if not already
        /// present; it relies on _oauth2 created in PopulateTableSet.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            List<string> urlsFromOAuth = _oauth2.GetOAuthUrls().Distinct().ToList();
            // Add the base url
            return new SimpleRequiredPermissionsList(urlsFromOAuth.ToArray()).
                AddIfNotPresent("https://slack.com/api/");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://api.slack.com/", "");
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("API Status", "https://status.slack.com/", "");
        }

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return UsefulLink.Single("https://api.slack.com/tokens");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Slack API Terms of Service", "https://slack.com/terms-of-service", "");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Changelog", "https://api.slack.com/changelog", "");
        }
        #endregion

        /// <summary>
        /// Walks every selector list and throws on the first selector whose Type is not a defined
        /// eDataType value; Messages needs a channel id only to build its list.
        /// </summary>
        public static void CheckAllSelsHaveDataTypeSet()
        {
            SELS.AllUsers.ForEach(Check);
            SELS.Channels.ForEach(Check);
            SELS.Profile.ForEach(Check);
            SELS.Reactions.ForEach(Check);
            SELS.UsersConversations.ForEach(Check);
            SELS.Messages("dummyId").ForEach(Check);
        }

        private static void Check(Selector selector)
        {
            if (!Enum.IsDefined(typeof(eDataType), selector.Type))
            {
                throw new Exception(selector.Name + " has no Type set!");
            }
        }

        /// <summary>
        /// Builds the user dropdown: decrypts the token, pages users.list 1000 at a time, maps each
        /// member's id and name to a value, sorts by name and puts an empty-valued "Authenticated
        /// user" entry first. An API error adds an error entry and stops paging but keeps entries
        /// already collected. An empty token returns only the missing-credentials entry, with no
        /// sorting and no leading entry.
        /// </summary>
        IList<PossibleParameterValue> GetMembersForDropdownParameter(string encryptedAccessToken)
        {
            var possibleValues = new List<PossibleParameterValue>();

            if (!string.IsNullOrEmpty(encryptedAccessToken))
            {
                var accessToken = ParamEncryptor.Decrypt(encryptedAccessToken);

                // This URL already has a query, so later pages append the cursor with "&".
                var firstPageUrl = API_URL + "users.list?limit=1000";
                var url = firstPageUrl;

                int page = 0;
                while (true)
                {
                    page++;
                    // Make the request
                    var response = _httpAPI.RequestWithAccessToken(eHTTPMethod.GET,
                        url,
                        accessToken, TrackingInfo.OperationAndPage("GetMembersForDropdownParameter", page)).ReadString();

                    // Parse
                    var doc = DataHelper.ConvertJsonToXml(response);

                    var errorMessage = ReturnErrorMessageIfNotOk(doc, url);

                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        // The error entry goes through the sort with the others, so its position
                        // depends on its friendly name.
                        possibleValues.Add(new PossibleParameterValue(CONSTS.ERROR_POPULATING_DROPDOWN, "Error populating dropdown:" + errorMessage));
                        break;
                    }

                    var users = doc.SafeSelectNodes("//DATA/members").Select(a => new PossibleParameterValue(a["id"].InnerText, a["name"].InnerText));

                    possibleValues.AddRange(users);

                    // Paging ends the same ways as in RunPagedTable: has_more "false" or a missing
                    // or empty cursor.
                    if (doc.SelectSingleNode("//DATA/has_more")?.InnerText.ToLower() == "false")
                    {
                        break;
                    }

                    var nextCursor = doc.SelectSingleNode("//DATA/response_metadata/next_cursor");
                    if (nextCursor != null && nextCursor.InnerText.Length > 0)
                    {
                        url = firstPageUrl + "&cursor=" + nextCursor.InnerText;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            else
            {
                var missingValueList = new List<PossibleParameterValue>();
                var item = GetMissingCredentialsDropdown();
                missingValueList.Add(item);
                return missingValueList.ToList();
            }

            // Sorting happens after all pages are read, so the order is by name across the whole
            // team, not per page.
            var possibleValuesSorted = possibleValues.OrderBy(a => a.FriendlyName).ToList();
            possibleValuesSorted.Insert(0, new PossibleParameterValue("", "Authenticated user"));
            return possibleValuesSorted;
        }

        /// <summary>
        /// Answers only GetItemsByProperty when the command data ends with an underscore plus the
        /// user parameter's key; the token comes encrypted from the connection properties and the
        /// list is returned as value-to-name pairs. Any other command returns null.
        /// </summary>
        public object RunCommand(string qwcCommandID, System.Collections.Specialized.NameValueCollection connectionProperties, string qwcCommandData)
        {
            if (qwcCommandID == "GetItemsByProperty" && qwcCommandData.EndsWith("_" + pUserId.Key))
            {
                // Dropdown.
                string accessToken = connectionProperties[CONSTS.WellKnownSettingsKeys.OAUTH2_ENCRYPTED_ACCESS_TOKEN];
                var result = GetMembersForDropdownParameter(accessToken);
                var options = new System.Collections.Specialized.NameValueCollection();
                foreach (var item in result)
                {
                    // NameValueCollection.Add joins values under a repeated key into one
                    // comma-separated entry, so a duplicate id would not produce a second option.
                    options.Add(item.Value, item.FriendlyName);
                }
                return options; // string, string
            }
            return null;
        }

        /// <summary>
        /// Per-request snapshot of parameter values, filled in onRequestTable and passed to the
        /// request helpers so they do not read the shared parameter fields.
        /// </summary>
        private class Inputs
        {
            internal string access_token;
            internal string channelId;
            internal int? count;
            internal string sinceDate;
            internal string userId;
            internal string types;
        }
    }
}
