/*
 * Exposes mail, mail folders, attachments, calendar events, contacts, the signed-in profile and
 * directory users from Microsoft Graph as named tables. PopulateTableSet must run first: it builds
 * the OAuth2 implementation and HTTP helper that every request uses, and declares each table with
 * its parameters. onRequestTable copies the shared parameter values into a per-request Inputs
 * object, checks for a refresh token, and hands off to WriteTable, which builds a Graph URL for
 * the table name. Most tables then go through WritePagedTable, which follows next links and caps
 * the row count; the profile and attachment tables make one request each.
 */
namespace Office365Connector
{
    using APIConnectorInterfaces;
    using APIConnectorInterfaces.Exceptions;
    using APIConnectorInterfaces.Helpers;
    using APIConnectorInterfaces.HTTP_and_Authorisation;
    using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
    using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
    using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
    using APIConnectorInterfaces.Interfaces.Connector_Services;
    using APIConnectorInterfaces.Tables_and_Data.Parameters;
    using APIConnectorInterfaces.Tables_and_Data.Sels;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using SELS = global::Outlook365Connector.SELS;

    public class Outlook365Connector : APIConnectorBase
    {
        /// <summary>
        /// Prefix for every request URL built here, and also added to the list returned by
        /// GetRequiredPermissions.
        /// </summary>
        private static readonly string API_URL_ROOT = "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// Column names that get derived timestamp, date and time fields in GetAdditionalFields;
        /// the lookup uses List.Contains, so a match must be exact and case-sensitive.
        /// </summary>
        private static readonly IList<string> DATE_COLS = new List<string>
        {
            "start_dateTime",
            "end_dateTime",
            "createdDateTime",
            "receivedDateTime",
            "sentDateTime",
            "lastModifiedDateTime",
            "birthday",
        };

        private ParameterSimple pMaxResults;
        /// <summary>
        /// Only used as the parameter's default text; the page size sent to Graph is a separate,
        /// fixed $top=100.
        /// </summary>
        private readonly int DEFAULT_MAX_RESULTS = 100;
        private ParameterSimple pMessageId;
        private ParameterSimple pSearch;
        private ParameterSimple pFilter;
        private ParameterSimple pFolderID;
        private ParameterSimple pAttachmentID;
        private ParameterSimple pTargetPath;
        private ParameterOAuth2Token pOauthToken;
        /// <summary>
        /// Set in PopulateTableSet and read by GetRequiredPermissions, so that method depends on
        /// the table set having been populated.
        /// </summary>
        private IOAuth2ImplementationRefreshToken _oauth2;
        /// <summary>
        /// Every Graph GET goes through this helper, which trades the stored refresh token for an
        /// access token via _oauth2.
        /// </summary>
        private IOAuth2WithRefreshTokenAPIHelper _httpAPI;
        public override string APIVersion => "v1.0";

        public override bool NeedCache => false;

        public override string Name => "Garvovex Outlook 365 Connector";

        public override string HelpUrl => "";

        protected override void PopulateTableSet(TableSet ts)
        {
            var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            // The scope string is space-separated; offline_access is the scope under which refresh
            // tokens are issued, and every table here depends on a refresh token.
            _oauth2 = new MSGraphOAuth2Implementation(
                clientId: clientId,
                clientSecret: clientSecret,
                dataAccessNeeded: "offline_access calendars.read calendars.read.shared contacts.read contacts.read.shared files.read files.read.all mail.read mail.read.shared user.read user.readbasic.all",
                apiTracker: HostServices.APICallTracker,
                logger: Logger);

            _httpAPI = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2);

            pOauthToken = new ParameterOAuth2Token(_oauth2);

            // Minimum = 1 means a zero or negative value is rejected by parameter validation
            // rather than reaching the paging loop.
            pMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max Results",
                Type = eInputParameterType._int,
                Minimum = 1,
                DefaultValue = DEFAULT_MAX_RESULTS.ToString()
            };

            pMessageId = new ParameterSimple("messageID")
            {
                Label = "Message ID",
                Notes = "Email ID from Mail table",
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
                Notes = "Use the search query parameter to restrict the results of a request to match a search criterion. If you do a search on messages and specify only a value, the search is carried out on the default search properties of from, subject, and body. A search request returns up to 250 results."
            };

            pFilter = new ParameterSimple("filter")
            {
                Label = "Filter Query",
                Notes = "e.g. 'IsRead eq false', 'HasAttachments eq true', 'DateTimeReceived ge 2014-09-01'."
            };

            pFolderID = new ParameterSimple("folderID")
            {
                Label = "Folder ID",
                Notes = "You can use a folderId value from the MailFolders table or one of the well known values: Inbox, Drafts, SentItems, or DeletedItems."
            };

            // Required Tables

            var tdCanAuthenticate = ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pOauthToken)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()) + CONSTS.MICROSOFT_AUTH_DESCRIPTION);

            // Single object rather than a list, so WriteTable uses WriteSimpleTable for it instead
            // of the paging path.
            var tdOtherData = ts.AddTableDefinition("MyProfile")
                .AsRequired(pOauthToken)
                .SetNotes("Retrieve profile of the signed-in user.");

            var tdMailFolders = ts.AddTableDefinition("MailFolders")
                .AsRequired(pOauthToken)
                .AsOptional(pFolderID)
                .SetNotes("Retrieve a list of folders in a user's mailbox, such as Inbox, Drafts, and Sent Items.");

            // Search and filter are declared mutually exclusive here; WriteTable itself would
            // append both if both arrived.
            var tdMessages = ts.AddTableDefinition("Mail")
                .AsRequired(pOauthToken)
                .AsOptional(pFolderID, pMaxResults)
                .AtMostOneOf(pSearch, pFilter)
                .SetNotes("Retrieve a list of messages from Outlook mail.");

            var tdAttachements = ts.AddTableDefinition("Attachments")
                .AsRequired(pOauthToken)
                .AsRequired(pMessageId)
                .SetNotes("Read the properties and relationships of an attachment, attached to an event or message.");

            var tdDownloadAttachment = ts.AddTableDefinition("DownloadAttachment")
                .AsRequired(pOauthToken)
                .AsRequired(pMessageId, pAttachmentID, pTargetPath)
                .SetNotes("Downloads an attachment to disk.");

            // Marked raw, so the result is written as bytes with a content type instead of a
            // DataTable.
            var tdGetAttachmentAsBinary = ts.AddTableDefinition("GetAttachmentAsBinary")
                .AsRequired(pOauthToken)
                .AsRequired(pMessageId, pAttachmentID)
                .SetIsRaw()
                .SetNotes("Streams an attachment into Garvovex over HTTP.");

            var tdEvents = ts.AddTableDefinition("Calendar")
                .AsRequired(pOauthToken)
                .AsOptional(pMaxResults)
                .SetNotes("Retrieve a list of events in a calendar. The list contains single instance meetings and series masters.");

            var tdContacts = ts.AddTableDefinition("Contacts")
                .AsRequired(pOauthToken)
                .AsOptional(pMaxResults)
                .SetNotes("Retrieve a list of contacts.");

            var tdOtherUser = ts.AddTableDefinition("Users")
                .AsRequired(pOauthToken)
                .AsOptional(pMaxResults)
                .SetNotes("Retrieve a list of users.");

            // Has no parameters and no case in WriteTable, so requesting it ends in
            // APIConnectorUnsupportedTableException.
            var tdOthers = ts.AddTableDefinition("OtherData")
                .SetNotes("Please contact us if you have specific requirements.");
        }

        protected override void onRequestTable(RequestPackage rp)
        {
            var inputs = new Inputs();

            // The parameter objects are fields shared by all requests, so their current values are
            // copied into this request's Inputs inside the callback, and everything after reads
            // only that copy.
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
            });

            if (string.IsNullOrEmpty(inputs.refresh_token))
            {
                // Only tables that declare the token parameter are checked; for them a missing
                // token shows a balloon.
                if (tableSet.ContainsTableAndParameter(rp.TableName, pOauthToken))
                {
                    HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                    // CanAuthenticate is let through so it can report "false" as a row instead of
                    // failing the request.
                    if (!rp.TableName.EXT_AreSameLetters("CanAuthenticate"))
                        throw new APIConnectorException("No refresh_token found for " + Name, this, null);
                }
            }

            WriteTable(rp, rp.TableName, inputs);
        }

        private void WriteTable(RequestPackage rp, string tableName, Inputs i)
        {
            switch (tableName)
            {
                case "CanAuthenticate": WriteAuthCheckTable(rp, i); break;

                // messages
                case "Mail":
                    {
                        // A null, empty or whitespace folder ID reads messages across the whole
                        // mailbox; otherwise the ID is inserted into the folder path as given,
                        // without URL encoding.
                        string URL = string.IsNullOrWhiteSpace(i.folderId) ? API_URL_ROOT + "/me/messages" : API_URL_ROOT + "/me/mailFolders/" + i.folderId + "/messages";
                        // NextURLSepType puts "?" before the first query option and "&" before
                        // later ones, so a search gives ".../messages?$search=...&$top=100".
                        if (!string.IsNullOrEmpty(i.searchQuery)) URL += NextURLSepType(URL) + "$search=" + Web.UrlEncode(i.searchQuery);
                        if (!string.IsNullOrEmpty(i.filterQuery)) URL += NextURLSepType(URL) + "$filter=" + Web.UrlEncode(i.filterQuery);
                        // $top fixes the page size at 100; WritePagedTable then appends
                        // $count=true and enforces maxResults by trimming pages.
                        URL += NextURLSepType(URL) + "$top=100";
                        WritePagedTable(URL, rp, i.refresh_token, i.maxResults, SELS.Message, "value");
                    }
                    break;

                case "MailFolders":
                    {
                        // Unlike Mail, this uses IsNullOrEmpty, so a whitespace-only folder ID
                        // takes the childFolders path.
                        string URL = string.IsNullOrEmpty(i.folderId) ? API_URL_ROOT + "/me/mailFolders" : API_URL_ROOT + "/me/mailFolders/" + i.folderId + "/childFolders";
                        // maxResults is null here, so WritePagedTable keeps following next links
                        // until the server stops sending them.
                        WritePagedTable(URL, rp, i.refresh_token, null, SELS.MailFolder, "value");
                    }
                    break;

                case "Attachments":
                    {
                        // $select limits each attachment to the listed properties, leaving out the
                        // content bytes.
                        string URL = API_URL_ROOT + "/me/messages/" + i.messageId + "/attachments?$select=name,id,size,contenttype,lastModifiedDateTime,isInline";
                        WritePagedTable(URL, rp, i.refresh_token, null, SELS.Attachment, "value");
                    }
                    break;

                case "DownloadAttachment":
                    {
                        // Always writes exactly one row: "OK" with the path on success, or the
                        // error text with the path on any failure.
                        using (DataTable dt = DataHelper.CreateEmptyDataTable("status", "path"))
                        {
                            try
                            {
                                // The path check comes before the download, so a disallowed path
                                // fails without a Graph call and is reported in the status column.
                                HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.targetPath);
                                Atachment att = getAttachment(rp.TableName, i);
                                File.WriteAllBytes(i.targetPath, att.Bytes);
                                dt.Rows.Add("OK", i.targetPath);
                            }
                            catch (Exception ex)
                            {
                                // When a web exception is found in the chain, its parsed summary
                                // replaces the plain message.
                                var webEx = WebExceptionDetails.FindAndParseWebException(ex);
                                var ExMessage = webEx == null ? ex.Message : webEx.GetAsSummaryString(", ", false);
                                dt.Rows.Add(ExMessage, i.targetPath);
                            }
                            rp.WriteSingle(dt);
                        }
                    }
                    break;

                case "GetAttachmentAsBinary":
                    {
                        // Unlike DownloadAttachment, failures here are not caught and propagate to
                        // the caller.
                        Atachment att = getAttachment(rp.TableName, i);
                        rp.WriteRAW(att.Bytes, att.ContentType);
                    }
                    break;

                case "MyProfile":
                    {
                        string URL = API_URL_ROOT + "/me/";
                        // With a null node path the XPath is just "DATA", so the whole profile
                        // object becomes one row.
                        WriteSimpleTable(URL, rp, i, SELS.UserProfile, null);
                    }
                    break;

                case "Calendar":
                    {
                        string URL = API_URL_ROOT + "/me/calendar/events";
                        URL += NextURLSepType(URL) + "$top=100";
                        WritePagedTable(URL, rp, i.refresh_token, i.maxResults, SELS.Event, "value");
                    }
                    break;

                case "Contacts":
                    {
                        string URL = API_URL_ROOT + "/me/contacts";
                        URL += NextURLSepType(URL) + "$top=100";
                        WritePagedTable(URL, rp, i.refresh_token, i.maxResults, SELS.Contact, "value");
                    }
                    break;

                case "Users":
                    {
                        string URL = API_URL_ROOT + "/users";
                        URL += NextURLSepType(URL) + "$top=100";
                        WritePagedTable(URL, rp, i.refresh_token, i.maxResults, SELS.User, "value");
                    }
                    break;

                default: throw new APIConnectorUnsupportedTableException(this, tableName);
            }
        }

        /// <summary>
        /// Makes one GET for the attachment, converts the JSON to XML, takes the first contentBytes
        /// node anywhere in the document and Base64-decodes it; the content type is null when no
        /// contentType node exists.
        /// </summary>
        private Atachment getAttachment(String tableName, Inputs i)
        {
            String url = API_URL_ROOT + "/me/messages/" + i.messageId + "/attachments/" + i.attachmentId;
            var h = _httpAPI.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(tableName));
            var json = h.ReadString();
            var doc = DataHelper.ConvertJsonToXml(json);

            XmlNode contentNode = doc.SelectSingleNode("//contentBytes");
            String ret = contentNode.InnerText;
            XmlNode nodeContentType = doc.SelectSingleNode("//contentType");
            return new Atachment() { Bytes = Convert.FromBase64String(ret), ContentType = nodeContentType?.InnerText };
        }

        /// <summary>
        /// Always writes one row of authenticated/error_message; a missing token, an empty access
        /// token and a thrown exception all give "false" with a reason.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, Inputs inputs)
        {
            using (DataTable dt = new DataTable())
            {
                dt.Columns.Add("authenticated");
                dt.Columns.Add("error_message");

                if (string.IsNullOrEmpty(inputs.refresh_token))
                {
                    dt.Rows.Add("false", "No refresh_token found.");
                }
                else
                {
                    try
                    {
                        // do a check
                        var callToken = DateTime.Now;
                        // Obtaining a current access token forces the refresh-token exchange,
                        // which is the actual authentication test.
                        string token = _httpAPI.GetCurrentToken(inputs.refresh_token).AccessToken;
                        // The timestamp taken before the call is passed in so the tracked call is
                        // recorded from when the exchange started.
                        TrackAPICall(callToken, TrackingInfo.Table(r.TableName));
                        if (!string.IsNullOrEmpty(token))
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
        /// Returns null for any column not in DATE_COLS, which adds no extra fields.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            // Values are read as YYYY-MM-DDThh:mm:ss text: left(...,10) takes the date and
            // mid(...,12,8) skips the "T" at position 11 to take the time, and the timestamp joins
            // the two with a space.
            if (DATE_COLS.Contains(columnName))
                return new string[]
                {
                    GetAdditionalFieldsHelper.Timestamp("left(" + columnName + ", 10) & ' ' & mid(" + columnName + ", 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date("left(" + columnName + ", 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 12, 8)", "hh:mm:ss", qualifier, columnName),
                };
            return null;
        }

        /// <summary>
        /// Joins the non-null parts with "/"; for example ("DATA", "value") gives "DATA/value", and
        /// ("DATA", null) gives "DATA".
        /// </summary>
        private string buildXPath(string baseDATA, string nodeXPath, string subNodeXpath = null)
        {
            return baseDATA + (nodeXPath == null ? "" : "/" + nodeXPath) + (subNodeXpath == null ? "" : "/" + subNodeXpath);
        }

        /// <summary>
        /// Checks only for "?" anywhere in the URL, so it returns "&amp;" once any query option has
        /// been added.
        /// </summary>
        private static string NextURLSepType(string url)
        {
            return url.Contains("?") ? "&" : "?";
        }

        /// <summary>
        /// Makes one GET, converts the JSON to XML, selects the nodes at the built XPath and writes
        /// them as a single DataTable; a null node set is turned into an APIConnectorException.
        /// </summary>
        private void WriteSimpleTable(string url, RequestPackage r, Inputs inputs, List<Selector> selectors, string nodeXPath, string subNodeXpath = null)
        {
            var xpath = buildXPath("DATA", nodeXPath, subNodeXpath);

            var h = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName));
            var json = h.ReadString();
            var doc = DataHelper.ConvertJsonToXml(json);

            var nodes = doc.SafeSelectNodes(xpath);
            if (nodes == null) throw new APIConnectorException("Null nodes collection returned for table " + r.TableName + ".", this, null);
            using (var dt = DataHelper.ConvertToDataTable(nodes, selectors))
                r.WriteSingle(dt);
        }

        /// <summary>
        /// Fetches pages by following each response's next link and writes each page as it arrives,
        /// stopping when no next link remains, when the request is cancelled, or when maxResults
        /// rows have been written; rows past the target are trimmed from the last page.
        /// </summary>
        private void WritePagedTable(string startUrl, RequestPackage rp, string refreshToken, int? maxResults, List<Selector> selectors, string nodeXPath, string subNodeXpath = null)
        {
            // Added after the caller's $top so that the first page carries the total count used
            // for the progress bar and the row cap.
            startUrl += NextURLSepType(startUrl) + "$count=true";
            var xpath = buildXPath("DATA", nodeXPath, subNodeXpath);

            int pageNumber = 0;
            int totalRows = 0;
            string url = startUrl;
            int rowsToBeReturned = 0;
            while (true)
            {
                pageNumber++;
                var tInfo = TrackingInfo.TableAndPage(rp.TableName, pageNumber);
                var h = _httpAPI.GetWithRefreshToken(url, refreshToken, tInfo);

                var json = h.ReadString();

                // A cancel between fetch and parse drops the page just read instead of writing it.
                if (rp.Progress.Cancelled) break;

                var doc = DataHelper.ConvertJsonToXml(json);

                if (pageNumber == 1)
                {
                    // If the count is missing or unparsable, TryParse leaves 0, meaning "total
                    // unknown".
                    int.TryParse(doc.SelectSingleNode("DATA")?.Attributes["odata.count"]?.Value, out rowsToBeReturned);

                    // The target is the smaller of the reported total and maxResults; for example,
                    // a count of 250 with maxResults 150 gives 150, and a missing count with
                    // maxResults 150 also gives 150.
                    if (rowsToBeReturned > 0 && maxResults.HasValue)
                    {
                        rowsToBeReturned = new int[] { rowsToBeReturned, maxResults.Value }.Min();
                    }
                    else if (maxResults.HasValue)
                    {
                        rowsToBeReturned = maxResults.Value;
                    }
                }

                var nodes = doc.SafeSelectNodes(xpath);


                if (nodes == null) throw new APIConnectorException($"Null nodes collection returned for table {rp.TableName} on page {pageNumber}.", this, null);

                // Trims only the page that would overshoot: with a target of 150 and pages of 100,
                // page 1 keeps 100 and page 2 keeps 150 - 100 = 50.
                if (rowsToBeReturned > 0 && nodes.Count() + totalRows > rowsToBeReturned)
                {
                    var rowsToTake = rowsToBeReturned - totalRows;
                    nodes = nodes.Take(rowsToTake).ToList();
                }
                // totalRows counts rows actually written, which the progress message and the stop
                // test below both use.
                totalRows += nodes.Count();
                using (var dt = DataHelper.ConvertToDataTable(nodes, selectors))
                {
                    rp.Write(dt);
                }

                // With a known target the progress bar shows a fraction; otherwise it passes zeros
                // and reports only the running count.
                if (rowsToBeReturned > 0)
                {
                    rp.Progress.Set(rowsToBeReturned, totalRows, $"Retrieved {totalRows} of {rowsToBeReturned} results.");
                }
                else
                {
                    rp.Progress.Set(0, 0, $"Retrieved {totalRows} results.");
                }

                // get next
                var nextNode = doc.SelectSingleNode("DATA/@odata.nextLink");
                // Once totalRows reaches maxResults no further page is requested, even if a next
                // link is present.
                if (nextNode == null || rp.Progress.Cancelled || (maxResults.HasValue && totalRows >= maxResults.Value)) break;
                url = nextNode.InnerText;
            }
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            // Distinct drops repeated OAuth URLs, and the API root is added only if it is not
            // already listed.
            return new SimpleRequiredPermissionsList(_oauth2.GetOAuthUrls().Distinct().ToArray()).AddIfNotPresent(API_URL_ROOT);
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.ProfessionalPlus;
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("Office 365 Service health", "https://portal.office.com/servicestatus");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return new List<UsefulLink>{
                new UsefulLink("Mail API docs", "https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/mail_api_overview", ""),
                new UsefulLink("Calendar API docs", "https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/calendar", ""),
                new UsefulLink("Contact API docs", "https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/contact", ""),
                new UsefulLink("People and Users API docs", "https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/social_overview", ""),
            };
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Changelog", "https://developer.microsoft.com/en-us/graph/docs/concepts/changelog");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Microsoft Developer Services Agreement", "https://msdn.microsoft.com/en-US/cc300389");
        }

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return new List<UsefulLink>()
            {
                new UsefulLink("Personal Account", "https://account.live.com/consent/Manage", ""),
                new UsefulLink("Business Account", "https://portal.office.com/account/#apps", "")
            };
        }

        /// <summary>
        /// Per-request snapshot of parameter values, filled inside the validation callback so that
        /// later steps never touch the shared parameter fields.
        /// </summary>
        private class Inputs
        {
            public string refresh_token;
            public int? maxResults;
            public string messageId;
            public string searchQuery;
            public string filterQuery;
            public string folderId;
            internal string attachmentId;
            internal string targetPath;
        }

        /// <summary>
        /// Decoded attachment content together with its content type, which may be null;
        /// GetAttachmentAsBinary passes both to WriteRAW.
        /// </summary>
        private class Atachment
        {
            public string ContentType;
            public Byte[] Bytes;
        }

    }
}
