/*
 * Exposes SharePoint sites, lists, groups, users, folders and files through the SharePoint REST
 * API as named tables, authenticated with an OAuth2 refresh token. PopulateTableSet builds the
 * OAuth2 objects, creates every parameter and declares which tables need which parameters; it must
 * run before any request, because the fields it sets are read later. For each request,
 * onRequestTable copies the current parameter values into an Inputs snapshot, checks for a refresh
 * token, builds a REST URL for the requested table and passes it to a writer. WriteTable pages
 * through XML feed results until a row limit, cancellation or the last page; GetFile and
 * DownloadFile fetch raw file content instead.
 */
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using static Office365Connector.Office365OAuth2;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

namespace Office365Connector
{
    public class Office365Connector : APIConnectorBase
    {
        public override string Name => $"Garvovex Office 365 Sharepoint Connector";

        public override string HelpUrl => ConvertHelpIdToURL("helpid:Office365Sharepoint_connector");

        /// <summary>
        /// Shared parameter definitions created in PopulateTableSet; onRequestTable reads their
        /// CurrentValue only inside the validation callback and copies them into an Inputs object.
        /// </summary>
        private ParameterSimple pBaseUrl;
        private ParameterSimple pPrompt;
        private ParameterSimple pMaxResults;
        private ParameterSimple pSubSite;
        private ParameterSimple pListID;
        private ParameterSimple pDataFeed;
        private ParameterSimple pFolder;
        private ParameterSimple pFileID;
        private ParameterSimple pGroupID;
        private ParameterSimple pUserId;
        private ParameterSimple pLocalPath;

        /// <summary>
        /// Token parameter built around the same OAuth2 implementation used for HTTP calls; every
        /// table except CanAuthenticate lists it as required.
        /// </summary>
        private ParameterOAuth2Token _pOauthToken;

        /// <summary>
        /// Created in PopulateTableSet and also used by GetRequiredPermissions, so that method
        /// relies on PopulateTableSet having run first.
        /// </summary>
        private IOAuth2ImplementationRefreshToken _oauth2Implementation;
        /// <summary>
        /// Helper that makes GET requests with the refresh token; all data, file and auth-check
        /// calls go through it.
        /// </summary>
        private IOAuth2WithRefreshTokenAPIHelper _httpAPI;

        /// <summary>
        /// Column order here must match the order of the two values passed to Rows.Add in
        /// WriteAuthCheckTable, because the same array defines the CanAuthenticate schema and the
        /// table actually written.
        /// </summary>
        private static readonly string[] AUTH_TABLE_COLS = { "authenticated", "error_message" };
        /// <summary>
        /// Keys are the choices shown in the prompt parameter; values are passed to the OAuth2
        /// client details, so the no-prompt choice sends null rather than a prompt string.
        /// </summary>
        private static readonly Dictionary<string, string> PromptKeyValuePairs = new Dictionary<string, string>
        {
            {CONSTS.NoPrompt, null},
            {CONSTS.ConsentPrompt, CONSTS.ConsentPrompt},
            {CONSTS.SelectAccountPrompt, CONSTS.SelectAccountPrompt}
        };

        /// <summary>
        /// Runs once to wire up OAuth2 and declare the tables; onRequestTable and
        /// GetRequiredPermissions depend on the fields it assigns.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            // Client id and secret come from host settings for this connector id, not from user
            // parameters.
            string clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);

            // Invoked by the OAuth2 implementation when it needs client details, and reads
            // settings at that time rather than now.
            Func<ClientDetails> getConsentUrlClientDetails = () =>
            {
                //We do this here as the information is not necessarily available at the time PopulateTableSet is called
                //(i.e. base url may be a parameter that is not yet known at start-up, such as in a dynamic data connection string)
                string redirectUri = Settings.GetSetting("baseUrl") as string;
                // The base URL doubles as the redirect URI, so without it no consent URL can be
                // built.
                if (string.IsNullOrWhiteSpace(redirectUri))
                {
                    throw new APIConnectorException($"No {pBaseUrl.Label} set", this);
                }

                // A blank prompt setting falls back to the consent prompt, matching the
                // parameter's default value.
                string setting = Settings.GetSetting(CONSTS.PromptSettingKey) as string;
                if (string.IsNullOrWhiteSpace(setting))
                {
                    setting = CONSTS.ConsentPrompt;
                }

                // Guards the dictionary lookup below so an unknown stored value gives a connector
                // error instead of a KeyNotFoundException.
                if (!PromptKeyValuePairs.ContainsKey(setting))
                {
                    throw new APIConnectorException($"Could not find key '{setting}' in valid prompt values.", this);
                }
                var prompt = PromptKeyValuePairs[setting];

                return new ClientDetails(redirectUri, prompt);
            };
            // The OAuth2 implementation gets the deferred client-details callback, the API call
            // tracker and the logger; the HTTP helper and token parameter are then built on that
            // same instance.
            _oauth2Implementation = new Office365OAuth2(clientId, clientSecret, getConsentUrlClientDetails, HostServices.APICallTracker, Logger);
            _httpAPI = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);

            _pOauthToken = new ParameterOAuth2Token(_oauth2Implementation);

            // Required connection parameter, validated as an HTTP or HTTPS URL; localhost is
            // blocked when running integrated or when the environment does not allow localhost
            // access.
            pBaseUrl = new ParameterSimple("baseUrl")
            {
                Label = "Base URL",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                Notes = "e.g. https://YOUR_SITE.sharepoint.com",
                IsConnectionParam = true
            }
            .AddValidationRule(new HttpHttpsValidationRule(HostServices.Environment.IsRunningIntegratedInSense))
                .AddValidationRule(new BlockLocalhostUrlValidationRule(HostServices.Environment.IsRunningIntegratedInSense || !HostServices.Environment.AllowLocalHostAccess));
            // Base URL and prompt are registered as dependents of the token parameter, since both
            // feed into the consent request.
            _pOauthToken.DependentParameters.Add(pBaseUrl);

            // The cast is needed because SetPossibleValues returns a base parameter type; the
            // possible values are the dictionary keys, so any value picked in the UI passes the
            // lookup in the consent callback.
            pPrompt = (ParameterSimple) new ParameterSimple(CONSTS.PromptSettingKey)
            {
                Label = "Prompt / consent level",
                ParameterMode = eInputParameterMode.Required,
                Type = eInputParameterType.String,
                UiType = eParameterExUIType.iDataSelectList,
                DefaultValue = CONSTS.ConsentPrompt,
                InitialUIValue = CONSTS.ConsentPrompt,
                Notes = "The default behaviour is to prompt for consent. " +
                        $"If your admin has already granted permission for you, use '{CONSTS.NoPrompt}'.",
                IsConnectionParam = true
            }.SetPossibleValues(PromptKeyValuePairs.Select(kvp => kvp.Key).ToArray());
            _pOauthToken.DependentParameters.Add(pPrompt);


            // Holds an OData path relative to the site's REST root; GetDataFeed adds a leading
            // slash when missing and prefixes it with /_api.
            pDataFeed = new ParameterSimple("dataFeed")
            {
                Label = "Feed",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Notes = "e.g. an XXXXX_Feed, XXXXX_Entry or XXXXX_Items entry from another table (e.g. ListItemsFromID, ListFolders, ListFiles)." + Environment.NewLine + Environment.NewLine + "Note, we would recommend you append ?$top=1000 to the end of the feed to download the data in larger chunks."
            };

            pSubSite = new ParameterSimple("subSite")
            {
                Label = "Site/Subsite Path",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Notes = "e.g. /subSiteName, /sites/mysitecollection, /sites/mysitecollection/subSiteName"
            };

            pFolder = new ParameterSimple("folder")
            {
                Label = "Folder",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Notes = "This is the ServerRelativeUrl value from the ListFolders table."
            };

            pFileID = new ParameterSimple("fileId")
            {
                Label = "UniqueId For File",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Notes = "This should look something like '9aee9951-ea6b-4c37-8b8d-4e2d3fb1745e'. You can retrieve this from the UniqueId column in the ListFiles table."
            };

            pGroupID = new ParameterSimple("groupId")
            {
                Label = "Id For Group",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Notes = "You can retrieve this from the Id column in the Groups table."
            };

            pUserId = new ParameterSimple("userId")
            {
                Label = "Id For User",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Notes = "You can retrieve this from Id columns in other tables."
            };

            pListID = new ParameterSimple("listId")
            {
                Label = "ID For List",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String,
                Notes = "This should look something like '9aee9951-ea6b-4c37-8b8d-4e2d3fb1745e'. You can retrieve this from the id column for a list discovered using the List table."
            };

            // Minimum of 1 means a zero or negative limit fails validation; WriteTable treats null
            // as no limit.
            pMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max Results",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.Int,
                Minimum = 1,
                Notes = $"Value should be greater than or equal to {1}."
            };

            // Target file path for DownloadFile, checked against the host's path permissions
            // before anything is written.
            pLocalPath = new ParameterSimple("localPath")
            {
                Label = "Local download path",
                Notes = "The local path to download to (including filename and extension).",
                ParameterMode = eInputParameterMode.Optional,
                Type = eInputParameterType.String
            };

            // Connection-check table: the host treats the authenticated column equal to true as
            // success and reads error_message otherwise; its notes list the revoke URLs from
            // GetRevokeAccessUrlList.
            ts.AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pBaseUrl)
                .AsOptional(pPrompt)
                .AsRequired(_pOauthToken)
                .SetSchema(AUTH_TABLE_COLS)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()) + CONSTS.MICROSOFT_AUTH_DESCRIPTION);

            // Schemaless tables take their columns from whatever the REST feed returns; each needs
            // the base URL and token and may narrow to a subsite.
            ts.AddTableDefinition("SubSites")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite, pMaxResults)
                .SetNotes("This is used to get available subsites.");

            ts.AddTableDefinition("Lists")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite, pMaxResults)
                .SetNotes("This is used to get available lists.");

            ts.AddTableDefinition("SiteUsers")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite, pMaxResults)
                .SetNotes("This is used to get users from a site.");

            ts.AddTableDefinition("Groups")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite, pMaxResults)
                .SetNotes("This is used to get available groups.");

            // Tables keyed by an id make that id parameter required, while subsite and row limit
            // stay optional.
            ts.AddTableDefinition("UsersInGroup")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite)
                .AsRequired(pGroupID)
                .AsOptional(pMaxResults)
                .SetNotes("This is used to get available users in a group.");

            ts.AddTableDefinition("UserFromId")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite)
                .AsRequired(pUserId)
                .SetNotes("This is used to get user details from an id.");

            ts.AddTableDefinition("ListItemsFromID")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite)
                .AsRequired(pListID)
                .AsOptional(pMaxResults)
                .SetNotes("Enter the value from the ID column from a list discovered using the Lists table.");

            // Raw XML variant of ListItemsFromID: entries are written as XML fragments wrapped in
            // a root element instead of being turned into rows.
            ts.AddTableDefinition("ListItemsFromIDAsXml")
                .SetIsRaw(TableDefinition.eRawDataType.XML)
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite)
                .AsRequired(pListID)
                .AsOptional(pMaxResults)
                .SetNotes("Enter the value from the ID column from a list discovered using the Lists table. Retrieves a given list with items metadata as XML.");
            
            ts.AddTableDefinition("GetDataFeed")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite)
                .AsRequired(pDataFeed)
                .AsOptional(pMaxResults)
                .SetNotes("This is used to get a data feed.");

            ts.AddTableDefinition("ListFolders")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite, pFolder, pMaxResults);

            ts.AddTableDefinition("ListFiles")
                .SetSchemaless()
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite, pFolder, pMaxResults);

            // Raw table whose output depends on the request environment: a text preview in
            // non-default environments, binary bytes otherwise.
            ts.AddTableDefinition("GetFile")
                .SetIsRaw(TableDefinition.eRawDataType.Image)
                .SetNotes("This will attempt to render the file as text in the user interface but will stream it as binary over an actual HTTP data request.")
                .AsRequired(pBaseUrl, _pOauthToken)
                .AsOptional(pSubSite)
                .AsRequired(pFileID);

            // Writes the file to disk and returns a single status row instead of file content.
            ts.AddTableDefinition("DownloadFile")
                .AddSpecialTableRequirements(default(eSpecialTableRequirement))
                .SetNotes("Download a file. Note this will overwrite any local file in the same location.")
                .AsRequired(pBaseUrl, _pOauthToken, pLocalPath)
                .AsOptional(pSubSite)
                .AsRequired(pFileID);

        }

        #region onRTable
        /// <summary>
        /// Per-request snapshot of parameter values, so the rest of the request works on plain
        /// fields rather than the shared parameter objects.
        /// </summary>
        class Inputs
        {
            //Core
            internal string refresh_token;
            //Optional parameters
            internal string dataFeed;
            internal string folder;
            internal string baseUrl;
            internal string subSite;
            internal string listID;
            internal string fileID;
            internal string groupID;
            internal string userID;
            internal string localPath;
            internal int? maxResults;
        }

        /// <summary>
        /// Dispatches one table request: snapshot inputs, check authentication, then build the REST
        /// URL for the table name and hand it to the matching writer.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            var inputs = new Inputs();

            // Values are copied inside this callback, the point where the table set has validated
            // and set the current values for this request.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.refresh_token = _pOauthToken.refresh_token;
                inputs.baseUrl = pBaseUrl.CurrentValue;
                inputs.subSite = pSubSite.CurrentValue;
                inputs.dataFeed = pDataFeed.CurrentValue;

                // Normalises the subsite to start with a slash, since it is appended directly to
                // the base URL; for example "sites/a" becomes "/sites/a".
                if (!string.IsNullOrEmpty(inputs.subSite) && !inputs.subSite.StartsWith("/"))
                {
                    inputs.subSite = "/" + inputs.subSite;
                }

                // Null when no max results was given, which later means "read every page".
                inputs.maxResults = pMaxResults.CurrentValueAsInt();
                inputs.listID = pListID.CurrentValue;
                inputs.fileID = pFileID.CurrentValue;
                inputs.groupID = pGroupID.CurrentValue;
                inputs.userID = pUserId.CurrentValue;
                inputs.folder = pFolder.CurrentValue;
                inputs.localPath = pLocalPath.CurrentValue;
            });

            // Only tables that declare the token parameter are checked; CanAuthenticate still runs
            // without a token so it can report false rather than fail.
            if (string.IsNullOrEmpty(inputs.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, _pOauthToken))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                // Every other table stops here with an exception after the balloon has been shown.
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate"))
                {
                    throw new APIConnectorException("No refresh_token found for " + Name, this);
                }
            }

            // Table names are matched exactly and case-sensitively here; unknown names reach the
            // unsupported-table exception.
            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, inputs.refresh_token);
                    break;
                case "SubSites":
                {
                    // SubSites, ListFolders and ListFiles pass columns to move to the front so the
                    // most useful identifiers appear first in the output.
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"/_api/web/webinfos/");
                    WriteTable(url, r, inputs, new string[] {"title", "ServerRelativeUrl", "id"});
                    break;
                }
                case "Lists":
                {
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"/_api/web/lists/");
                    WriteTable(url, r, inputs);
                    break;
                }
                case "ListItemsFromID":
                {
                    // The list id is placed inside lists('...') unchanged, so it must be the
                    // list's GUID as shown by the Lists table.
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"/_api/web/lists('{inputs.listID}')/items");
                    WriteTable(url, r, inputs);
                    break;
                }
                case "ListItemsFromIDAsXml":
                {
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"/_api/web/lists('{inputs.listID}')/items");
                    // In this data-load environment the row count is capped at the preview row
                    // limit: a smaller requested maximum is kept, a larger or missing one becomes
                    // the limit.
                    if (r.Environment == eEnvironment.SenseDataLoad)
                    {
                        inputs.maxResults = inputs.maxResults.HasValue
                            ? Math.Min(inputs.maxResults.Value, CONSTS.SENSE_PREVIEW_ROW_LIMIT)
                            : CONSTS.SENSE_PREVIEW_ROW_LIMIT;
                    }

                    // Opening and closing tags wrap the entry fragments written by WriteTable so
                    // the raw output has a single root element.
                    r.WriteRawXml("<DATA>");
                    WriteTable(url, r, inputs);
                    r.WriteRawXml("</DATA>");

                    break;
                }
                case "Groups":
                {
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"_api/web/sitegroups");
                    WriteTable(url, r, inputs);
                    break;
                }
                case "UsersInGroup":
                {
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"_api/web/sitegroups/GetById({inputs.groupID})/users");
                    WriteTable(url, r, inputs);
                    break;
                }
                case "SiteUsers":
                {
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"_api/web/siteusers");
                    WriteTable(url, r, inputs);
                    break;
                }
                case "UserFromId":
                {
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"_api/web/getuserbyid({inputs.userID})");
                    WriteTable(url, r, inputs);
                    break;
                }
                case "GetDataFeed":
                {
                    // Accepts feeds with or without a leading slash; for example "web/lists" and
                    // "/web/lists" both become "/_api/web/lists".
                    string dataFeed = inputs.dataFeed.StartsWith("/") ? inputs.dataFeed : $"/{inputs.dataFeed}";
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"/_api{dataFeed}");
                    WriteTable(url, r, inputs);
                    break;
                }
                case "ListFolders":
                {
                    // The folder value is inserted into GetFolderByServerRelativeUrl('...') as
                    // given; an empty folder leaves the quotes empty.
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"/_api/web/GetFolderByServerRelativeUrl('{inputs.folder}')/Folders");
                    WriteTable(url, r, inputs, new[] { "Name", "ServerRelativeUrl", "UniqueId" });
                    break;
                }
                case "ListFiles":
                {
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"/_api/web/GetFolderByServerRelativeUrl('{inputs.folder}')/Files");
                    WriteTable(url, r, inputs, new[] { "UniqueId", "Name", "title" });
                    break;
                }
                case "GetFile":
                {
                    // The metadata URL without /$value returns the file's properties; adding
                    // /$value fetches the file content itself.
                    string urlFileInfo = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"/_api/web/GetFileById('{inputs.fileID}')");
                    string url = $"{urlFileInfo}/$value";

                    // Non-default environments take the preview path, which makes two calls: one
                    // for metadata and one for content.
                    if (r.Environment != default(eEnvironment))
                    {
                        //Outside a plain data request this shows the file as a text preview, for files up to 5MB
                        string sFileInfoResult = _httpAPI.GetWithRefreshToken(urlFileInfo, inputs.refresh_token,
                                TrackingInfo.Table(r.TableName))
                            .ReadString();

                        var fileInfoDoc = new XmlDocument();
                        fileInfoDoc.LoadXml(sFileInfoResult);

                        // Reads the first d:Length element of the metadata XML by its prefixed tag
                        // name; a missing element gives null and then the exception below.
                        string sLength = fileInfoDoc.GetElementsByTagName("d:Length")?[0]?.InnerText;
                        if (String.IsNullOrEmpty(sLength))
                        {
                            throw new APIConnectorException("Could not find length of file in response", this);
                        }
                        var length = Int32.Parse(sLength);
                        // 5242880 bytes is 5 * 1024 * 1024; larger files get a plain-text notice
                        // instead of their content, and the method returns without downloading
                        // them.
                        if (length > 5242880)//5MB
                        {
                            r.WriteRaw(
                                $"Text preview of files larger than {5}MB not supported (size is {length} bytes).",
                                "text/plain");
                            return;
                        }

                        IHttpHelperBasicResponse response = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token,
                            TrackingInfo.Table(r.TableName));

                        r.WriteRaw(response.ReadString(), "text/plain");
                    }
                    else
                    {
                        // Default environment streams the raw bytes with a generic binary content
                        // type, with no size check.
                        IHttpHelperBasicResponse response = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token,
                            TrackingInfo.Table(r.TableName));
                        r.WriteRaw(response.ReadBytes(), "application/octet-stream");
                    }
                    break;
                }
                case "DownloadFile":
                {
                    // Same content URL as GetFile's /$value, but the bytes go to a local file
                    // through DownloadFile.
                    string url = ConnectorHelpers.ConcatenateUrls(inputs.baseUrl + inputs.subSite, $"/_api/web/GetFileById('{inputs.fileID}')/$value");
                    DownloadFile(url, r, inputs);
                    break;
                }
                // OtherData is recognised but always answers with the contact-us message as an
                // error.
                case "OtherData":
                    throw new APIConnectorException(GetContactUsMessage(), this);
                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Writes a one-row table of authenticated and error_message; failures to get a token
        /// become a false row rather than an exception.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, string refresh_token)
        {
            using (var table = DataHelper.CreateEmptyDataTable(AUTH_TABLE_COLS))
            {
                // No token means no network call: the row is false with a fixed message.
                if (string.IsNullOrEmpty(refresh_token))
                {
                    table.Rows.Add("false", "No refresh_token found.");
                }
                else
                {
                    try
                    {
                        // Success means the helper returned a non-empty access token for the
                        // refresh token; an empty token is reported as false.
                        string sAccessToken = _httpAPI.GetCurrentToken(refresh_token).AccessToken;
                        if (!string.IsNullOrEmpty(sAccessToken))
                        {
                            table.Rows.Add("true", "NA");
                        }
                        else
                        {
                            table.Rows.Add("false", "Can't retrieve token for refresh_token");
                        }
                    }
                    catch (Exception ex)
                    {
                        // When the failure wraps an HTTP error with a response body, that body is
                        // reported because it usually carries the server's reason; otherwise the
                        // exception message is used.
                        WebExceptionDetails wex = WebExceptionDetails.FindAndParseWebException(ex);
                        if (wex != null && !string.IsNullOrEmpty(wex.ResponseBody))
                        {
                            table.Rows.Add("false", wex.ResponseBody);
                        }
                        else
                        {
                            table.Rows.Add("false", ex.Message);
                        }
                    }
                }

                r.WriteSingle(table);
            }
        }

        /// <summary>
        /// Fetches an OData XML feed page by page and writes rows until the next-page link runs
        /// out, the row limit is reached, the writer signals completion or the request is
        /// cancelled; throws if no row was written.
        /// </summary>
        private void WriteTable(string url, RequestPackage r, Inputs inputs, string[] colsToMoveToFront = null)
        {
            // $top asks the server for a page size, capped at 1000; for example maxResults 250 on
            // a URL without "?" gives "?$top=250", while 5000 gives "?$top=1000" and relies on
            // further pages.
            string urlWithCount = url;
            // With no limit no $top is added, so the server's default page size applies.
            if (inputs.maxResults != null)
            {
                if (inputs.maxResults < 1000)
                {
                    urlWithCount += string.Format("{1}$top={0}", inputs.maxResults.Value, url.Contains("?") ? "&" : "?");
                }
                else
                {
                    urlWithCount += string.Format("{1}$top={0}", 1000, url.Contains("?") ? "&" : "?");
                }
            }

            // rowsRetrieved counts across all pages and is passed by ref to ODataHelper.Write,
            // which updates it.
            int rowsRetrieved = 0;
            Action<DataTable> fixupDataTable = null;
            // The fixup is only built when columns were requested, so null is passed to the writer
            // otherwise.
            if (colsToMoveToFront != null)
            {
                fixupDataTable = dt => MoveColumnsToFront(dt, colsToMoveToFront);
            }

            int pageNumber = 0;
            // Loop ends when GetNextUrl yields null or the running count reaches the limit; a null
            // limit never stops it by count.
            while (urlWithCount != null && (inputs.maxResults == null || rowsRetrieved < inputs.maxResults))
            {
                // Page number is only used in the tracking info for each request.
                pageNumber++; //For logging
                string sResult = _httpAPI.GetWithRefreshToken(urlWithCount, inputs.refresh_token,
                    TrackingInfo.TableAndPage(r.TableName, pageNumber)).ReadString();

                // The response is loaded through the sanitising loader, with the URL attached as
                // extra information.
                XmlDocumentEx doc = Helpers.Xml.CreateSafeXmlDocumentEx(Logger);
                doc.SanitiseAndLoad(sResult, new AdditionalInfo()
                    .Add("url", urlWithCount));

                // Checked after the download so a cancelled request stops before writing this
                // page.
                if (r.Progress.Cancelled)
                {
                    break;
                }

                // The namespace manager lets ODataHelper resolve the feed's prefixed elements.
                XmlNamespaceManager nsmgr = ODataHelper.GetNameSpaceManager(doc.NameTable);

                // The XML table bypasses ODataHelper.Write and writes each entry's outer XML; the
                // name() test matches feed and entry elements by qualified name without needing
                // the namespace manager.
                if (r.TableName == "ListItemsFromIDAsXml")
                {
                    foreach (XmlNode entry in doc.SafeSelectNodes("/*[name()='feed']/*[name()='entry']"))
                    {
                        r.WriteRawXml(entry.OuterXml);
                        rowsRetrieved++;
                        // When maxResults is null this comparison is false, so every entry on the
                        // page is written.
                        if (rowsRetrieved >= inputs.maxResults)
                        {
                            break;
                        }
                    }
                }
                else if (ODataHelper.Write(r, inputs.maxResults, doc, nsmgr, ref rowsRetrieved, fixupDataTable))
                {
                    break;
                }

                // A second check after writing avoids updating progress and fetching another page
                // once cancelled.
                if (r.Progress.Cancelled)
                {
                    break;
                }

                // Progress and the next link both come from the current page; the next URL already
                // carries the paging state, so $top is not re-added.
                ODataHelper.UpdateProgress(r.Progress, doc, nsmgr, inputs.maxResults, rowsRetrieved);
                urlWithCount = ODataHelper.GetNextUrl(doc, nsmgr);
            }

            // An empty result is treated as an error rather than an empty table, including when
            // cancellation happened before any row.
            if (rowsRetrieved == 0)
            {
                throw new APIConnectorException("No rows returned.", this);
            }
        }

        /// <summary>
        /// Moves the named columns that exist to the start, in the given order, skipping missing
        /// ones without leaving gaps; for example with Name, ServerRelativeUrl and UniqueId where
        /// ServerRelativeUrl is absent, Name goes to position 0 and UniqueId to 1.
        /// </summary>
        private void MoveColumnsToFront(DataTable dt, params string[] cols)
        {
            int pos = 0;
            foreach (var col in cols)
            {
                if (dt.Columns.Contains(col))
                {
                    dt.Columns[col].SetOrdinal(pos);
                    pos++;
                }
            }
        }

        /// <summary>
        /// Reports the outcome as one status row; every exception, including a refused path, is
        /// caught and reported as an error row instead of being thrown.
        /// </summary>
        private void DownloadFile(string url, RequestPackage r, Inputs i)
        {
            using (var dt = DataHelper.CreateEmptyDataTable("status", "error_message"))
            {
                try
                {
                    // The path check runs before the HTTP call, so a disallowed path never
                    // triggers a download.
                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.localPath);
                    IHttpHelperBasicResponse response = _httpAPI.GetWithRefreshToken(url, i.refresh_token, TrackingInfo.Table(r.TableName));
                    // WriteAllBytes replaces any existing file at the path, as the table notes
                    // warn.
                    File.WriteAllBytes(i.localPath, response.ReadBytes());
                    dt.Rows.Add("OK", string.Empty);
                }
                catch (Exception ex)
                {
                    dt.Rows.Add("error", ex.Message);
                }
                r.WriteSingle(dt);
            }
        }
        #endregion onRTable

        /// <summary>
        /// Permissions are the distinct OAuth URLs plus a wildcard under the base URL, so every
        /// path on the configured site is covered.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            //use hardcoded base url for user sites
            string url = Settings.GetSetting("baseUrl", "YOUR-BASE-URL").ToString();
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            url += "*";

            // _oauth2Implementation must already be set by PopulateTableSet; AddIfNotPresent
            // avoids a duplicate when the wildcard URL is already in the OAuth list.
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().Distinct().ToArray()).AddIfNotPresent(url);
        }
        public override ePriceBand GetPriceBand() => ePriceBand.Pro;

        public override string LefAttributeName => "O365SHAREPOINT";

        /// <summary>
        /// No status page is offered, so an empty sequence is returned.
        /// </summary>
        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return Enumerable.Empty<UsefulLink>();
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs",
                "https://docs.microsoft.com/en-us/sharepoint/dev/sp-add-ins/get-to-know-the-sharepoint-rest-service", "");
        }

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return UsefulLink.Single("Microsoft APIs Terms of Use",
                "https://docs.microsoft.com/en-us/legal/microsoft-apis/terms-of-use", "");
        }

        /// <summary>
        /// Separate revoke pages for personal and business accounts; the CanAuthenticate notes list
        /// both.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return new List<UsefulLink>()
            {
                new UsefulLink("Personal Account", "https://account.live.com/consent/Manage",""),
                new UsefulLink("Business Account", "https://portal.office.com/account/#apps","")
            };
        }
    }
}
