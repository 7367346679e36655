/*
 * Exposes Dropbox as a set of named tables for the host connector framework: PopulateTableSet
 * declares the parameters and table definitions, and onRequestTable answers each table request by
 * copying parameter values into an Inputs object and switching on the table name. Each request
 * issued here goes through the IOAuth2APIHelper in _httpApi, whose ConfigureRequest event is
 * handled by OnConfigureRequest, so a State object passed with a request sets its content type and
 * Dropbox-API-Arg header. JSON responses are converted to XML, selected with XPath and turned into
 * DataTables through the SELS column selectors before being written to the RequestPackage.
 * List-style tables page with either a cursor or a start offset until no more pages are reported,
 * the request is cancelled or a preview row cap is reached. PopulateTableSet must run before any
 * request or permission query, because only it creates _httpApi, _oauth2Implementation and the
 * parameter objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.GrpcSupport;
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

namespace DropboxConnector
{
    /// <summary>
    /// The parameter objects held by one instance are shared by every request, so onRequestTable
    /// copies their values out inside ValidateAndUpdateParameterCurrentValuesThreadSafe instead of
    /// reading them later.
    /// </summary>
    public class DropboxConnector : APIConnectorBase
    {
        /// <summary>
        /// Host for the JSON endpoints (account, listing, metadata, search); every path is appended
        /// as "/2/...", matching APIVersion.
        /// </summary>
        private static readonly string ApiRoot = "https://api.dropboxapi.com";
        /// <summary>
        /// Host for the endpoints that carry file bytes (upload and download); it is internal,
        /// unlike ApiRoot, so other types in the assembly can build URLs against it.
        /// </summary>
        internal static readonly string ContentApiRoot = "https://content.dropboxapi.com";

        /// <summary>
        /// Upload limit enforced by UploadFile before the local file is read into memory.
        /// </summary>
        private static readonly int MaxFileUploadSizeInMb = 150;
        /// <summary>
        /// 150 * 1024 * 1024 = 157,286,400 bytes; a file of exactly this length is still accepted
        /// because the check uses a strict greater-than.
        /// </summary>
        private static readonly int MaxFileUploadSizeInBytes = DropboxConnector.MaxFileUploadSizeInMb * 1024 * 1024;

        /// <summary>
        /// Parameter objects built in PopulateTableSet and attached to table definitions; their
        /// CurrentValue is read only inside the delegate in onRequestTable.
        /// </summary>
        private ParameterSimple pDropboxPath;
        private ParameterSimple pDropboxUploadPath;
        private ParameterSimple pDropboxFolder;
        private ParameterSimple pRecursive;
        private ParameterSimple pIncludeMediaInfo;
        private ParameterSimple pIncludeDeleted;
        private ParameterSimple pLocalPath;
        private ParameterSimple pLocalDownloadPath;
        private ParameterSimple pMode;
        private ParameterSimple pAutoRename;
        private ParameterSimple pMute;
        private ParameterSimple pDropboxFile;
        private ParameterSimple pRevisionsLimit;
        private ParameterSimple pSearchFolder;
        private ParameterSimple pSearchQuery;
        private ParameterSimple pDirectOnly;
        private ParameterSimple pSearchMode;
        private ParameterSimple pFileStatus;
        private ParameterSimple pFileCategories;
        private ParameterSimple pFilenameOnly;
        private ParameterSimple pFileExtensions;
        /// <summary>
        /// OAuth2 token parameter that every table declares as required; its access_token is sent
        /// with each request.
        /// </summary>
        private ParameterOAuth2Token pOAuth2;
        /// <summary>
        /// Created in PopulateTableSet from the configured client id and secret;
        /// GetRequiredPermissions reads its OAuth URLs, so PopulateTableSet must have run first.
        /// </summary>
        private IOAuth2Implementation _oauth2Implementation;
        /// <summary>
        /// HTTP helper without refresh-token handling; passing requests through it is what applies
        /// OnConfigureRequest and the retry strategy.
        /// </summary>
        private IOAuth2APIHelper _httpApi;

        /********************************************************************************************************
         * Implementation of Connector Functions.
         ********************************************************************************************************/
        public override string Name
        {
            // The display name depends on IsRunningIntegratedInSense, the same flag that changes
            // the fileCategories parameter and adds the Store table.
            get { return HostServices.Environment.IsRunningIntegratedInSense ? "Garvovex Dropbox Metadata Connector" : "Garvovex Dropbox Connector"; }
        }

        public override string HelpUrl { get { return ConvertHelpIdToURL("helpid:Dropbox_connector"); } }

        /// <summary>
        /// Matches the "/2/" prefix used in every endpoint URL built below.
        /// </summary>
        public override string APIVersion { get { return "v2"; } }

        /// <summary>
        /// Builds the OAuth and HTTP plumbing first, then every parameter, then the table
        /// definitions; the order matters because each definition takes the parameter objects,
        /// which must already exist.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            // Client credentials come from the host connector settings keyed by ConnectorId.
            string clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            _oauth2Implementation = new DropboxOAuth2(clientId, clientSecret, HostServices.APICallTracker);

            // The event handler and retry strategy are attached once here, so every later call
            // through _httpApi gets its content type and header from State and its retry decisions
            // from CreateRetryStrategy.
            _httpApi = HostServices.GetOAuth2APIHelperNoRefreshToken();
            _httpApi.ConfigureRequest += OnConfigureRequest;
            // SetRetryStrategy receives the factory method CreateRetryStrategy itself, not a
            // strategy instance.
            _httpApi.UnderlyingHttpHelper.SetRetryStrategy(CreateRetryStrategy);

            // The token parameter wraps the OAuth2 implementation created above, so it must be
            // built after _oauth2Implementation is assigned.
            pOAuth2 = new ParameterOAuth2Token(_oauth2Implementation);

            // Accepts a plain path or the id: and rev: forms described in the notes; the value is
            // passed to Dropbox unchanged as the path field or header argument.
            pDropboxPath = new ParameterSimple("dropboxPath")
            {
                Label = "Dropbox path",
                Notes = "The relative path of the file in your Dropbox folder (including filename and extension)." + Environment.NewLine + Environment.NewLine +
                    "You may use an id or revision for this parameter e.g. id:a4ayc_80_OEAAAAAAAAAYa OR rev:a1c10ce0dd78."
            };

            // OldKeys associates the key "uploadPath" with this parameter as well; the value
            // becomes the path in the upload header and the Store session target.
            pDropboxUploadPath = new ParameterSimple("dropboxUploadPath")
            {
                OldKeys = new string[] { "uploadPath" },
                Label = "Dropbox upload path",
                Notes = "The relative upload path of the file in your Dropbox folder (including filename and extension)."
            };

            pDropboxFolder = new ParameterSimple("dropboxFolder")
            {
                OldKeys = new string[] {"dir"},
                Label = "Dropbox folder",
                Notes = "The relative path of a Dropbox folder e.g. '/Homework/math'. Leave empty for root folder."
            };

            // Empty or null passes, "/Homework/math" passes, and "Homework" throws
            // APIConnectorInvalidParameterException carrying the parameter key; the List table
            // turns a null folder into "" for the root.
            pDropboxFolder.AddValidationRule(new CustomValidationRule(str =>
            {
                if (!string.IsNullOrEmpty(str) && !str.StartsWith("/"))
                {
                    throw new APIConnectorInvalidParameterException(
                        "The " + pDropboxFolder.Label + " must be empty or start with a '/'.",
                        this.pDropboxFolder.Key, 
                        this);
                }
            }, "The " + pDropboxFolder.Label + " must be empty or start with a '/'."));
            
            // Boolean parameters store their default as false.ToString(), which is "False", and
            // are read back with CurrentValueAsBool.
            pRecursive = new ParameterSimple("recursive")
            {
                Label = "Recursive",
                Notes = "If true, the operation will be applied recursively to all subfolders and the response will contain contents of all subfolders.",
                Type = eInputParameterType.Boolean,
                DefaultValue = false.ToString(),
                InitialUIValue = false.ToString()
            };

            pIncludeMediaInfo = new ParameterSimple("includeMediaInfo")
            {
                Label = "Include media info",
                Notes = " If true, the response will contain media info for photo and video.",
                Type = eInputParameterType.Boolean,
                DefaultValue = false.ToString(),
                InitialUIValue = false.ToString()
            };

            pIncludeDeleted = new ParameterSimple("includeDeleted")
            {
                Label = "Include deleted",
                Notes = "If true, the response will include entries for files and folders that used to exist but were deleted.",
                Type = eInputParameterType.Boolean,
                DefaultValue = false.ToString(),
                InitialUIValue = false.ToString()
            };

            pLocalPath = new ParameterSimple("localPath")
            {
                Label = "Local path",
                Notes = "The local path of the file you would like to upload to your Dropbox folder (including filename and extension)."
            };

            pLocalDownloadPath = new ParameterSimple("localDownloadPath")
            {
                Label = "Local download path",
                Notes = "The local path to download to (including filename and extension)."
            };

            // SetValidateAgainstPossibleVals limits the dropdown to "add" or "overwrite"; the
            // chosen value is sent as mode in the upload's Dropbox-API-Arg header.
            pMode = new ParameterSimple("mode")
            {
                Label = "Mode",
                Notes =
                    "Selects what to do if the file already exists. In the event of a conflict, using 'overwrite' will always overwrite the file. Using 'add' will either cause an error, or if you have set auto rename to true a number will be appended to the file name.",
                UiType = eParameterExUIType.Dropdown,
                DefaultValue = "overwrite",
                InitialUIValue = "overwrite"
            }.SetPossibleValues(new[]
            {
                "add",
                "overwrite"
            }).SetValidateAgainstPossibleVals();

            pAutoRename = new ParameterSimple("autoRename")
            {
                Label = "Auto rename",
                Notes = "In the event of a conflict, try to autorename the file. The default is false.",
                Type = eInputParameterType.Boolean,
                DefaultValue = false.ToString(),
                InitialUIValue = false.ToString()
            };

            pMute = new ParameterSimple("mute")
            {
                Label = "Mute",
                Notes = "Normally, users are made aware of any file modifications in their Dropbox account via notifications in the client software. If true, this tells the clients that this modification shouldn't result in a user notification. The default is false.",
                Type = eInputParameterType.Boolean,
                DefaultValue = false.ToString(),
                InitialUIValue = false.ToString()
            };

            pDropboxFile = new ParameterSimple("dropboxFile")
            {
                OldKeys = new[] {"filePath"},
                Label = "Dropbox file",
                Notes = "The path to the file you want to see the revisions of."
            };

            // Bounded to 1..100 with a default of 10; in preview the Revisions case additionally
            // caps it at CONSTS.SENSE_PREVIEW_ROW_LIMIT.
            pRevisionsLimit = new ParameterSimple("revisionsLimit")
            {
                OldKeys = new[] { "limit" },
                Label = "Revisions limit",
                Notes = string.Format("The maximum number of revision entries returned. The default is {0}, max is {1}.", 10, 100),
                Type = eInputParameterType.Integer,
                DefaultValue = 10.ToString(),
                Minimum = 1,
                Maximum = 100,
            };
            
            pSearchFolder = new ParameterSimple("searchFolder")
            {
                OldKeys = new string[] { "searchFolderPath" },
                Label = "Search folder",
                Notes = "The path in Dropbox to search."
            };

            pSearchQuery = new ParameterSimple("searchQuery")
            {
                Label = "Search query",
                Notes = "The string to search for. The search string is split on spaces into multiple tokens. For file name searching, the last token is used for prefix matching (i.e. \"bat c\" matches \"bat cave\" but not \"batman car\")."
            };

            // Used only by the Search table, where it is sent as the "mode" field.
            pSearchMode = new ParameterSimple("searchMode")
            {
                Label = "Search mode",
                Notes = "The search mode (filename, filename_and_content, or deleted_filename). Note that searching file content is only available for Dropbox Business accounts.",
                UiType = eParameterExUIType.Dropdown,
                DefaultValue = "filename",
                InitialUIValue = "filename"
            }.SetPossibleValues(new[]
            {
                "filename",
                "filename_and_content",
                "deleted_filename"
            }).SetValidateAgainstPossibleVals();

            // Used only by SearchV2, where it is sent as "file_status" in the options object.
            pFileStatus = new ParameterSimple("fileStatus")
            {
                Label = "File status",
                Notes = "Restricts search to the given file status.",
                UiType = eParameterExUIType.Dropdown,
                DefaultValue = "active",
                InitialUIValue = "active"
            }.SetPossibleValues(new[]
            {
                "active",
                "deleted"
            }).SetValidateAgainstPossibleVals();

            pFilenameOnly = new ParameterSimple("filenameOnly")
            {
                Label = "Filename only",
                Notes = "Restricts search to only match on filenames.",
                Type = eInputParameterType.Boolean,
                DefaultValue = false.ToString(),
                InitialUIValue = false.ToString()
            };

            // Read as one string and split on commas in SearchV2, so "pdf, xlsx" becomes ["pdf",
            // "xlsx"].
            pFileExtensions = new ParameterSimple("fileExtensions")
            {
                Label = "File extensions",
                Notes = "Restricts search to only the extensions specified. List of strings. e.g pdf or pdf,xlsx. Only supported for active files.",
                Type = eInputParameterType.ListOfStrings
            };

            // Its type, notes and UI are set just below according to the environment; in both
            // cases SearchV2 splits its CurrentValue on commas.
            pFileCategories = new ParameterSimple("fileCategories")
            {
                Label = "File categories"
            };

            // Integrated mode uses a free-text list of strings; otherwise a multi-select list with
            // ten fixed possible values is offered.
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                pFileCategories.Type = eInputParameterType.ListOfStrings;
                pFileCategories.Notes = "Restricts search to only the file categories specified (comma separated list). Categories: 'image', 'document', 'pdf', 'spreadsheet', 'presentation', audio', 'video', 'folder', 'paper', 'others'. Only supported for active files.";
            }
            else
            {
                pFileCategories.Notes = "Restricts search to only the file categories specified. Only supported for active files.";
                pFileCategories.UiType = eParameterExUIType.Multilist;
                pFileCategories.SetPossibleValues(new[]
                {
                    "image",
                    "document",
                    "pdf",
                    "spreadsheet",
                    "presentation",
                    "audio",
                    "video",
                    "folder",
                    "paper",
                    "others"
                });
            }

            // Sent as direct_only to sharing/list_shared_links, with or without a path.
            pDirectOnly = new ParameterSimple("directOnly")
            {
                Label = "Direct only",
                Notes = "If this is checked, links to parent folders will not be included.",
                Type = eInputParameterType.Boolean,
                DefaultValue = false.ToString(),
                InitialUIValue = false.ToString()
            };

            /**************************************
             * 
             * Building the TableSet.
             * 
             **************************************/

            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pOAuth2)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()))
                .SetSchema(new[] { "authenticated", "error_message" }, eSchemaErrorMode.Permanent, eSchemaColumnMode.Fixed);

            // onRequestTable switches on these same name strings, so renaming a table here also
            // requires changing its case label there.
            ts.AddTableDefinition("AccountInfo")
                .AsRequired(pOAuth2)
                .SetNotes("Returns the currently authenticated user's information.")
                .SetSchemaColumnsFixed(SELS.AccountInfo);

            // Raw XML table: the same account JSON is converted to XML and written whole, with no
            // selector schema.
            ts.AddTableDefinition("AccountInfoRawXML")
                .SetIsRaw(TableDefinition.eRawDataType.XML)
                .AsRequired(pOAuth2)
                .SetNotes("Returns the currently authenticated user's information as XML.");

            ts.AddTableDefinition("Usage")
                .AsRequired(pOAuth2)
                .SetNotes("Returns the usage information in bytes for the currently authenticated user.")
                .SetSchemaColumnsFixed(SELS.Usage);

            // The optional path narrows the listing; when it is null the path field is left out of
            // the request body entirely.
            ts.AddTableDefinition("ListSharedLinks")
                .AsRequired(pOAuth2)
                .AsOptional(pDropboxPath, pDirectOnly)
                .SetNotes("Lists the shared links for your Dropbox account.")
                .SetSchemaColumnsFixed(SELS.ListSharedLinks);

            // Paged through files/list_folder and then files/list_folder/continue.
            ts.AddTableDefinition("List")
                .AsRequired(pOAuth2)
                .AsOptional(pDropboxFolder, pRecursive, pIncludeDeleted)
                .SetNotes("Lists the contents (files and subfolders) of a folder in your Dropbox account.")
                .SetSchemaColumnsFixed(SELS.List);

            // Although the path is required, an empty value is still rejected in onRequestTable
            // before any call is made.
            ts.AddTableDefinition("Metadata")
                .AsRequired(pOAuth2, pDropboxPath)
                .AsOptional(pIncludeMediaInfo)
                .SetNotes("Returns the metadata for a file or folder.<br /><br /><strong>Note: Metadata for the root folder is unsupported.</strong>")
                .SetSchemaColumnsFixed(SELS.Metadata);

            ts.AddTableDefinition("Revisions")
                .AsRequired(pOAuth2, pDropboxFile)
                .AsOptional(pRevisionsLimit)
                .SetNotes("Returns revisions of a file.")
                .SetSchemaColumnsFixed(SELS.CommonFile);

            // Pages by start offset in Search rather than by cursor.
            ts.AddTableDefinition("Search")
                .AsRequired(pOAuth2, pSearchQuery)
                .AsOptional(pSearchFolder, pSearchMode)
                .SetNotes("DEPRECATED, please migrate to SearchV2 table. Searches for files and folders. Returns a maximum of 10,000 results.<br /><br /><strong>Note: Searching file content is only available for Dropbox Business accounts.</strong>")
                .SetSchemaColumnsFixed(SELS.Search);

            // Paged by cursor through RunPagedTable, with the optional filters gathered into an
            // options object.
            ts.AddTableDefinition("SearchV2")
                .AsRequired(pOAuth2, pSearchQuery)
                .AsOptional(pSearchFolder, pFileStatus, pFilenameOnly, pFileExtensions, pFileCategories)
                .SetNotes("Searches for files and folders. Returns a maximum of 10,000 results.<br /><br /><strong>Note: Searching file content is only available for Dropbox Business accounts.</strong>")
                .SetSchemaColumnsFixed(SELS.Search);

            // Streams the downloaded body to the request; the preview environment uses
            // WriteRawStreamNoPreview instead.
            ts.AddTableDefinition("GetRawFileAsBinary")
                .SetIsRaw(TableDefinition.eRawDataType.Binary)
                .AsRequired(pOAuth2, pDropboxPath)
                .SetNotes("Returns the raw contents of a file.<br /><br />Could be used, for example, to load a QVD file into GarvovexView or Garvovex Sense.");

            ts.AddTableDefinition("GetRawFileAsText")
                .SetIsRaw(TableDefinition.eRawDataType.Text)
                .AsRequired(pOAuth2, pDropboxPath)
                .SetNotes("Returns the raw contents of a file as text.<br /><br />Could be used, for example, to load CSV or XML file into GarvovexView or Garvovex Sense.");

            // Marked for restricted connection logging; the whole local file is read into memory
            // and posted to files/upload.
            ts.AddTableDefinition("UploadFile")
                .AsRequired(pOAuth2, pLocalPath, pDropboxUploadPath)
                .AsOptional(pMode, pAutoRename, pMute)
                .AddSpecialTableRequirements(eSpecialTableRequirement.RestrictedConnectionLogging)
                .SetNotes("Uploads a file to Dropbox. Note - this may overwrite any file already in the same location, depending on the mode used.")
                .SetSchemaColumnsFixed(SELS.CommonFile);

            // Writes the downloaded bytes to the local path and returns the file metadata taken
            // from a response header.
            ts.AddTableDefinition("DownloadFile")
                .AsRequired(pOAuth2, pDropboxPath, pLocalDownloadPath)
                .AddSpecialTableRequirements(default(eSpecialTableRequirement))
                .SetNotes("Downloads a file from Dropbox. Note this will overwrite any local file in the same location.")
                .SetSchemaColumnsFixed(SELS.CommonFile);

            // Store is declared only in integrated mode; it takes a binary stream pushed by the
            // host and uploads it through an upload session.
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                ts.AddTableDefinition("Store")
                    .AsRequired(pOAuth2, pDropboxUploadPath)
                    .SetIsRaw(TableDefinition.eRawDataType.Binary);
            }
        }

        /********************************************************************************************************
         * Data retrieval
         ********************************************************************************************************/

        private void OnConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            // Handler for _httpApi.ConfigureRequest; requests made without a State object, such as
            // those from the body-less RequestJson overload, are left unchanged.
            State state = e.State as State;
            if (state != null)
            {
                // SendJson wins when both flags are set; with neither flag, no content type is set
                // here.
                if (state.SendJson) e.WebRequest.ContentType = "application/json";
                else if (state.SendOctetStream) e.WebRequest.ContentType = "application/octet-stream";
                // Header holds a full "Name: value" line such as "Dropbox-API-Arg: {json}", the
                // form taken by WebHeaderCollection.Add(string).
                if (!string.IsNullOrEmpty(state.Header)) e.WebRequest.Headers.Add(state.Header);
            }
        }

        /// <summary>
        /// Per-request settings passed as the state argument of RequestWithAccessToken and read
        /// back in OnConfigureRequest.
        /// </summary>
        internal class State
        {
            public bool SendJson { get; set; }
            public bool SendOctetStream { get; set; }
            public string Header { get; set; }
        }

        /// <summary>
        /// Holds one request's parameter values, filled inside the delegate in onRequestTable, so
        /// the rest of the request never reads the shared parameter values.
        /// </summary>
        class Inputs
        {
            internal string access_token;
            internal string dropboxPath;
            internal string dropboxUploadPath;
            internal string dropboxFolder;
            internal bool recursive;
            internal bool includeMediaInfo;
            internal bool includeDeleted;
            internal string localPath;
            internal string localDownloadPath;
            internal string mode;
            internal bool autoRename;
            internal bool mute;
            internal string dropboxFile;
            /// <summary>
            /// Nullable; when it is null, the comparison in the Revisions case is false and the
            /// limit sent stays null.
            /// </summary>
            internal int? revisionsLimit;
            internal string searchFolder;
            internal string searchQuery;
            internal string searchMode;
            internal bool directOnly;
            internal string fileStatus;
            internal string fileCategories;
            internal string fileExtensions;
            internal bool filenameOnly;
        }

        /// <summary>
        /// The lambda receives the exception from a failed request and returns whether to retry,
        /// after sleeping for the chosen back-off.
        /// </summary>
        private IRetryWebRequestStrategy CreateRetryStrategy()
        {
            return new SimpleRetryWebRequestStrategy(ex =>
            {
                // on exception in request, it might contain
                // http status code, which will say, whether 
                // to retry or not
                var webException = WebExceptionDetails.FindAndParseWebException(ex);

                // An exception with no parseable HTTP details, such as a failure before any
                // response arrives, is not retried.
                if (webException == null)
                {
                    Logger.Warn(this, "Request failure, but WebExceptionDetails was null!");
                    return false; // don't retry, if there are no exception details
                }

                // 400, 401 and 403 stop at once; 429 waits as the server asks; 5xx and every other
                // code wait 500 ms and then retry.
                switch (webException.StatusCode)
                {
                    // don't retry the following
                    case 400:
                    case 401:
                    case 403:
                        // don't retry
                        return false;
                    // these errors might benefit from retry
                    case 429:
                        // follow dropbox's suggestion
                        // https://www.dropbox.com/developers/reference/data-ingress-guide#exponential-backoff-429
                        try
                        {
                            // Retry-After is taken as whole seconds, so "3" gives a 3 s sleep; a
                            // missing or non-integer header makes int.Parse throw, which sends
                            // control to the catch.
                            TimeSpan retryDelay = TimeSpan.FromSeconds(int.Parse(webException.ResponseHeader("Retry-After")));
                            Logger.Warn(this, string.Format("Request failure, retrying after {0}s.", retryDelay));
                            System.Threading.Thread.Sleep(retryDelay);
                        }
                        catch (Exception e)
                        {
                            Logger.Warn(this, "Request failure, exception during retry header parsing: " + e.Message);
                            // A fixed 1000 ms back-off is used when the header can't be used, and
                            // the request is still retried.
                            System.Threading.Thread.Sleep(1000);
                        }

                        return true;
                    // Server errors are retried after a fixed 500 ms pause; the default branch
                    // below applies the same pause to any code not listed.
                    case 500:
                    case 502:
                    case 503:
                        Logger.Warn(this, "Request failure, retrying. Reason: " + webException.GetAsSummaryString());
                        System.Threading.Thread.Sleep(500);
                        return true;
                    // for all the rest, retry
                    default:
                        Logger.Warn(this, "Request failure (unexpected), retrying. Reason: " + webException.GetAsSummaryString());
                        System.Threading.Thread.Sleep(500);
                        return true;
                }
            });
        }

        /// <summary>
        /// Each table request copies its inputs, checks authentication, computes the preview flag
        /// and then dispatches on the table name; an unknown name throws
        /// APIConnectorUnsupportedTableException.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            Inputs i = new Inputs();

            // Validation and copying happen together inside this helper, so every value used by
            // this request comes from the same validated state.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, delegate
            {
                i.access_token = pOAuth2.access_token;
                i.dropboxPath = pDropboxPath.CurrentValue;
                i.dropboxUploadPath = pDropboxUploadPath.CurrentValue;
                i.dropboxFolder = pDropboxFolder.CurrentValue;
                i.recursive = pRecursive.CurrentValueAsBool();
                i.includeMediaInfo = pIncludeMediaInfo.CurrentValueAsBool();
                i.includeDeleted = pIncludeDeleted.CurrentValueAsBool();
                i.localPath = pLocalPath.CurrentValue;
                i.localDownloadPath = pLocalDownloadPath.CurrentValue;
                i.mode = pMode.CurrentValue;
                i.autoRename = pAutoRename.CurrentValueAsBool();
                i.mute = pMute.CurrentValueAsBool();
                i.dropboxFile = pDropboxFile.CurrentValue;
                i.revisionsLimit = pRevisionsLimit.CurrentValueAsInt();
                i.searchFolder = pSearchFolder.CurrentValue;
                i.searchQuery = pSearchQuery.CurrentValue;
                i.searchMode = pSearchMode.CurrentValue;
                i.directOnly = pDirectOnly.CurrentValueAsBool();
                i.fileStatus = pFileStatus.CurrentValue;
                i.fileExtensions = pFileExtensions.CurrentValue;
                i.fileCategories = pFileCategories.CurrentValue;
                i.filenameOnly = pFilenameOnly.CurrentValueAsBool();
            });

            // With no token on a table that uses the OAuth2 parameter, the user is alerted and
            // every table except CanAuthenticate throws; CanAuthenticate goes on so it can report
            // "false" as a row.
            if (String.IsNullOrEmpty(i.access_token) && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                if(!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                    throw new APIConnectorException("No access_token found for " + Name, this);
            }

            // True only in the preview environment and in integrated mode together; it caps page
            // sizes and the total rows fetched by the list and search tables.
            bool isSensePreview = r.Environment == eEnvironment.SensePreview && HostServices.Environment.IsRunningIntegratedInSense;

            switch (r.TableName)
            {
                // Receives the possibly empty token and turns it into a result row instead of an
                // exception.
                case "CanAuthenticate":
                {
                    WriteAuthCheckTable(r, i.access_token);
                    break;
                }
                case "AccountInfo":
                {
                    // Called with no body and no State, so no content type or extra header is set.
                    string json = RequestJson(ApiRoot + "/2/users/get_current_account", i.access_token, r.TableName);
                    // "//DATA" selects the root element produced by ConvertJsonToXml, the same
                    // root that WriteListData reads has_more from.
                    WriteSingleTable(r, json,"//DATA", SELS.AccountInfo);
                    break;
                }
                case "AccountInfoRawXML":
                {
                    string json = RequestJson(ApiRoot + "/2/users/get_current_account", i.access_token, r.TableName);
                    // Writes the OuterXml of the whole converted document, not a selection.
                    r.WriteRawXml(DataHelper.ConvertJsonToXml(json).OuterXml);
                    break;
                }
                case "Usage":
                {
                    string json = RequestJson(ApiRoot + "/2/users/get_space_usage", i.access_token, r.TableName);
                    WriteSingleTable(r, json, "//DATA", SELS.Usage);
                    break;
                }
                case "ListSharedLinks":
                {
                    // data params
                    string postData = i.dropboxPath != null 
                        ? Json.ToJson(new { path = i.dropboxPath, direct_only = i.directOnly })
                        : Json.ToJson(new { direct_only = i.directOnly });

                    // The same endpoint serves both the first page and the continuation pages; a
                    // continuation sends only the cursor.
                    RunPagedTable(r, i, "sharing/list_shared_links", "sharing/list_shared_links", "//links", postData, SELS.ListSharedLinks, isSensePreview);
                    break;
                }
                case "List":
                {
                    // path "" means the root folder; include_media_info is always true here
                    // whatever includeMediaInfo says, and the page size is 2000 or the preview
                    // cap.
                    string postData = Json.ToJson(new
                    {
                        path = i.dropboxFolder ?? "",
                        recursive = i.recursive,
                        limit = isSensePreview ? CONSTS.SENSE_PREVIEW_ROW_LIMIT : 2000,
                        include_media_info = true,
                        include_deleted = i.includeDeleted
                    });

                    RunPagedTable(r, i, "files/list_folder", "files/list_folder/continue", "//entries", postData, SELS.List, isSensePreview);
                    break;
                }
                case "Metadata":
                {
                    // Empty or null path is rejected locally, in line with the table note that
                    // root metadata is unsupported.
                    if(string.IsNullOrEmpty(i.dropboxPath))
                        throw new APIConnectorException("Metadata for the root folder is unsupported.", this);

                    // include_deleted is fixed to true here and does not follow the includeDeleted
                    // parameter.
                    string postData = Json.ToJson(new { path = i.dropboxPath, include_media_info = i.includeMediaInfo, include_deleted = true });
                    string responseData = RequestJson(ApiRoot + "/2/files/get_metadata", i.access_token, postData
                        , new State() {SendJson = true}, r.TableName);
                    WriteSingleTable(r, responseData, "//DATA", SELS.Metadata);
                    break;
                }
                case "Revisions":
                {
                    var filePath = i.dropboxFile;
                    // The preview cap applies only when the requested limit exceeds it, so a
                    // request of 100 with a smaller cap sends the cap and a smaller request is
                    // sent unchanged.
                    var limit = isSensePreview && i.revisionsLimit > CONSTS.SENSE_PREVIEW_ROW_LIMIT ? CONSTS.SENSE_PREVIEW_ROW_LIMIT : i.revisionsLimit;
                    string postData = Json.ToJson(new { path = filePath, limit }, false);
                    string responseData = RequestJson(ApiRoot + "/2/files/list_revisions", i.access_token, postData
                        , new State() { SendJson = true }, r.TableName);
                    // Revisions come from the entries array of one response; this table is not
                    // paged.
                    WriteSingleTable(r, responseData, "//entries", SELS.CommonFile);
                    break;
                }
                case "Search":
                {
                    Search(r, i, isSensePreview);
                    break;
                }
                case "SearchV2":
                {
                    SearchV2(r, i, isSensePreview);
                    break;
                }
                case "GetRawFileAsBinary":
                {
                    GetRawFileAsBinary(r, i);
                    break;
                }
                case "GetRawFileAsText":
                {
                    GetRawFileAsText(r, i);
                    break;
                }
                case "UploadFile":
                {
                    UploadFile(r, i);
                    break;
                }
                // Store writes an upload handler rather than data, and the host then pushes the
                // bytes through that handler.
                case "Store":
                    Store(r, i);
                    break;
                case "DownloadFile":
                {
                    DownloadFile(r, i);
                    break;
                }
                default: throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Converts one JSON response to XML, selects nodes with nodeSelector, writes them as the
        /// whole table with WriteSingle and then disposes the DataTable.
        /// </summary>
        private void WriteSingleTable(RequestPackage r, string json, string nodeSelector, List<Selector> sels)
        {
            var doc = DataHelper.ConvertJsonToXml(json);
            var nodes = doc.SafeSelectNodes(nodeSelector);

            using (var dataTable = DataHelper.ConvertToDataTable(nodes, sels))
            {
                r.WriteSingle(dataTable);
            }
        }

        /// <summary>
        /// The first request goes to url with postData and each later one goes to urlPaging with
        /// only the cursor, until WriteListData reports no more pages, the user cancels or the row
        /// cap is reached.
        /// </summary>
        private void RunPagedTable(RequestPackage r, Inputs i, string url, string urlPaging, string nodeSelectorXPatch, string postData, List<Selector> sels, bool isSensePreview)
        {
            uint pageNumber = 1;
            ulong totalWritten = 0;
            // -1 means no limit: cast to ulong it becomes 18,446,744,073,709,551,615, so
            // totalWritten < rowLimit stays true.
            var rowLimit = isSensePreview ? CONSTS.SENSE_PREVIEW_ROW_LIMIT : -1;
            // The progress text names the page being fetched, starting at 1.
            r.Progress.Set(0, 0, string.Format("Downloading page {0}", pageNumber));

            var json = RequestJson(ApiRoot + "/2/" + url, i.access_token, postData, new State() { SendJson = true }, r.TableName);

            string cursor;
            var writeListData = WriteListData(r, json, out cursor, nodeSelectorXPatch, sels, ref totalWritten);

            // When the first page already holds as many rows as the preview cap, totalWritten
            // reaches the cap and the loop ends even if has_more was true.
            while (writeListData && !r.Progress.Cancelled && totalWritten < (ulong)rowLimit)
            {
                ++pageNumber;
                r.Progress.Set(0, 0, string.Format("Downloading page {0}", pageNumber));

                // The continuation body holds only the cursor returned by the previous page.
                postData = Json.ToJson(new
                {
                    cursor,
                });

                json = RequestJson(ApiRoot + "/2/" + urlPaging, i.access_token, postData, new State() { SendJson = true }, r.TableName);

                writeListData = WriteListData(r, json, out cursor, nodeSelectorXPatch, sels, ref totalWritten);
            }
        }

        /// <summary>
        /// Writes one page of rows and returns has_more; cursorValue is set from the first cursor
        /// element anywhere in the response, or null if there is none.
        /// </summary>
        private bool WriteListData(RequestPackage r, string json, out string cursorValue, string nodeSelectorXPatch, List<Selector> sels, ref ulong totalWritten)
        {
            var doc = DataHelper.ConvertJsonToXml(json);
            var nodes = doc.SafeSelectNodes(nodeSelectorXPatch);

            // has_more is read only directly under the root DATA element and compared to "true"
            // ignoring case; a missing node gives false, which ends paging.
            var result = doc.SelectSingleNode("DATA/has_more")?.InnerText?.ToLower() == "true";
            cursorValue = doc.SelectSingleNode("//cursor")?.InnerText;
            
            using (var dataTable = DataHelper.ConvertToDataTable(nodes, sels))
            {
                r.Write(dataTable);
                // Rows are counted after the page is written, so the cap stops further requests
                // but does not trim a page.
                totalWritten += (ulong)dataTable.Rows.Count;
            }

            return result;
        }

        /// <summary>
        /// Pages the files/search endpoint by offset: each request sends start, and while more
        /// results exist the next start is taken from the response.
        /// </summary>
        private void Search(RequestPackage r, Inputs i, bool isSensePreview)
        {
            var hasMore = false;
            ulong start = 0;
            ulong page = 1;
            ulong totalWritten = 0;
            var rowLimit = isSensePreview ? CONSTS.SENSE_PREVIEW_ROW_LIMIT : -1;
            // The do-while makes at least one request, even when no further page follows.
            do
            {
                string postData = Json.ToJson(new
                {
                    path = i.searchFolder ?? "",
                    query = i.searchQuery,
                    start = start,
                    max_results = isSensePreview ? CONSTS.SENSE_PREVIEW_ROW_LIMIT : 1000,
                    mode = i.searchMode
                });
                r.Progress.Set(0, 0, string.Format("Downloading page {0}", page));
                var json = RequestJson(ApiRoot + "/2/files/search", i.access_token, postData, new State() { SendJson = true }, r.TableName);

                var doc = DataHelper.ConvertJsonToXml(json);
                var nodes = doc.SafeSelectNodes("//matches");

                // Because of short-circuiting, UpdateStart runs and moves start only when the
                // response reports more; a missing start, or one above 9999, stops paging.
                hasMore = HasMore(doc) && UpdateStart(doc, ref start);
                using (var dataTable = DataHelper.ConvertToDataTable(nodes, SELS.Search))
                {
                    r.Write(dataTable);
                    totalWritten += (ulong)dataTable.Rows.Count;
                }

                // page only feeds the progress message.
                ++page;
            }
            while (hasMore && !r.Progress.Cancelled && totalWritten < (ulong)rowLimit);
        }

        /// <summary>
        /// Builds the search_v2 body as {query, options} from dictionaries, so file_categories and
        /// file_extensions are included only when they are set.
        /// </summary>
        private void SearchV2(RequestPackage r, Inputs i, bool isSensePreview)
        {
            // max_results is 1000 per page or the preview cap, and path "" searches from the root.
            var options = new Dictionary<string, object>
            {
                {"path", i.searchFolder ?? ""},
                {"max_results", isSensePreview ? CONSTS.SENSE_PREVIEW_ROW_LIMIT : 1000},
                {"file_status", i.fileStatus },
                {"filename_only", i.filenameOnly }
            };
                
            if (!string.IsNullOrEmpty(i.fileCategories))
            {
                // "pdf, image" becomes ["pdf", "image"]; a trailing comma, as in "pdf,", yields an
                // extra empty string.
                options["file_categories"] = i.fileCategories.Split(',').Select(category => category.Trim()).ToArray();
            }

            if (!string.IsNullOrEmpty(i.fileExtensions))
            {
                options["file_extensions"] = i.fileExtensions.Split(',').Select(category => category.Trim()).ToArray();
            }

            var dataToSend = new Dictionary<string, object>
            {
                { "query", i.searchQuery},
                { "options", options}
            };

            var dataToSendJson = Json.ToJson(dataToSend);

            // Continuation pages come from files/search/continue_v2 with the cursor, through the
            // same RunPagedTable loop as List.
            this.RunPagedTable(r, i, "files/search_v2", "files/search/continue_v2", "//matches", dataToSendJson, SELS.SearchV2, isSensePreview);
        }
        
        /// <summary>
        /// Reads the first more element anywhere in the response and returns true only for the text
        /// "true" in any case.
        /// </summary>
        private bool HasMore(XmlDocument doc)
        {
            var hasMore = doc.SelectSingleNode("//more");
            return hasMore != null && !string.IsNullOrEmpty(hasMore.InnerText) && hasMore.InnerText.ToLowerInvariant() == "true";
        }

        /// <summary>
        /// Moves start to the offset returned by the response, so a returned 2000 becomes the next
        /// request's start; start is left unchanged and false is returned when the value is missing
        /// or not a number.
        /// </summary>
        private bool UpdateStart(XmlDocument doc, ref ulong start)
        {
            var start2 = doc.SelectSingleNode("//start");
            ulong start3;
            if (start2 != null && !string.IsNullOrEmpty(start2.InnerText) && ulong.TryParse(start2.InnerText, out start3))
            {
                // dropbox returns error given 'start' bigger than 9999
                if (start3 > 9999)
                {
                    return false;
                }
                
                start = start3;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The file path travels as JSON in the Dropbox-API-Arg header and the body is null; the
        /// HTTP response is handed on as a stream.
        /// </summary>
        private void GetRawFileAsBinary(RequestPackage r, Inputs i)
        {
            string header = Json.ToJson(new { path = i.dropboxPath }, true);
            var response = _httpApi.RequestWithAccessToken(eHTTPMethod.POST, ContentApiRoot + "/2/files/download", i.access_token, null, new State() { Header = "Dropbox-API-Arg: " + header }
                , TrackingInfo.Table(r.TableName));

            // Any preview environment, integrated or not, writes the stream with
            // WriteRawStreamNoPreview.
            if (r.Environment == eEnvironment.SensePreview)
                r.WriteRawStreamNoPreview(response.Response);
            else
                r.WriteRawStream(response.Response);
        }

        /// <summary>
        /// Makes the same download call as GetRawFileAsBinary, but decodes the body to a string and
        /// writes it as text/plain.
        /// </summary>
        private void GetRawFileAsText(RequestPackage r, Inputs i)
        {
            string header = Json.ToJson(new { path = i.dropboxPath }, true);
            var response = _httpApi.RequestWithAccessToken(eHTTPMethod.POST, ContentApiRoot + "/2/files/download", i.access_token, null, new State() { Header = "Dropbox-API-Arg: " + header }
                , TrackingInfo.Table(r.TableName));

            string text;
            if (r.Environment == eEnvironment.SensePreview)
            {
                // Only in preview is the text read through Files.ReadFileToText, with a limit
                // argument of 1000000 and progress reporting.
                text = Files.ReadFileToText(response.Response.GetResponseStream(), 1000000, r.Progress);
                r.WriteRaw(text, "text/plain");
            }
            else
            {
                text = response.ReadString();
                r.WriteRaw(text, "text/plain");
            }
        }

        /// <summary>
        /// Gives the host a GrpcUploadHandler: each buffer it receives is forwarded in full to
        /// UploadSessionHandler.WriteByteRange, and completion calls Complete, which targets
        /// i.dropboxUploadPath.
        /// </summary>
        private void Store(RequestPackage r, Inputs i)
        {
            var sessionHandler = new UploadSessionHandler(this._httpApi, this.DataHelper, i.access_token, i.dropboxUploadPath, r.TableName, this.Logger);
            var handler = new GrpcUploadHandler(buffer => sessionHandler.WriteByteRange(buffer, buffer.Length), sessionHandler.Complete);
            r.WriteRaw(handler, "application/octet-stream");
        }

        /// <summary>
        /// Host path permission, existence and size are checked before reading, so a refused,
        /// missing or oversized file fails without any network call.
        /// </summary>
        private void UploadFile(RequestPackage r, Inputs i)
        {
            HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.localPath);

            if (!System.IO.File.Exists(i.localPath))
            {
                throw new APIConnectorException("File '" + i.localPath + "' does not exist - please check the " + pLocalPath.Label + " parameter.", this);
            }

            var fileInfo = new System.IO.FileInfo(i.localPath);
            if (fileInfo.Length > DropboxConnector.MaxFileUploadSizeInBytes)
            {
                throw new APIConnectorException($"File size is greater than {MaxFileUploadSizeInMb} MB ({fileInfo.Length} bytes). This is currently unsupported. " +
                                                "Please contact us at " + CONSTS.SupportLink + " if you would like us to add support for uploading large files.",
                    this);
            }
            // The whole file is held in memory and sent as the request body in a single call.
            var raw = System.IO.File.ReadAllBytes(i.localPath);

            // mode, autorename and mute go in the Dropbox-API-Arg header because the body carries
            // the raw bytes; SendOctetStream sets the matching content type.
            string header = Json.ToJson(new { path = i.dropboxUploadPath, mode = i.mode, autorename = i.autoRename, mute = i.mute }, true);
            var json = RequestJson(ContentApiRoot + "/2/files/upload", i.access_token, raw, new State() { SendOctetStream = true, Header = "Dropbox-API-Arg: " + header }, r.TableName);

            // The response JSON holds the uploaded file's metadata, which is written as a single
            // table.
            var doc = DataHelper.ConvertJsonToXml(json);
            var nodes = doc.SafeSelectNodes("//DATA");

            using (var dataTable = DataHelper.ConvertToDataTable(nodes, SELS.CommonFile))
            {
                r.WriteSingle(dataTable);
            }
        }

        /// <summary>
        /// The permission check covers only the local target; the response is read fully into
        /// memory, and File.WriteAllBytes replaces any existing file at that path.
        /// </summary>
        private void DownloadFile(RequestPackage r, Inputs i)
        {
            HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.localDownloadPath);

            string header = Json.ToJson(new { path = i.dropboxPath }, true);
            var response = _httpApi.RequestWithAccessToken(eHTTPMethod.POST, ContentApiRoot + "/2/files/download", i.access_token, null, new State() { Header = "Dropbox-API-Arg: " + header }, TrackingInfo.Table(r.TableName));

            var bytes = response.ReadBytes();
            System.IO.File.WriteAllBytes(i.localDownloadPath, bytes);

            // The file's metadata comes from the dropbox-api-result header, because the body holds
            // the file content.
            string json = response.ResponseHeader("dropbox-api-result");
            var doc = DataHelper.ConvertJsonToXml(json);
            var nodes = doc.SafeSelectNodes("//DATA");
            using (var dataTable = DataHelper.ConvertToDataTable(nodes, SELS.CommonFile))
            {
                r.WriteSingle(dataTable);
            }
        }

        /// <summary>
        /// Writes one row: "true"/"NA" when get_current_account returns a non-empty account_id, and
        /// otherwise "false" with a reason; exceptions are caught and become that row rather than
        /// propagating.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, string access_token)
        {
            using (var checkTable = new DataTable())
            {
                checkTable.Columns.Add("authenticated");
                checkTable.Columns.Add("error_message");

                if (String.IsNullOrEmpty(access_token))
                {
                    checkTable.Rows.Add("false", "No access_token found.");
                }
                else
                {
                    try
                    {
                        var json = RequestJson(ApiRoot + "/2/users/get_current_account", access_token, r.TableName);
                        // Uses Json.JsonToXml rather than DataHelper.ConvertJsonToXml; only the
                        // presence of account_id matters here.
                        var xml = Json.JsonToXml(json);
                        var node = xml.SelectSingleNode("//account_id");
                        if(node != null && !string.IsNullOrEmpty(node.InnerText))
                            checkTable.Rows.Add("true", "NA");
                        else 
                            checkTable.Rows.Add("false", "Can't retrieve account info");
                    }
                    catch (Exception ex)
                    {
                        // When HTTP details can be parsed they are appended to the message after a
                        // comma.
                        string errorMessage = ex.Message;
                        var webEx = WebExceptionDetails.FindAndParseWebException(ex);
                        if (webEx != null)
                        {
                            errorMessage += ", " + webEx.GetAsSummaryString();
                        }
                        checkTable.Rows.Add("false", errorMessage);
                    }
                }

                r.WriteSingle(checkTable);
            }
        }

        /// <summary>
        /// Body-less overload that passes no entity and no State.
        /// </summary>
        private string RequestJson(string url, string access_token, string tableName)
        {
            return this.RequestJson(url, access_token, null, null, tableName);
        }

        private string RequestJson(string url, string access_token, object enclosedEntity, object state, string tableName)
        {
            return RequestJson(this._httpApi, url, access_token, enclosedEntity, state, tableName);
        }

        /// <summary>
        /// Static, so other types can post through their own IOAuth2APIHelper; every call is a POST
        /// tracked under the table name, and the text comes back with each ".tag" replaced by
        /// "tag".
        /// </summary>
        internal static string RequestJson(IOAuth2APIHelper httpApi, string url, string accessToken, object enclosedEntity, object state, string tableName)
        {
            IHttpHelperBasicResponse reader = httpApi.RequestWithAccessToken(eHTTPMethod.POST, url, accessToken, enclosedEntity,
                state, TrackingInfo.Table(tableName));

            // A name beginning with '.' is not a valid XML element name, and callers convert these
            // responses to XML, so the key is renamed to tag first.
            return reader.ReadString()
                .Replace(".tag", "tag");
        }

        /// <summary>
        /// For a column typed Timestamp in the table's selector list, returns three extra field
        /// expressions (full timestamp, date and time); any other column returns null.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            // SingleOrDefault expects at most one selector per table with this name and the
            // Timestamp type.
            if (SELS.TableToSelector.ContainsKey(tableName) && SELS.TableToSelector[tableName].SingleOrDefault(x => x.Name == columnName && x.Type == eDataType.Timestamp) != null)
            {
                // left(col, 10) takes the first ten characters, the YYYY-MM-DD part, and mid(col,
                // 12, 8) takes the eight characters from position 12, skipping the separator at
                // position 11, to give hh:mm:ss.
                var dateTimeUsa = $"left({columnName}, 10) & ' ' & mid({columnName}, 12, 8)";
                return new[]
                {
                    GetAdditionalFieldsHelper.Timestamp(dateTimeUsa, "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time($"mid({columnName}, 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
            }

            return null;
        }

        /// <summary>
        /// Provides a list of all the Urls that the APIConnector needs to be able to access
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            // Builds the list from the distinct OAuth URLs and then both API hosts, each added
            // only if it is not already present.
            var authUrls = _oauth2Implementation.GetOAuthUrls();

            return new SimpleRequiredPermissionsList(authUrls.Distinct().ToArray())
                        .AddIfNotPresent(ApiRoot).AddIfNotPresent(ContentApiRoot);
        }

        /// <summary>
        /// Also feeds the CanAuthenticate table notes built in PopulateTableSet.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return UsefulLink.Single("https://www.dropbox.com/account/connected_apps");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("Core API", "https://www.dropbox.com/developers/documentation/http/documentation", "");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Dropbox Developer Terms and Conditions", "https://www.dropbox.com/developers/reference/tos", "");
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("Developer Blog", "https://blogs.dropbox.com/developers/", "");
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.Free;
        }
    }
}
