/*
 * Exposes a mailbox, calendars, contacts and users from the Microsoft Graph v1.0 REST API as
 * tables, authorised by an OAuth2 refresh token. PopulateTableSet must run first: it builds the
 * OAuth2 implementation, the HTTP helper, the parameters and the table definitions that the
 * request path relies on. Each request goes through onRequestTable, which copies the current
 * parameter values into an Inputs struct and checks that a refresh token is present. WriteTable
 * then sends the request to a writer for that table. Most writers fetch JSON, convert it to XML,
 * select rows by XPath and page through odata.nextLink links.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using static APIConnectorInterfaces.MyExtensions;

namespace Outlook365Connector
{
    /// <summary>
    /// Connector class that the host calls through the APIConnectorBase overrides. The parameter
    /// fields and the OAuth2 objects are shared by all requests, so they are only valid after
    /// PopulateTableSet has run.
    /// </summary>
    public class Outlook365Connector : APIConnectorBase
    {
        /// <summary>
        /// Prefix for every request URL built here; GetRequiredPermissions also adds it to the
        /// permission list.
        /// </summary>
        private const string API_URL_ROOT = "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// The parameter fields are created in PopulateTableSet and only read through their
        /// CurrentValue inside the thread-safe callback in onRequestTable.
        /// </summary>
        private ParameterSimple pMaxResults;
        private ParameterSimple pPrompt;
        private ParameterSimple pMessageId;
        private ParameterSimple pSearch;
        private ParameterSimple pFilter;
        private ParameterSimple pFolderID;
        private ParameterSimple pAttachmentID;
        private ParameterSimple pTargetPath;
        private ParameterSimple pCalendarID;
        /// <summary>
        /// Token parameter built over _oauth2; its refresh_token is the credential passed to every
        /// GET in this class.
        /// </summary>
        private ParameterOAuth2Token pOauthToken;
        /// <summary>
        /// Created once in PopulateTableSet and shared by the token parameter, the HTTP helper and
        /// GetRequiredPermissions.
        /// </summary>
        private IOAuth2ImplementationRefreshToken _oauth2;
        /// <summary>
        /// Performs the authorised GETs; every request here goes through GetWithRefreshToken or
        /// GetCurrentToken.
        /// </summary>
        private IOAuth2WithRefreshTokenAPIHelper _httpAPI;
        /// <summary>
        /// Serves both as the default shown for pMaxResults and as the $top page size in every
        /// paged request built here.
        /// </summary>
        private readonly int DEFAULT_MAX_RESULTS = 100;

        /// <summary>
        /// Per-request snapshot of the parameter values, filled inside the validation callback and
        /// then passed by value to WriteTable and the writers.
        /// </summary>
        private struct Inputs
        {
            internal string refresh_token;
            internal int? maxResults;
            internal string messageId;
            internal string searchQuery;
            internal string filterQuery;
            internal string folderId;
            internal string attachmentId;
            internal string targetPath;
            internal string calendarId;
        }

        /// <summary>
        /// Result of GetAttachment: the base64-decoded payload and the MIME type reported by the
        /// API, which may be null.
        /// </summary>
        private struct Attachment
        {
            public String ContentType;
            public byte[] Bytes;
        }

        public override string APIVersion => "v1.0";

        public override bool NeedCache => false;

        public override string Name => "Garvovex Outlook 365 Connector";

        public override string HelpUrl => APIConnectorInterfaces.APIConnectorBase.ConvertHelpIdToURL("helpid:Outlook365_connector");

        /// <summary>
        /// Column names for which GetAdditionalFields derives timestamp, date and time fields; the
        /// match is exact and case-sensitive.
        /// </summary>
        private static readonly IList<string> DATE_COLS = new List<string>
        {
            "start_dateTime",
            "end_dateTime",
            "createdDateTime",
            "receivedDateTime",
            "sentDateTime",
            "lastModifiedDateTime",
            "birthday"
        };

        /// <summary>
        /// Maps each allowed prompt setting to the value given to ClientDetails; NoPrompt maps to
        /// null, so no prompt value is sent. The keys also supply the dropdown's allowed values.
        /// </summary>
        private static readonly Dictionary<string, string> PromptKeyValuePairs = new Dictionary<string, string>
        {
            {CONSTS.NoPrompt, null },
            {CONSTS.ConsentPrompt, CONSTS.ConsentPrompt },
            {CONSTS.SelectAccountPrompt, CONSTS.SelectAccountPrompt }
        };

        /// <summary>
        /// Builds the OAuth2 plumbing, then the parameters, then the table definitions that use
        /// them. The order matters because pOauthToken needs _oauth2 and the tables reference the
        /// parameters.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);

            // Wrapped in a Func so the prompt setting is read when the OAuth2 implementation asks
            // for it, not when the connector is built. A blank setting falls back to
            // ConsentPrompt, and an unknown value throws instead of sending an arbitrary prompt.
            var clientDetailsFunc = new Func<MSGraphOAuth2Implementation.ClientDetails>(() =>
            {
                var userValue = (Settings.GetSetting(CONSTS.PromptSettingKey) as string);

                if (String.IsNullOrWhiteSpace(userValue))
                {
                    userValue = CONSTS.ConsentPrompt;
                }

                if (!PromptKeyValuePairs.ContainsKey(userValue))
                {
                    throw new APIConnectorException("Could not find key '" + userValue + "' in valid prompt values.", this, null);
                }

                return new MSGraphOAuth2Implementation.ClientDetails(PromptKeyValuePairs[userValue]);
            });

            // Scopes are space-separated in a single string; offline_access is the scope under
            // which a refresh token is issued, and the tables here rely on that token.
            _oauth2 = new MSGraphOAuth2Implementation(clientId, clientSecret,
                "offline_access calendars.read calendars.read.shared " +
                "contacts.read contacts.read.shared files.read files.read.all mail.read mail.read.shared user.read user.readbasic.all",
                clientDetailsFunc, HostServices.APICallTracker, Logger);

            // The helper gets the same _oauth2 instance, so token refreshes and API calls share
            // one client configuration.
            _httpAPI = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2);

            pOauthToken = new ParameterOAuth2Token(_oauth2);

            // Prompt level is both a script and a connection parameter; its allowed values come
            // from the PromptKeyValuePairs keys, which keeps the dropdown and the lookup in the
            // Func in step.
            pPrompt = new ParameterSimple(CONSTS.PromptSettingKey)
            {
                Label = "Prompt / consent level",
                ParameterMode = eInputParameterMode.SCRIPT_AND_CONNECTION_PARAMETER,
                Type = eInputParameterType.Text,
                UiType = eParameterExUIType.Dropdown,
                DefaultValue = CONSTS.ConsentPrompt,
                InitialUIValue = CONSTS.ConsentPrompt,
                Notes = "The default behaviour is to prompt for consent. If your admin has already granted permission for you, use '" + CONSTS.NoPrompt + "'.",
                IsConnectionParam = true
            }.SetPossibleValues(PromptKeyValuePairs.Select(kvp => kvp.Key).ToArray());

                pOauthToken.DependentParameters.Add(pPrompt);

            // Minimum 1 rejects zero or negative limits. The value caps the total rows written;
            // the page size stays at DEFAULT_MAX_RESULTS.
            pMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max Results",
                Type = eInputParameterType.Numeric,
                Minimum = 1,
                DefaultValue = DEFAULT_MAX_RESULTS.ToString()
            };

            pMessageId = new ParameterSimple("messageID")
            {
                Label = "Message ID",
                Notes = "Email ID from Mail table"
            };

            pAttachmentID = new ParameterSimple("attachmentID")
            {
                Label = "Attachment ID",
                Notes = "Email ID from Attachments table"
            };

            pTargetPath = new ParameterSimple("targetPath")
            {
                Label = "Target path",
                Notes = "Path to download file to. Include path and file name."
            };

            pSearch = new ParameterSimple("query")
            {
                Label = "Search Query",
                Notes = "Use the search query parameter to restrict the results. If you search messages and specify only a value, the search is carried out on the default search properties of from, subject, and body. A search request returns up to 250 results."
            };

            pFilter = new ParameterSimple("filter")
            {
                Label = "Filter Query",
                Notes = "e.g. 'IsRead eq false', 'HasAttachments eq true', 'receivedDateTime ge 2019-09-01'."
            };

            pFolderID = new ParameterSimple("folderID")
            {
                Label = "Folder ID",
                Notes = "You can use a folderId value from the MailFolders table or one of the well known values: Inbox, Drafts, SentItems, or DeletedItems."
            };

            pCalendarID = new ParameterSimple("calendarID")
            {
                Label = "Calendar ID",
                Notes = "You can retrieve this from the Id column in the Calendars table."
            };

            // The columns named here, authenticated and error_message, are the ones
            // WriteAuthCheckTable fills. The notes are built from GetRevokeAccessUrlList.
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("authenticated", "true", "error_message").AsOptional(pPrompt).AsRequired(pOauthToken)
              .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList())+CONSTS.MICROSOFT_AUTH_DESCRIPTION);

            ts.AddTableDefinition("MyProfile").AsRequired(pOauthToken)
              .SetNotes("Retrieve profile of the signed-in user.");

            ts.AddTableDefinition("MailFolders").AsRequired(pOauthToken).AsOptional(pFolderID)
              .SetNotes("Retrieve a list of folders in a user's mailbox, such as Inbox, Drafts, and Sent Items.");

            // AtMostOneOf stops search and filter from being combined at validation; the Mail case
            // in WriteTable would otherwise append both.
            ts.AddTableDefinition("Mail").AsRequired(pOauthToken).AsOptional(pFolderID, pMaxResults).AtMostOneOf(pSearch, pFilter)
              .SetNotes("Retrieve a list of messages from Outlook mail." +
                "<br />Note you can search messages by specifying message property names that are recognised by the Keyword Query Language (KQL) syntax - see " +
                "<a target='_blank' href='https://docs.microsoft.com/en-us/graph/query-parameters#search-parameter'>here</a> for examples.");

            ts.AddTableDefinition("Attachments").AsRequired(pOauthToken).AsRequired(pMessageId)
              .SetNotes("Read the properties and relationships of an attachment, attached to an event or message.");
            ts.AddTableDefinition("DownloadAttachment").AsRequired(pOauthToken).AsRequired(pMessageId, pAttachmentID, pTargetPath)
              .SetNotes("Downloads an attachment to disk.");
            // Marked as raw binary, so its output is the attachment bytes written by WriteRaw, not
            // a data table.
            ts.AddTableDefinition("GetAttachmentAsBinary").AsRequired(pOauthToken).AsRequired(pMessageId, pAttachmentID).SetIsRaw(TableDefinition.eRawDataType.BINARY)
              .SetNotes("Streams an attachment into Garvovex over HTTP.");

            ts.AddTableDefinition("Calendars").AsRequired(pOauthToken).AsOptional(pMaxResults)
              .SetNotes("Retrieve a list all the user's calendars.");

            ts.AddTableDefinition("EventsForCalendar").AsRequired(pOauthToken).AsOptional(pCalendarID, pMaxResults)
              .SetNotes("Retrieve a list of events in a calendar. " +
                "The list contains single instance meetings and series masters. If you do not enter a calendar ID it will retrieve events for your own calendar.");

            ts.AddTableDefinition("AllEvents").AsRequired(pOauthToken).AsOptional(pMaxResults)
              .SetNotes("Retrieve a list of all events from all calendars that the logged in user have access too.");

            ts.AddTableDefinition("Contacts").AsRequired(pOauthToken).AsOptional(pMaxResults)
                .SetNotes("Retrieve a list of contacts.");

            ts.AddTableDefinition("Users").AsRequired(pOauthToken).AsOptional(pMaxResults).SetNotes("Retrieve a list of users.");

            // Has no case in WriteTable, so a request for it reaches the default branch and throws
            // the unsupported-table exception.
            ts.AddTableDefinition("OtherData").SetNotes("Please contact us if you have specific requirements.");
        }

        /// <summary>
        /// Entry point for each table request: normalises the table name, takes a parameter
        /// snapshot, enforces the presence of a token, then dispatches.
        /// </summary>
        protected override void onRequestTable(RequestPackage rp)
        {
            var inputs = new Inputs();

            // Change Calendar table name
            if(rp.TableName == "Calendar")
            {
                // An incoming table name of Calendar is served as EventsForCalendar, so both names
                // give the same output.
                rp.TableName = "EventsForCalendar";
            }
            
            // Reads happen inside this callback so that the shared parameter objects are validated
            // and read as one thread-safe step. The lambda assigns to the captured local inputs.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(rp, () =>
            {
                inputs.refresh_token = pOauthToken.refresh_token;
                inputs.maxResults = pMaxResults.CurrentValueAsInt();
                inputs.messageId = pMessageId.CurrentValue;
                inputs.folderId = pFolderID.CurrentValue;
                inputs.searchQuery = pSearch.CurrentValue;
                inputs.filterQuery = pFilter.CurrentValue;
                inputs.attachmentId = pAttachmentID.CurrentValue;
                inputs.targetPath = pTargetPath.CurrentValue;
                inputs.calendarId = pCalendarID.CurrentValue;
            });

            // With no token, tables that declare the token parameter show a balloon. All of them
            // except CanAuthenticate then throw; CanAuthenticate goes on and writes a false row.
            // Tables without the token parameter pass straight to WriteTable.
            if (String.IsNullOrEmpty(inputs.refresh_token))
            {
                if (tableSet.ContainsTableAndParameter(rp.TableName, pOauthToken))
                {
                    HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");

                    if (!rp.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                    {
                        throw new APIConnectorException("No refresh_token found for " + Name, this, null);
                    }
                }
            }

            WriteTable(rp, rp.TableName, inputs);
        }

        /// <summary>
        /// Maps each supported table name to its endpoint and writer. Cases must match the names
        /// registered in PopulateTableSet exactly; any other name throws.
        /// </summary>
        private void WriteTable(RequestPackage rp, string tableName, Inputs i)
        {
            switch (tableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(rp, i);
                    break;

                case "Mail":
                    {
                        // A blank folderId lists messages across the whole mailbox; otherwise it
                        // is inserted into the path as given, without encoding.
                        var url = String.IsNullOrWhiteSpace(i.folderId) ? API_URL_ROOT + "/me/messages"
                            : API_URL_ROOT + "/me/mailFolders/" + i.folderId + "/messages";

                        if (!String.IsNullOrWhiteSpace(i.searchQuery))
                        {
                            // The search term is URL-encoded and then wrapped in double quotes.
                            // Separator chooses ? for the first query option and & after it, so
                            // search and filter can be applied in either order.
                            url += Separator(url) + "$search=\"" + Web.UrlEncode(i.searchQuery) + "\"";
                        }

                        if (!String.IsNullOrWhiteSpace(i.filterQuery))
                        {
                            url += Separator(url) + "$filter=" + Web.UrlEncode(i.filterQuery);
                        }

                        // Mail rows sit under the value array; the user's maxResults caps the
                        // total across pages.
                        WritePagedTable(url, rp, i.refresh_token, i.maxResults,
                            SELS.Message, "value", null);
                        break;
                    }

                case "MailFolders":
                    {
                        var url = String.IsNullOrWhiteSpace(i.folderId) ? API_URL_ROOT + "/me/mailFolders"
                            : API_URL_ROOT + "/me/mailFolders/" + i.folderId + "/childFolders";

                        // Null maxResults means WritePagedTable adds no $top and keeps following
                        // nextLink until the folder list ends or the request is cancelled.
                        WritePagedTable(url, rp, i.refresh_token, null,
                           SELS.MailFolder, "value", null);
                        break;
                    }

                case "Attachments":
                    {
                        // $select limits each attachment to the listed properties; messageId is
                        // appended to the path without encoding.
                        var url = API_URL_ROOT + "/me/messages/" + i.messageId + "/attachments?$select=name,id,size,contenttype,lastModifiedDateTime,isInline";

                        WritePagedTable(url, rp, i.refresh_token, null,
                           SELS.Attachment, "value", null);
                        break;
                    }

                case "DownloadAttachment":
                {
                    // Any failure, including a refused path, is caught and written as the status
                    // text of a single row, so the table always returns one row with the target
                    // path. A successful write gives status OK.
                    using (var dt = DataHelper.CreateEmptyDataTable("status", "path"))
                    {
                        try
                        {
                            // The path is checked before the download, so a disallowed path never
                            // causes an API call or a file write.
                            HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.targetPath);

                            var bytes = GetAttachment(rp.TableName, i).Bytes;

                            File.WriteAllBytes(i.targetPath, bytes);

                            dt.Rows.Add("OK", i.targetPath);
                        }
                        catch (Exception ex)
                        {
                            // When a web exception is found in the chain, its summary is used in
                            // place of the bare exception message.
                            var webEx = WebExceptionDetails.FindAndParseWebException(ex);

                            var status = webEx == null ? ex.Message : webEx.GetAsSummaryString(", ", false);

                            dt.Rows.Add(status, i.targetPath);
                        }

                        rp.WriteSingle(dt);
                    }

                    break;
                }

                case "GetAttachmentAsBinary":
                {
                    // Unlike DownloadAttachment, failures are not caught here and reach the
                    // caller.
                    var att = GetAttachment(rp.TableName, i);

                    rp.WriteRaw(att.Bytes, att.ContentType);
                    break;
                }

                case "MyProfile":
                    {
                        // WriteSimpleTable gets a null node path, so the XPath is just DATA and
                        // the single profile object becomes the table's row.
                        var url = API_URL_ROOT + "/me/";

                        WriteSimpleTable(url, rp, i, SELS.UserProfile, null);
                        break;
                    }

                case "Calendars":
                    {
                        var url = API_URL_ROOT + "/me/calendars";

                        WritePagedTable(url, rp, i.refresh_token, i.maxResults,
                            SELS.Calendars, "value");

                        break;
                    }

                case "EventsForCalendar":
                    {
                        var url = API_URL_ROOT;

                        // A user-supplied calendar ID is URL-encoded; without one, the signed-in
                        // user's default calendar is used.
                        if (!String.IsNullOrWhiteSpace(i.calendarId))
                        {
                            url += "/me/calendars/" + Web.UrlEncode(i.calendarId) + "/events";
                        }
                        else
                        {
                            url += "/me/calendar/events";
                        }

                        WritePagedTable(url, rp, i.refresh_token, i.maxResults,
                            SELS.Event, "value");

                        break;
                    }

                case "AllEvents":
                    {
                        // Paging runs over every calendar and every calendar's events, so it has
                        // its own writer.
                        WriteAllEventsTable(rp, i);

                        break;
                    }

                case "Contacts":
                    {
                        var url = API_URL_ROOT + "/me/contacts";

                        WritePagedTable(url, rp, i.refresh_token, i.maxResults,
                            SELS.Contact, "value");

                        break;
                    }

                case "Users":
                    {
                        var url = API_URL_ROOT + "/users";

                        WritePagedTable(url, rp, i.refresh_token, i.maxResults,
                            SELS.User, "value");

                        break;
                    }

                default:
                    throw new APIConnectorUnsupportedTableException(this, tableName);
            }
        }

        /// <summary>
        /// Fetches one attachment object, converts it to XML and base64-decodes its contentBytes
        /// node. If that node is missing, node is null and reading InnerText throws. A missing
        /// contentType gives a null ContentType.
        /// </summary>
        private Attachment GetAttachment(string tableName, Inputs i)
        {
            var url = API_URL_ROOT + "/me/messages/" + i.messageId + "/attachments/" + i.attachmentId;

            var str = _httpAPI.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(tableName)).ReadString();

            var doc = DataHelper.ConvertJsonToXml(str);

            var node = doc.SelectSingleNode("//contentBytes");

            return new Attachment
            {
                Bytes = Convert.FromBase64String(node.InnerText),
                ContentType = doc.SelectSingleNode("//contentType")?.InnerText
            };
        }

        /// <summary>
        /// Writes a single row showing whether the refresh token yields an access token. An
        /// exception from the token call is written as the error message, not thrown.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, Inputs inputs)
        {
            using (var dt = new System.Data.DataTable())
            {
                dt.Columns.Add("authenticated");
                dt.Columns.Add("error_message");

                if (String.IsNullOrEmpty(inputs.refresh_token))
                {
                    dt.Rows.Add("false", "No refresh_token found.");
                }
                else
                {
                    try
                    {
                        // The time is taken before the token call so that TrackAPICall records
                        // when the request started.
                        var now = DateTime.Now;

                        var t = _httpAPI.GetCurrentToken(inputs.refresh_token, true);

                        TrackAPICall(now, TrackingInfo.Table(r.TableName));

                        if (!String.IsNullOrEmpty(t.AccessToken))
                        {
                            dt.Rows.Add("true", "NA");
                        }
                        else
                        {
                            dt.Rows.Add("false", "Can't retrieve token for refresh_token");
                        }
                    }
                    catch (Exception ex)
                    {
                        dt.Rows.Add("false", ex.Message);
                    }
                }

                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// For a listed date column, adds derived fields built from string slices of the ISO value.
        /// For example 2019-09-01T10:20:30Z gives left 10 = 2019-09-01 and mid from 12 for 8 =
        /// 10:20:30, so the timestamp is 2019-09-01 10:20:30. Other columns return null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (DATE_COLS.Contains(columnName))
            {
                return new string[]
                {
                    GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)",
                        "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)",
                        "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)",
                        "hh:mm:ss", qualifier, columnName)
                };
            }

            return null;
        }

        /// <summary>
        /// Joins path parts with slashes and skips null parts, e.g. (DATA, value) gives DATA/value
        /// and (DATA, null) gives DATA.
        /// </summary>
        private string BuildXPath(string baseDATA, string nodeXPath, string subNodeXpath = null)
        {
            return baseDATA
                + (nodeXPath == null ? "" : "/" + nodeXPath)
                + (subNodeXpath == null ? "" : "/" + subNodeXpath);
        }

        /// <summary>
        /// Picks the query-string joiner from whether the URL already has a query.
        /// </summary>
        private static string Separator(string url)
        {
            return url.Contains("?") ? "&" : "?";
        }

        /// <summary>
        /// One GET with no paging; all selected nodes are written in one WriteSingle call. A null
        /// node collection throws.
        /// </summary>
        private void WriteSimpleTable(string url, RequestPackage r, Inputs inputs,
               List<Selector> selectors, string nodeXPath, string subNodeXpath = null)
        {
            var fullNodeXPath = BuildXPath("DATA", nodeXPath, subNodeXpath);

            var str = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName))
                .ReadString();

            var doc = DataHelper.ConvertJsonToXml(str);

            var nodes = doc.SafeSelectNodes(fullNodeXPath);

            if (nodes == null)
            {
                throw new APIConnectorException("Null nodes collection returned for table " + r.TableName + ".", this);
            }

            using (var dt = DataHelper.ConvertToDataTable(nodes, selectors))
            {
                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// Follows odata.nextLink pages until there is no link, the row cap is reached, or progress
        /// is cancelled. When maxResults is set, $top is always DEFAULT_MAX_RESULTS, so maxResults
        /// 250 gives pages of 100, 100 and then 50 kept after WriteRows trims. $count=true asks for
        /// a total count for the progress display.
        /// </summary>
        private void WritePagedTable(string startUrl, RequestPackage rp, string refreshToken, int? maxResults,
               List<Selector> selectors, string nodeXPath, string subNodeXpath = null)
        {
            startUrl += maxResults.HasValue
                ? $"{Separator(startUrl)}$top={DEFAULT_MAX_RESULTS}&$count=true"
                : $"{Separator(startUrl)}$count=true";

            var fullNodeXPath = BuildXPath("DATA", nodeXPath, subNodeXpath);

            var currentPage = 0;
            var totalRowsRetrieved = 0;
            var url = startUrl;
            var totalToGet = 0;

            while (!rp.Progress.Cancelled)
            {
                currentPage++;

                var str = _httpAPI.GetWithRefreshToken(url, refreshToken, TrackingInfo.TableAndPage(rp.TableName, currentPage))
                    .ReadString();

                var doc = DataHelper.ConvertJsonToXml(str);

                //write total - if required
                if (currentPage == 1)
                {
                    // The total is read from the odata.count attribute on the DATA root of the
                    // converted XML. When it is absent or unparsable, TryParse leaves totalToGet
                    // at 0.
                    var att = doc.SelectSingleNode("DATA")?.Attributes;

                    if (att != null)
                    {
                        int.TryParse(att["odata.count"]?.Value, out totalToGet);
                    }

                    // The effective total is the smaller of the count and the cap: count 40 with
                    // cap 100 gives 40. With no count and a cap of 100 it gives 100. With neither
                    // it stays 0, which means unknown.
                    if (totalToGet > 0 && maxResults.HasValue)
                    {
                        totalToGet = new[] { totalToGet, maxResults.Value }.Min();
                    }
                    else if (maxResults.HasValue)
                    {
                        totalToGet = maxResults.Value;
                    }
                }

                totalRowsRetrieved = WriteRows(doc, rp, selectors, fullNodeXPath, currentPage, totalToGet, totalRowsRetrieved);

                // A missing nextLink ends paging even below the cap; reaching the cap ends it even
                // when more pages exist.
                var nextLinkNode = doc.SelectSingleNode("DATA/@odata.nextLink");

                if (nextLinkNode == null || (maxResults.HasValue && totalRowsRetrieved >= maxResults.Value))
                {
                    break;
                }

                url = nextLinkNode.InnerText;
            }
        }

        /// <summary>
        /// Selects this page's rows, drops any beyond totalToGet, appends them with rp.Write and
        /// updates progress. It returns the new running total. For example, totalToGet 250, 200
        /// already written and 100 on the page gives take 50 and returns 250.
        /// </summary>
        private int WriteRows(XmlDocument doc, RequestPackage rp, List<Selector> selectors, string fullNodeXPath, int currentPage,
            int totalToGet, int totalRowsRetrieved, string calendarId = null)
        {
            var nodes = doc.SafeSelectNodes(fullNodeXPath);

            if (nodes == null)
            {
                throw new APIConnectorException($"Null nodes collection returned for table {rp.TableName} on page {currentPage}.", this);
            }

            // Trimming applies only when a positive total is known; with 0 every node on the page
            // is written.
            if (totalToGet > 0 && nodes.Count() + totalRowsRetrieved > totalToGet)
            {
                var take = totalToGet - totalRowsRetrieved;

                nodes = nodes.Take(take).ToList();
            }

            totalRowsRetrieved += nodes.Count();

            using (var dt = DataHelper.ConvertToDataTable(nodes, selectors))
            {
                if (calendarId != null)
                {
                    // A constant column whose DefaultValue fills every row, so each event row
                    // records which calendar it came from.
                    var calendarIdCol = new System.Data.DataColumn("calendarId", typeof(string))
                    {
                        DefaultValue = calendarId
                    };

                    dt.Columns.Add(calendarIdCol);
                }

                rp.Write(dt);
            }

            // Progress is shown as a fraction only when the total is known; otherwise only the
            // running count is shown.
            if (totalToGet > 0)
            {
                rp.Progress.Set(totalToGet, totalRowsRetrieved, $"Retrieved {totalRowsRetrieved} of {totalToGet} results.");
            }
            else
            {
                rp.Progress.Set(0, 0, $"Retrieved {totalRowsRetrieved} results.");
            }

            return totalRowsRetrieved;
        }

        /// <summary>
        /// Nested paging: the outer loop pages through calendars and the inner loop pages through
        /// each calendar's events. All events go into one output tagged with calendarId. maxResults
        /// caps the combined row count across all calendars, and cancellation or reaching the cap
        /// returns at once.
        /// </summary>
        private void WriteAllEventsTable(RequestPackage rp, Inputs i)
        {
            var startUrl = $"{API_URL_ROOT}/me/calendars?$top={DEFAULT_MAX_RESULTS}&$count=true";

            var currentPage = 0;
            var totalRowsRetrieved = 0;
            var url = startUrl;

            while (!rp.Progress.Cancelled)
            {
                currentPage++;

                var str = _httpAPI.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(rp.TableName))
                    .ReadString();

                var doc = DataHelper.ConvertJsonToXml(str);

                var nodes = doc.SafeSelectNodes("DATA/value");

                if (nodes == null)
                {
                    throw new APIConnectorException(
                        $"Null nodes collection returned for table {rp.TableName} on page {currentPage}.", this);
                }

                foreach (var node in nodes)
                {
                    // The calendar's id node supplies both the events path and the calendarId
                    // column value.
                    var calendarId = node.SelectSingleNode("id")?.InnerText;

                    var calStartUrl = $"{API_URL_ROOT}/me/calendars/{Web.UrlEncode(calendarId)}/events" +
                                      $"?$top={DEFAULT_MAX_RESULTS}";

                    while (!rp.Progress.Cancelled)
                    {
                        // Tracking uses the outer loop's page number, so every events page of one
                        // calendar page shares that number.
                        var str2 = _httpAPI.GetWithRefreshToken(calStartUrl, i.refresh_token, TrackingInfo.TableAndPage(rp.TableName, currentPage))
                            .ReadString();

                        var doc2 = DataHelper.ConvertJsonToXml(str2);


                        //write total - if required
                            var totalToGet = 0;
                            // The total is worked out again for each events page from that page's
                            // own count and the cap, with the same min rule as WritePagedTable.
                            var att = doc2.SelectSingleNode("DATA")?.Attributes;

                            if (att != null)
                            {
                                int.TryParse(att["odata.count"]?.Value, out totalToGet);
                            }

                            if (totalToGet > 0 && i.maxResults.HasValue)
                            {
                                totalToGet = new[] { totalToGet, i.maxResults.Value }.Min();
                            }
                            else if (i.maxResults.HasValue)
                            {
                                totalToGet = i.maxResults.Value;
                            }
                        

                        // Checked again after the fetch so that a cancelled request writes no
                        // further rows.
                        if (rp.Progress.Cancelled)
                        {
                            return;
                        }

                        totalRowsRetrieved = WriteRows(doc2, rp, SELS.Event, "DATA/value", currentPage,
                            totalToGet, totalRowsRetrieved, calendarId);

                        // totalRowsRetrieved runs across calendars, so once the cap is reached the
                        // remaining calendars are skipped.
                        if (i.maxResults.HasValue && totalRowsRetrieved >= i.maxResults.Value)
                        {
                            return;
                        }

                        var nextLinkNode2 = doc2.SelectSingleNode("DATA/@odata.nextLink");

                        if (nextLinkNode2 == null)
                        {
                            break;
                        }

                        calStartUrl = nextLinkNode2.InnerText;
                    }
                }

                // After all calendars on this page are done, the next page of calendars is
                // fetched, if there is one.
                var nextLinkNode = doc.SelectSingleNode("DATA/@odata.nextLink");

                if (nextLinkNode == null)
                {
                    break;
                }

                url = nextLinkNode.InnerText;
            }
        }

        /// <summary>
        /// Declares the OAuth2 endpoints, with duplicates removed, plus the API root as the hosts
        /// this connector contacts.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            return new SimpleRequiredPermissionsList(_oauth2.GetOAuthUrls().Distinct().ToArray())
                .AddIfNotPresent(API_URL_ROOT);
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.FREE;
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("Office 365 Service health", "https://portal.office.com/servicestatus");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return new List<UsefulLink>
            {
                new UsefulLink("Mail API docs", "https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/mail_api_overview"),
                new UsefulLink("Calendar API docs", "https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/calendar"),
                new UsefulLink("Contact API docs", "https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/contact"),
                new UsefulLink("People and Users API docs", "https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/social_overview")
            };
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Changelog", "https://developer.microsoft.com/en-us/graph/docs/concepts/changelog");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Microsoft APIs Terms of Use", "https://docs.microsoft.com/en-us/legal/microsoft-apis/terms-of-use");
        }

        /// <summary>
        /// These links are also built into the CanAuthenticate notes in PopulateTableSet.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return new List<UsefulLink>
            {
                new UsefulLink("Personal Account", "https://account.live.com/consent/Manage"),
                new UsefulLink("Business Account", "https://portal.office.com/account/#apps"),
            };

        }

    }
}
