/*
 * Exposes a OneDrive account as a set of tables by calling the Microsoft Graph v1.0 REST API with
 * an OAuth2 refresh token. PopulateTableSet creates the OAuth2 implementation, the HTTP helper
 * with its retry strategy and the parameter objects, then declares each table with its required
 * and optional parameters. onRequestTable copies the validated parameter values into a per-request
 * Inputs object and dispatches on the table name. Listing tables go through WriteLoopedTable,
 * which follows next-link pages up to a row limit; single-object tables go through WriteTable; raw
 * and download tables go through getFile, which builds the content URL with getItemUrl.
 * PopulateTableSet has to run before any request, because every other method reads the fields it
 * sets.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace OneDriveConnectorV2
{
    public class OneDriveConnectorV2 : APIConnectorBase
    {
        /// <summary>
        /// Shared between the table declaration and the switch in onRequestTable, so both use the
        /// same table name.
        /// </summary>
        private const string FilesSharedWithMe = "FilesSharedWithMe";

        private static readonly string _APIVersion = "v1.0";

        /// <summary>
        /// Base URI for the UriBuilder calls in onRequestTable and getFile, which append the
        /// version and relative path themselves.
        /// </summary>
        private static readonly string RootUrl = "https://graph.microsoft.com/";

        /// <summary>
        /// Prefix for the fixed endpoints, such as /me/drives, and the permission entry added in
        /// GetRequiredPermissions.
        /// </summary>
        private static readonly string RootUrlWithVersion = RootUrl + _APIVersion;

        /// <summary>
        /// Keys are the choices offered in the prompt dropdown, and values are what the OAuth2
        /// client details receive. NoPrompt maps to null, so no prompt value is passed on for that
        /// choice.
        /// </summary>
        private static readonly Dictionary<string, string> PromptKeyValuePairs = new Dictionary<string, string>
        {
            [CONSTS.NoPrompt]       = null,
            [CONSTS.ConsentPrompt]  = CONSTS.ConsentPrompt,
            [CONSTS.SelectAccountPrompt] = CONSTS.SelectAccountPrompt
        };

        private ParameterSimple pMaxResults;

        private ParameterSimple pPrompt;

        private ParameterSimple pSearchItem;
        private ParameterSimple pFileId;
        private ParameterSimple pTargetPath;

        private ParameterSimple pFolderId;
        private ParameterSimple pDriveId;
        private ParameterSimple pFilePath;
        private ParameterSimple pFolderPath;
        private ParameterSimple pItemPath;
        private ParameterSimple pItemId;
        
        /// <summary>
        /// Wraps _oauth2 and carries the refresh token that onRequestTable reads for each request;
        /// the prompt parameter is registered as its dependent.
        /// </summary>
        private ParameterOAuth2Token pOauthToken;
        private IOAuth2ImplementationRefreshToken _oauth2;
        /// <summary>
        /// Every Graph request goes through this helper. It is created from _oauth2 in
        /// PopulateTableSet and gets the retry strategy from CreateRetryStrategy.
        /// </summary>
        private IOAuth2WithRefreshTokenAPIHelper _httpApi;

        public override string APIVersion => _APIVersion;

        public override bool NeedCache => false;

        /// <summary>
        /// Column names for which GetAdditionalFields derives timestamp, date and time fields from
        /// the ISO-style text value.
        /// </summary>
        private static readonly IList<string> DateCols = new List<string>
        {
            "createdDateTime",
            "lastModifiedDateTime",
            "fileSystemInfo_createdDateTime",
            "remoteItem_createdDateTime",
            "remoteItem_shared_sharedDateTime",
            "fileSystemInfo_createdDateTime",
            "fileSystemInfo_lastModifiedDateTime",
            "fileSystemInfo_lastAccessedDateTime",
            "remoteItem_fileSystemInfo_lastAccessedDateTime"
        };

        public override string Name
        {
            get
            {
                // Two display names are chosen by the host's IsRunningIntegratedInSense flag, so
                // the same code is labelled differently depending on where it is hosted.
                return HostServices.Environment.IsRunningIntegratedInSense
                    ? "Garvovex OneDrive Metadata Connector"
                    : "Garvovex OneDrive Connector V2";
            }
        }

        public override string HelpUrl => ConvertHelpIdToURL("helpid:OneDrive_connectorv2");

        public override string Description => base.Description + " NOTE - This will replace the 'Garvovex OneDrive Connector' v1.";
        
        /// <summary>
        /// Besides declaring tables, this sets up all the shared state (_oauth2, _httpApi and every
        /// parameter field), so the table definitions and requests depend on it having run first.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);

            _oauth2 = new MSGraphOAuth2Implementation(
                clientId,
                clientSecret,
                "offline_access Files.Read.All User.Read",
                () =>
                {
                    // The prompt setting is read through this callback each time the OAuth2
                    // implementation asks for client details, so a changed setting takes effect
                    // without rebuilding the implementation.
                    var setting = Settings.GetSetting(CONSTS.PromptSettingKey) as string;
                    // A blank or missing setting falls back to the consent prompt, the same as the
                    // parameter's default value.
                    if (string.IsNullOrWhiteSpace(setting)) setting = CONSTS.ConsentPrompt;

                    // Any value that is not a key of PromptKeyValuePairs is rejected here rather
                    // than passed on to the authorisation request.
                    if (!PromptKeyValuePairs.ContainsKey(setting))
                        throw new APIConnectorException($"Could not find key '{setting}' in valid prompt values.", this);

                    return new MSGraphOAuth2Implementation.ClientDetails(PromptKeyValuePairs[setting]);
                },
                HostServices.APICallTracker,
                Logger);

            _httpApi = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2);
            // The retry strategy is set on the underlying HTTP helper, so it applies to every
            // request made through _httpApi.
            _httpApi.UnderlyingHttpHelper.SetRetryStrategy(CreateRetryStrategy);

            pOauthToken = new ParameterOAuth2Token(_oauth2);

            pPrompt = new ParameterSimple(CONSTS.PromptSettingKey)
            {
                Label = "Prompt / consent level",
                ParameterMode = eInputParameterMode.hidden,
                Type = eInputParameterType.TEXT,
                UiType = eParameterExUIType.DropDownList,
                DefaultValue    = CONSTS.ConsentPrompt,
                InitialUIValue  = CONSTS.ConsentPrompt,
                Notes = @"The default behaviour is to prompt for consent. If your admin has already granted permission for you, use '"
                        + CONSTS.NoPrompt + "'.",
                IsConnectionParam = true
            }.SetPossibleValues(PromptKeyValuePairs.Select(kvp => kvp.Key).ToArray());
            // Registering the prompt as a dependent of the token parameter ties the consent level
            // to the token it produces.
            pOauthToken.DependentParameters.Add(pPrompt);

            pMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max Results",
                Type = eInputParameterType.INTEGER,
                Minimum = 1,
                Notes = $"Value should be greater than {1}."
            };

            pSearchItem = new ParameterSimple("searchItem")
            {
                Label = "Search Item",
                Notes = "The query text used to search for items. Values may be matched across several fields including filename, metadata, and file content."
            };

            pDriveId = new ParameterSimple("driveId")
            {
                Label = "Drive ID",
                Notes = "Note - this may be the ID of a drive you have access to shared items in (e.g. from the remoteItem_parentReference_driveId column of the FilesSharedWithMe table)."
            };
            pFileId = new ParameterSimple("fileId")
            {
                Label = "File ID",
                Notes = "Note - this may be the ID of a shared file (e.g. from the remoteItem_id column of the FilesSharedWithMe table)."
            };
            // Three parameters (file, folder and item path) share the request name "path". No
            // table definition declares more than one of them, so each table sees a single
            // meaning.
            pFilePath = new ParameterSimple("path", "filePath")
            {
                Label = "File path",
                Notes = "This will usually begin with a '/' - e.g. /My Folder/My File.csv"
            };
            pFolderId = new ParameterSimple("folderId")
            {
                Label = "Folder ID",
                ParameterMode = eInputParameterMode.optional,
                Type = eInputParameterType.TEXT,
                Notes = "The folder ID. Default value is root folder. Note - this may be the ID of a shared folder (e.g. from the remoteItem_id column of the FilesSharedWithMe table)."
            };
            pFolderPath = new ParameterSimple("path", "folderPath")
            {
                Label = "Folder path",
                Notes = "This will usually begin, but not end, with a '/' - e.g. /My Folder/My Sub Folder"
            };
            pItemPath = new ParameterSimple("path", "itemPath")
            {
                Label = "Path",
                Notes = "This will usually begin with a '/' - e.g. /My Folder/My Sub Folder or /My Folder/My File.csv"
            };
            pItemId = new ParameterSimple("id", "itemId")
            {
                Label = "Item ID",
                Notes = "Note - this may be the ID of a shared item (e.g. from the remoteItem_id column of the FilesSharedWithMe table)."
            };
            // Named "localPath" for the caller, but copied into Inputs.Path and used by
            // DownloadFile as the destination file on the local machine.
            pTargetPath = new ParameterSimple("localPath")
            {
                Label = "Target Path",
                ParameterMode = eInputParameterMode.optional,
                Type = eInputParameterType.TEXT,
                Notes = "The local path to download to (including filename and extension)."
            };
                        
            // The connection-check table reports its result in the authenticated and error_message
            // columns that WriteAuthCheckTable fills. The prompt is optional here so the consent
            // level can be chosen while authenticating.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                    .AsOptional(new[] { pPrompt })
                    .AsRequired(new [] { pOauthToken })
                .SetNotes($"{CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList())}{CONSTS.MICROSOFT_AUTH_DESCRIPTION}");

            ts.AddTableDefinition("Drives")
                .AsRequired(new[] { pOauthToken })
                .AsOptional(new[] { pMaxResults })
                .SetNotes("Retrieve the signed in user's drive.");

            // Folder ID and folder path are mutually exclusive. If neither is given, getItemUrl
            // resolves to the drive root, so the table lists the root's children.
            ts.AddTableDefinition("Items")
                .AsRequired(new[] { pOauthToken })
                .AsOptional(new[] { pDriveId })
                .AtMostOneOf(new[] { pFolderId, pFolderPath })
                .AsOptional(new[] { pMaxResults })
                .SetNotes("Retrieve a file, folder, or other item stored in a drive.");

            // Exactly one of item ID or item path is required, so getItemUrl never falls back to
            // the root for this table.
            ts.AddTableDefinition("Item")
                .AsRequired(new[] { pOauthToken })
                .AsOptional(new[] { pDriveId })
                .AsExactlyOneOf(new[] { pItemId, pItemPath })
                .SetNotes("Retrieve details for an item (e.g. file or folder)");

            ts.AddTableDefinition("SearchFiles")
                .AsRequired(new ParameterBase[] { pOauthToken, pSearchItem })
                .AsOptional(new[] { pMaxResults })
                .SetNotes("Search for items matching a query. You can search drive or files shared with the current user.");

            ts.AddTableDefinition("RecentFiles")
                .AsRequired(new[] { pOauthToken })
                .AsOptional(new[] { pMaxResults })
                .SetNotes("List a set of items that have been recently used by the signed in user.");

            ts.AddTableDefinition(FilesSharedWithMe)
                .AsRequired(new[] { pOauthToken })
                .AsOptional(new[] { pMaxResults })
                .SetNotes("Retrieve a collection of drive items that have been shared with the owner of the drive. To retrieve shared file details or content use the columns remoteItem_parentReference_driveId and remoteItem_id in other tables.");

            // The three file-content tables share the same file ID or path choice, which getFile
            // turns into a /content request.
            ts.AddTableDefinition("GetRawFileAsBinary")
                .AsRequired(new[] { pOauthToken })
                .AsOptional(new[] { pDriveId })
                .AsExactlyOneOf(new[] { pFileId, pFilePath })
                .SetIsRaw(TableDefinition.eRawDataType.BINARY)
                .SetNotes("Returns the raw contents of a file.");

            ts.AddTableDefinition("GetRawFileAsText")
                .AsRequired(new[] { pOauthToken })
                .AsOptional(new[] { pDriveId })
                .AsExactlyOneOf(new[] { pFileId, pFilePath })
                .SetIsRaw(TableDefinition.eRawDataType.TEXT)
                .SetNotes("Returns the raw contents of a file as text. <br/><br/> Note: Only the first megabyte of data will be shown in the preview.");

            ts.AddTableDefinition("DownloadFile")
                .AsRequired(new[] { pOauthToken })
                .AsOptional(new[] { pDriveId })
                .AsExactlyOneOf(new[] { pFileId, pFilePath })
                .AsRequired(new [] { pTargetPath })
                .AddSpecialTableRequirements(new eSpecialTableRequirement[1])
                .SetNotes("Download a file from OneDrive. Note this will overwrite any local file in the same location.");
        }

        /// <summary>
        /// Builds the Graph path relative to the API version. A path takes precedence over an ID
        /// whenever it is non-empty. For example, driveId "d1" with path "/A/b.csv" gives
        /// "/drives/d1/items/root:/A/b.csv:", while no drive and no item gives "/me/drive/root".
        /// The colon-wrapped "root:...:" form is the Graph path-addressing syntax.
        /// </summary>
        private string getItemUrl(string driveId, string itemId, string itemPath)
        {
            var item = string.IsNullOrEmpty(itemPath) ? itemId : "root:" + itemPath + ":";

            var relative = "";
            if (!string.IsNullOrEmpty(driveId))
            {
                relative = string.IsNullOrEmpty(item) ? $"/drives/{driveId}/root" : $"/drives/{driveId}/items/{item}";
            }
            else
            {
                relative = string.IsNullOrEmpty(item) ? $"/me/drive/root" : $"/me/drive/items/{item}";
            }

            return relative;
        }

        /// <summary>
        /// Parameter objects are shared fields, so their current values are copied into a local
        /// Inputs object inside the thread-safe validation callback. Everything after that reads
        /// only from the copy.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            var inputs = new Inputs();

            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.RefreshToken = pOauthToken.refresh_token;
                // CurrentValueAsInt feeds the nullable MaxResults; WriteLoopedTable treats null as
                // "no limit given" and uses its default page size.
                inputs.MaxResults   = pMaxResults.CurrentValueAsInt();
                inputs.SearchItem   = pSearchItem.CurrentValue;
                inputs.FileId       = pFileId.CurrentValue;
                inputs.Path         = pTargetPath.CurrentValue;
                inputs.FolderId     = pFolderId.CurrentValue;
                inputs.DriveId      = pDriveId.CurrentValue;
                inputs.folderPath   = pFolderPath.CurrentValue;
                inputs.filePath     = pFilePath.CurrentValue;
                inputs.itemId       = pItemId.CurrentValue;
                inputs.itemPath     = pItemPath.CurrentValue;
            });
            
            // Tables other than CanAuthenticate fail immediately without a refresh token.
            // CanAuthenticate only shows the balloon and carries on, so it can still report
            // "false" in its own row.
            if (string.IsNullOrEmpty(inputs.RefreshToken) 
                && tableSet.ContainsTableAndParameter(r.TableName, pOauthToken))
            {
                HostServices.AttemptToShowUserBalloon($"{Name} not authenticated.");
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true)) 
                    throw new APIConnectorException($"No refresh_token found for {Name}", this);
            }
            
            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, inputs);
                    break;
                case "Items":
                    // For listings, the folder ID or folder path resolves the parent item, and
                    // "/children" is appended. With neither given, this lists the children of the
                    // drive root.
                    var urlPart = getItemUrl(inputs.DriveId, inputs.FolderId, inputs.folderPath);
                    var builder = new UriBuilder(RootUrl);
                    builder.Path = _APIVersion + urlPart + "/children";
                    WriteLoopedTable(builder.Uri.ToString(), r, inputs, SELS.Items);
                    break;
                case "Item":
                    var itemPart = getItemUrl(inputs.DriveId, inputs.itemId, inputs.itemPath);
                    var builder2 = new UriBuilder(RootUrl);
                    builder2.Path = _APIVersion + itemPart;
                    // "DATA" selects the whole response object as one row, because an item request
                    // returns a single object rather than a value collection.
                    WriteTable(builder2.Uri.ToString(), r, inputs, "DATA", SELS.Items);
                    break;
                case "Drives":
                    // Drives is fetched in a single request without paging or a row limit; its
                    // rows come from the "value" array.
                    WriteTable($"{RootUrlWithVersion}/me/drives", r, inputs, "DATA/value", SELS.Drives);
                    break;
                case "SearchFiles":
                    // Single quotes are doubled, as OData string literals require, before the text
                    // is percent-escaped into the search(q='...') segment. A null search item
                    // becomes an empty query.
                    WriteLoopedTable($"{RootUrlWithVersion}/me/drive/search(q='{Uri.EscapeDataString(inputs.SearchItem?.Replace("'", "''") ?? "")}')", r, inputs, SELS.SearchFiles);
                    break;
                case "RecentFiles":
                    WriteLoopedTable($"{RootUrlWithVersion}/me/drive/recent", r, inputs, SELS.Files);
                    break;
                case FilesSharedWithMe:
                    WriteLoopedTable($"{RootUrlWithVersion}/me/drive/sharedWithMe", r, inputs, SELS.Files);
                    break;
                case "GetRawFileAsText":
                    WriteRawTableAsText(r, inputs);
                    break;
                case "GetRawFileAsBinary":
                    WriteRawTableAsBinary(r, inputs);
                    break;
                case "DownloadFile":
                    DownloadFile(r, inputs);
                    break;
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }
        
        /// <summary>
        /// Always writes exactly one row, so the caller gets a true/false answer instead of an
        /// exception. Token retrieval errors are caught and their message is reported in
        /// error_message.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, Inputs inputs)
        {
            using (var data = new DataTable())
            {
                data.Columns.Add("authenticated");
                data.Columns.Add("error_message");
                if (string.IsNullOrEmpty(inputs.RefreshToken))
                {
                    data.Rows.Add("false", "No refresh_token found.");
                }
                else
                {
                    try
                    {
                        // The start time is taken just before the token call so that TrackAPICall
                        // records the duration of that call.
                        var start = DateTime.Now;
                        var currentToken = _httpApi.GetCurrentToken(inputs.RefreshToken, true)
                            .AccessToken;
                        TrackAPICall(start, TrackingInfo.Table(r.TableName));
                        if (!string.IsNullOrEmpty(currentToken))
                            data.Rows.Add("true", "NA");
                        else
                            data.Rows.Add("false", "Can't retrieve token for refresh_token");
                    }
                    catch (Exception e)
                    {
                        data.Rows.Add("false", e.Message);
                    }
                }

                r.WriteSingle(data);
            }
        }

        /// <summary>
        /// In preview, only the first 1000000 units of the stream are read, which matches the
        /// one-megabyte preview limit in the table notes. Otherwise the whole response is read as a
        /// string.
        /// </summary>
        private void WriteRawTableAsText(RequestPackage r, Inputs inputs)
        {
            using (var response = getFile(inputs, r))
            {
                if (r.Environment == eEnvironment.PREVIEW)
                {
                    var data = Files.ReadFileToText(response.Response.GetResponseStream(), 1000000, r.Progress);
                    r.WriteRaw(data, "text/plain");
                }
                else
                {
                    var data = response.ReadString();
                    r.WriteRaw(data, "text/plain");
                }
            }
        }

        /// <summary>
        /// The response stream is handed on directly instead of being buffered. In preview it goes
        /// through WriteRawStreamNoPreview.
        /// </summary>
        private void WriteRawTableAsBinary(RequestPackage r, Inputs inputs)
        {
            var response = getFile(inputs, r);

            if (r.Environment == eEnvironment.PREVIEW)
            {
                r.WriteRawStreamNoPreview(response.Response);
            }
            else
            {
                r.WriteRawStream(response.Response);
            }
        }

        /// <summary>
        /// Appending "/content" to the item URL from getItemUrl requests the file's bytes rather
        /// than its metadata. A file path takes precedence over a file ID when both are set.
        /// </summary>
        private IHttpHelperBasicResponse getFile(Inputs i, RequestPackage r)
        {
            var itemUrl = getItemUrl(i.DriveId, i.FileId, i.filePath);

            var builder = new UriBuilder(RootUrl);
            builder.Path = _APIVersion + itemUrl + "/content";

            return _httpApi.GetWithRefreshToken(builder.ToString(), i.RefreshToken, TrackingInfo.Table(r.TableName));
        }

        /// <summary>
        /// The local path is checked against the host's file-access rules before any request is
        /// made. The whole file is then read into memory and written with File.WriteAllBytes, which
        /// replaces an existing file.
        /// </summary>
        private void DownloadFile(RequestPackage r, Inputs inputs)
        {
            using (var data = new DataTable())
            {
                data.Columns.Add("status");
                data.Columns.Add("error_message");
                try
                {
                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(inputs.Path);

                    using (var response = getFile(inputs, r))
                    {
                        var data_ = response.ReadBytes();
                        File.WriteAllBytes(inputs.Path, data_);
                    }

                    data.Rows.Add("OK", string.Empty);
                }
                catch (Exception ex)
                {
                    // Any failure, including a refused path, becomes a single "error" row with the
                    // message instead of failing the request.
                    data.Rows.Add("error", ex.Message);
                }

                r.WriteSingle(data);
            }
        }

        /// <summary>
        /// Makes one GET request with no paging. The JSON is converted to XML, and the given XPath
        /// picks the nodes that the selectors turn into columns.
        /// </summary>
        private void WriteTable(string startUrl, RequestPackage r, Inputs inputs, string xpath, List<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> selectors)
        {
            var url = startUrl;
            var httpHelper = _httpApi;

            var response = httpHelper.GetWithRefreshToken(url, inputs.RefreshToken, TrackingInfo.Table(r.TableName))
                .ReadString();
            var doc = DataHelper.ConvertJsonToXml(response);
            var nodes = doc.SafeSelectNodes(xpath);

            using (var dataTable = DataHelper.ConvertToDataTable(nodes, selectors))
            {
                r.Write(dataTable);
            }
        }

        /// <summary>
        /// Writes each page to the request as soon as it arrives, so rows stream out page by page.
        /// The loop ends on cancellation, on a missing next link, on an empty response, or when
        /// MaxResults is reached.
        /// </summary>
        private void WriteLoopedTable(string startUrl, RequestPackage r,
            Inputs inputs, List<APIConnectorInterfaces.Tables_and_Data.Sels.Selector> selectors)
        {
            var totalRowCount = 0;
            var currentPage = 0;

            var defaultMaxResults = 999;
            var remainingResults = 0;

            // The integrated-host preview caps the page size at the host's preview row limit
            // instead of the normal default.
            if (r.Environment == eEnvironment.PREVIEW && HostServices.Environment.IsRunningIntegratedInSense)
            {
                defaultMaxResults = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
            }
            //Set the max_result to inputs.MaxResults, if it is less than default or it is not null.
            defaultMaxResults = (inputs.MaxResults <= defaultMaxResults || inputs.MaxResults == null)
                                    ? (inputs.MaxResults ?? defaultMaxResults)
                                    : defaultMaxResults;
            
            var url = startUrl 
                + (!startUrl.Contains("?") ? "?" : "&") // A question mark parameter may be added twice if we encounter a next link. To prevent this, check if the query is already prepended by a question mark.
                + $"$top={defaultMaxResults}";

            while (true)
            {
                currentPage++;
                
                var response = _httpApi.MakeRequestWithRefreshToken(eHTTPMethod.GET, url, inputs.RefreshToken,
                        null, (IList<Tuple<string, string>>)null,
                        TrackingInfo.TableAndPage(r.TableName, currentPage))
                    .ReadString();
                // Cancellation is checked after each request returns, before its response is
                // parsed or written.
                if (r.Progress.Cancelled)
                    break;

                var doc = DataHelper.ConvertJsonToXml(response);
                if (doc != null)
                {
                    var nodes = doc.SafeSelectNodes("DATA/value");
                    var recordCountForThisPage = nodes.Count();
                    totalRowCount += recordCountForThisPage;

                    r.Progress.Set(0, totalRowCount, $"Retrieving page {currentPage} of results ({totalRowCount})");
                    if (inputs.MaxResults.HasValue)
                    {
                        r.Progress.Set(inputs.MaxResults.Value, totalRowCount, $"Retrieving page ({currentPage}) of results ({totalRowCount}) of ({inputs.MaxResults.Value})");
                    }
                    else
                    {
                        r.Progress.Set(0, totalRowCount, $"Retrieving page ({currentPage}) of results ({totalRowCount})");
                    }
                    if (r.Progress.Cancelled)
                        break;

                    // This trims the page that would overshoot the limit. With MaxResults 1500 and
                    // 999-row pages: page 1 gives a total of 999 and leaves 501 remaining; page 2
                    // raises the total to 1998, so only 501 of its nodes are written.
                    if (remainingResults > 0 && remainingResults < totalRowCount)
                    {
                        nodes = nodes.Take(remainingResults).ToList();
                    }

                    using (var dataTable = DataHelper.ConvertToDataTable(nodes, selectors))
                    {
                        r.Write(dataTable);
                    }

                    // Now check for paging
                    if (doc.DocumentElement?.Attributes["odata.nextLink"] == null) break;
                    url = doc.DocumentElement.Attributes["odata.nextLink"].Value;

                    if (!inputs.MaxResults.HasValue) continue;
                    // After page 2 in the example above, remaining is 1500 - 1998, which is
                    // negative, so the loop stops. remainingResults stays 0 until the first next
                    // link is followed, so the first page is never trimmed.
                    remainingResults = inputs.MaxResults.Value - totalRowCount;
                    if (remainingResults > 0) continue;

                    break;
                }
                else
                {
                    // When the response cannot be converted, an empty table with the selector
                    // columns is still written, so the caller gets the schema before the loop
                    // ends.
                    using (var dataTable = DataHelper.CreateDataTable(selectors))
                    {
                        r.Write(dataTable);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returning true retries the request and false lets the error surface. Only web exceptions
        /// with status 429, 500 or 503 are retried, and each one first sleeps on the current
        /// thread.
        /// </summary>
        private IRetryWebRequestStrategy CreateRetryStrategy()
        {
            return new SimpleRetryWebRequestStrategy(ex =>
            {
                var webExDetails = WebExceptionDetails.FindAndParseWebException(ex);
                if (webExDetails == null)
                {
                    return false;
                }

                switch (webExDetails.StatusCode)
                {
                    case 429:
                        try
                        {
                            // Retry-After is read as whole seconds. A missing or non-numeric
                            // header makes int.Parse throw, and the catch then falls back to a
                            // one-second wait.
                            Thread.Sleep(TimeSpan.FromSeconds(int.Parse(webExDetails.ResponseHeader("Retry-After"))));
                        }
                        catch (Exception e)
                        {
                            Logger.Warn(this, "Exception during retry header parsing: " + e.Message);
                            Thread.Sleep(1000);
                        }
                        return true;
                    case (int)HttpStatusCode.InternalServerError:
                        // We've seen this generic API error occur, simply retry until it succeeds
                        Thread.Sleep(500);
                        return true;
                    case (int)HttpStatusCode.ServiceUnavailable:
                        // The following error code refers to OneDrive: https://developer.microsoft.com/en-us/graph/docs/concepts/errors
                        try
                        {
                            // Unlike the 429 case, a missing header is handled without an
                            // exception and waits one second. A non-numeric header still ends in
                            // the catch below.
                            var retryAfterHeader = webExDetails.ResponseHeader("Retry-After");
                            if (retryAfterHeader != null)
                            {
                                Thread.Sleep(TimeSpan.FromSeconds(int.Parse(retryAfterHeader)));
                            }
                            else
                            {
                                Thread.Sleep(1000);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Warn(this, "Exception during retry header parsing: " + e.Message);
                            Thread.Sleep(1000);
                        }
                        return true;
                    default:
                        return false;
                }
            });
        }

        /// <summary>
        /// A per-request snapshot of parameter values, filled inside the validation callback so
        /// that request handling does not read the shared parameter fields.
        /// </summary>
        private class Inputs
        {
            internal string RefreshToken;
            internal string SearchItem;
            internal string FileId;
            /// <summary>
            /// Local destination path from the "localPath" parameter, used only by DownloadFile.
            /// </summary>
            internal string Path;
            internal string FolderId;
            internal string DriveId;
            internal string filePath;
            internal string folderPath;
            internal string itemPath;
            internal string itemId;
            /// <summary>
            /// Null when the caller gave no limit. WriteLoopedTable then pages until there is no
            /// next link.
            /// </summary>
            internal int? MaxResults;
        }

        /// <summary>
        /// For a value shaped "YYYY-MM-DDThh:mm:ss...", characters 1 to 10 are the date and
        /// characters 12 to 19 are the time, skipping the separator at 11. Three derived fields
        /// (timestamp, date, time) are built from those slices. Columns outside DateCols return
        /// null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (DateCols.Contains(columnName))
            {
                return new[]
                {
                    GetAdditionalFieldsHelper.Timestamp($"left({columnName}, 10) & ' ' & mid({columnName}, 12, 8)", "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time($"mid({columnName}, 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }
            
            return null;
        }

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return new List<UsefulLink>
            {
                new UsefulLink("Personal Account", "https://account.live.com/consent/Manage", ""),
                new UsefulLink("Business Account", "https://portal.office.com/account/#apps", "")
            };
        }
            
        public override ePriceBand GetPriceBand() => ePriceBand.bronze;

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {            
            return Enumerable.Empty<UsefulLink>();
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/onedrive", "");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Changelog", "https://developer.microsoft.com/en-us/graph/docs/concepts/changelog", "");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Microsoft APIs Terms of Use", "https://docs.microsoft.com/en-us/legal/microsoft-apis/terms-of-use", "");
        }

        /// <summary>
        /// The permission list combines the distinct OAuth URLs from _oauth2 with the versioned
        /// Graph root, so it depends on PopulateTableSet having created _oauth2.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
             // If you need service to service permissions (application oauth2 flow) then this can be overridden.
            return new SimpleRequiredPermissionsList(_oauth2.GetOAuthUrls().Distinct().ToArray())
                .AddIfNotPresent(RootUrlWithVersion);
        }
    }
}
