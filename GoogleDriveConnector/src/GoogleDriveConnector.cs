/*
 * Exposes Google Drive and Google Sheets as named tables: listing drives, files, permissions,
 * revisions, spreadsheets and worksheets, reading sheet data, downloading raw files, and creating,
 * updating or uploading files. PopulateTableSet builds the OAuth2 objects and every parameter
 * once, then declares each table and which parameters it needs. For each request, onRequestTable
 * copies the validated parameter values into an Inputs snapshot and checks for a refresh token,
 * and WriteTable dispatches on the table name to a writer. The writers share one pattern: wait on
 * a throttler keyed by the hashed refresh token, call the API through the OAuth2 helper, convert
 * the JSON response to XML, map it to a DataTable with a selector list, and write that to the
 * request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2.OAuth2Implementations;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Parameters.ValidationRules;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using GoogleDriveConnector.GoogleDriveUpload;
using APIConnectorInterfaces.GrpcSupport;

namespace GoogleDriveConnector
{
    public class GoogleDriveConnector : APIConnectorBase
    {
        /// <summary>
        /// Delay between calls, derived from the ten-calls-per-second cap; the const can be read
        /// here because consts are compile-time values, so the declaration order does not matter.
        /// </summary>
        private readonly int msBetweenReqs = Throttling.MsFromMaxCallsPerSecond(MAX_CALLS_PER_SECOND);
        private const int MAX_CALLS_PER_SECOND = 10;
        /// <summary>
        /// Upload chunk size for UploadFile: 5 * 1024 * 1024 = 5242880 bytes, so each chunk is 5
        /// MiB.
        /// </summary>
        private const int CHUNK_SIZE = 5242880;

        #region Overrides of APIConnectorBase

        public override string Name => "Garvovex Google Drive & Spreadsheets Connector";
        public override string HelpUrl => ConvertHelpIdToURL("helpid:Google_drive_connector");
        public override string APIVersion => "v2, v3, v4";

        /// <summary>
        /// Runs once per table set. It creates the OAuth2 implementation first, because the API
        /// helper and the token parameter are both built from it. Every ParameterSimple field used
        /// later by onRequestTable is assigned here, so no request can run before this has
        /// populated them.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {
            var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            var callbackUri = HostServices.Environment.ConnectorSettings.GetRedirectUrl(ConnectorId);

            // The scope string asks for the identity scopes plus full Drive and Sheets access,
            // which covers every Drive v2/v3 and Sheets v4 call made by the tables below.
            _oauth2Implementation = new GoogleOAuth2Implementation(clientId, clientSecret, callbackUri, "email profile https://www.googleapis.com/auth/drive https://www.googleapis.com/auth/spreadsheets", HostServices.APICallTracker, true);

            _oauth2APIHelper = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
            // Subscribes so that requests carrying a CreateFileState get their Content-Type header
            // set before sending; the uploads rely on this for the CSV and JSON bodies.
            _oauth2APIHelper.ConfigureRequest += HttpHelper_ConfigureRequest;
            pOAuth2 = new ParameterOAuth2Token(_oauth2Implementation);
                
            pFileId = new ParameterSimple("fileId") { Label = "File ID", Notes = "You should retrieve this from the id column of the ListFiles table.", ParameterMode = eInputParameterMode.Search };
            pFolderId = new ParameterSimple("folderId") { Label = "Folder ID / Drive ID", Notes = "This is the long ID in the URL when you are viewing the folder or drive in the Google Drive web site." , ParameterMode = eInputParameterMode.Search};
            pDriveId = new ParameterSimple("driveId") {Label = "Drive ID", Notes = "Leave empty to search in your your personal drive or * to search across all drives. Alternatively enter an id from the ListSharedDrives table (or the long ID in the URL when you are viewing the drive in the Google Drive web site.).", ParameterMode = eInputParameterMode.Search};
            pFileQuery = new ParameterSimple("query") { Label = "Query", ParameterMode = eInputParameterMode.Simple, Notes = "Please see the help page for this connector or the notes linked from the table description to see how to construct this."};

            // Shares the URL key "query" with pFileQuery but has its own second identifier, so
            // ListFiles and ListSpreadsheets keep separate values; the file path and file name
            // parameters below follow the same pattern.
            pSpreadsheetQuery = new ParameterSimple("query", "spreadsheetQuery") { Label = "Query", ParameterMode = eInputParameterMode.Simple, Notes = "Please see the help page for this connector or the notes linked from the table description to see how to construct this."};

            // The validation rule attached here rejects local-host download URLs, because this
            // value is fetched as-is with the user's token by GetRawFileAsText, GetRawFileAsBinary
            // and DownloadRawFile.
            pExportPath = new ParameterSimple("exportPath") { Label = "Download URL", Notes = "This can be obtained from the downloadUrl column of the ListFiles table for the file you wish to access.", ParameterMode = eInputParameterMode.Search}.AddValidationRule(new BlockLocalhostUrlValidationRule(true));
            pGID = new ParameterSimple("gidOverride") { Label = "GID Override", Notes = "If you are not getting back the worksheet expected, locate the gid parameter in the URL when viewing the worksheet online and enter it here.",  ParameterMode = eInputParameterMode.Search};
            pSpreadsheet = new ParameterSimple("spreadsheetKey") { Label = "Spreadsheet Key", Notes = "You should retrieve this from the key column of the ListSpreadsheets table.", ParameterMode = eInputParameterMode.Search };
            pWorkSheetKey = new ParameterSimple("worksheetKey") { Label = "Worksheet Key", Notes = "You should retrieve this from the worksheetKey column of the ListWorksheets table.", ParameterMode = eInputParameterMode.Search };
            pCSVFilePathForUpload = new ParameterSimple("filePath", "filePathCsv") { Label = "CSV File Path", Notes = "The local file path (including filename and extension).", ParameterMode = eInputParameterMode.Simple };
            pFilePathForUpload = new ParameterSimple("filePath", "filePathForUpload") { Label = "File Path", Notes = "The local file path (including filename and extension).", ParameterMode = eInputParameterMode.Simple };
            pTargetPath = new ParameterSimple("targetPath") { Label = "Target File Path (including filename)", Notes = $"Path to download file to including directory and filename. {CONSTS.ProductName} must have write access to this location.", ParameterMode = eInputParameterMode.Simple};
            pFileNameSpreadsheet = new ParameterSimple("fileName", "fileNameSpreadsheet") { Label = "New Spreadsheet File Name", ParameterMode = eInputParameterMode.Simple };
            pFileName = new ParameterSimple("fileName", "fileName") { Label = "File Name", Notes = "Name of the file to create or overwrite in Google Drive", ParameterMode = eInputParameterMode.Simple };

            // Stored as the string "False" and parsed with CurrentValueAsBool in onRequestTable;
            // excluding it from additional URL parameters keeps it out of the API query string.
            pGenerateNumberedColumns = new ParameterSimple("generatedNumberedColumns") { Label = "Generate Numbered Columns", Notes = "Column names will be created as Column1, Column2 etc.", ParameterMode = eInputParameterMode.Simple, Type = eInputParameterType.Bool, DefaultValue = false.ToString(), InitialUIValue = false.ToString(), AdditionalUrlParameterMode = eIncludeInAdditionalUrlParametersMode.Never };
            pSkipFirstXRows = new ParameterSimple("skipRows") { Label = "Skip First X Rows", Notes = "The number of rows specified will be excluded from the output.", ParameterMode = eInputParameterMode.Simple, Type = eInputParameterType.Int };
            // The three allowed values are passed verbatim into the Sheets values URL by
            // GetSheetValues, and the possible-values validation rejects anything else before the
            // call is made.
            pValueRenderOption = new ParameterSimple("valueRenderOption") { Label = "Value Render Option", Notes = "Select how values should be represented.", ParameterMode = eInputParameterMode.Simple, UiType = eParameterExUIType.SingleSelectList }
                .SetPossibleValues("FORMATTED_VALUE", "UNFORMATTED_VALUE", "FORMULA")
                .SetValidateAgainstPossibleVals();
            pRange = new ParameterSimple("range") { Label = "Range", ParameterMode = eInputParameterMode.Simple, Notes = "Use A1 notation e.g. Sheet1!A1:B2, Sheet1 or  'Sheet Name'!A1:B2." };
            pDateTimeRederOption = new ParameterSimple("dateTimeRenderOption") { Label = "Date Time Render Option", Notes = "Select how dates, times and duration should be represented. Will be ignored if value render option is FORMATTED_VALUE.", UiType = eParameterExUIType.SingleSelectList }
                .SetPossibleValues("SERIAL_NUMBER", "FORMATTED_STRING")
                .SetValidateAgainstPossibleVals();

            // The connection-check table uses the Google implementation's own check logic and
            // schema, and its notes list the revoke URL returned by GetRevokeAccessUrlList.
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable(GoogleOAuth2Implementation.CheckAuthTable).SetSchema(GoogleOAuth2Implementation.CanAuthTableSchema).AsRequired(pOAuth2).SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()));
            ts.AddTableDefinition("ListSharedDrives").AsRequired(pOAuth2).SetNotes("Lists the user's shared drives.");
            ts.AddTableDefinition("ListFiles").AsRequired(pOAuth2).AsOptional(pDriveId, pFileQuery).SetNotes($"<a href='https://developers.google.com/drive/api/v2/ref-search-terms#operators' target='_blank'>This page</a> contains a list of powerful query operators you can use to narrow the results. A common technique is to specify title='My Title' or title contains 'my partial title' to search based on the document title.<br /><br />See the notes on the '{pDriveId.Label}' parameter for how to search across different drives.");
            ts.AddTableDefinition("ListFilePermissions").AsRequired(pOAuth2, pFileId).SetNotes("List the file permissions.");
            ts.AddTableDefinition("ListFileRevisions").AsRequired(pOAuth2, pFileId);

            // SetNotes is called twice in this chain; the text that ends up on the table is
            // whatever the table definition keeps from those two calls.
            ts.AddTableDefinition("ListSpreadsheets").SetNotes($"See the notes on the '{pDriveId.Label}' parameter for how to search across different drives.").AsRequired(pOAuth2).AsOptional(pDriveId, pSpreadsheetQuery).SetNotes($"<a href='https://developers.google.com/drive/api/v2/ref-search-terms#operators' target='_blank'>This page</a> contains a list of powerful query operators you can use to narrow the results. A common technique is to specify title='My Title' or title contains 'my partial title' to search based on the document title.<br /><br />See the notes on the '{pDriveId.Label}' parameter for how to search across different drives.");
            ts.AddTableDefinition("ListWorksheets").AsRequired(pOAuth2, pSpreadsheet);
            // The worksheet key is shown with a search control because its value is a composite
            // "spreadsheetKey:_gid" string produced by ListWorksheets, not something a user types.
            ts.AddTableDefinition("GetWorksheet").
                AsRequired(pOAuth2, pWorkSheetKey).
                SetSenseParameterTypeOverride(pWorkSheetKey.Key, CONSTS.CustomSensePropertyTypes.qwcSearchControl).
                AsOptional(pGID, pGenerateNumberedColumns, pSkipFirstXRows);
            ts.AddTableDefinition("GetSheetInformation").AsRequired(pOAuth2, pSpreadsheet).SetNotes("Returns information about the sheets in the specified spreadsheet.");
            ts.AddTableDefinition("GetSheetValues").
                AsRequired(pOAuth2, pSpreadsheet, pRange, pValueRenderOption, pDateTimeRederOption).
                AsOptional(pGenerateNumberedColumns, pSkipFirstXRows).
                SetNotes("Return the values on the spreadsheet within the specified range.");
            // Skipping the default count query in preview matters for these write tables: a
            // preview count would otherwise run the upload an extra time.
            ts.AddTableDefinition("CreateGoogleSpreadSheet").
                AsRequired(pOAuth2, pCSVFilePathForUpload).
                AddSpecialTableRequirements(eSpecialTableRequirement.SkipDefaultCountStarQueryInPreview).
                AsOptional(pFileNameSpreadsheet, pFolderId).
                SetNotes("Allows you to convert a CSV file into a Google Spreadsheet");
            ts.AddTableDefinition("UpdateGoogleSpreadSheet").
                AsRequired(pOAuth2, pFileId, pCSVFilePathForUpload).
                AddSpecialTableRequirements(eSpecialTableRequirement.SkipDefaultCountStarQueryInPreview).
                SetNotes("Note that although this does not change the Spreadsheet/File ID it does result in a new Worksheet ID (e.g. #gid=1234567 parameter in the URL). It will also result in a Spreadsheet with only one Worksheet (i.e. all other Worksheets will be removed).");
            // Exactly one of download URL or file ID must be supplied; GetRawRespone turns a file
            // ID into an alt=media URL.
            ts.AddTableDefinition("GetRawFileAsText")
                .SetNotes("Returns a file as text.<br /><br />Enter the download URL or ID for the file from the ListFiles table.")
                .SetIsRaw(TableDefinition.eRawDataType.Text)
                .AsRequired(pOAuth2).
                AsExactlyOneOf(pExportPath, pFileId);
            ts.AddTableDefinition("GetRawFileAsBinary")
                .SetNotes("Returns a file as binary.<br /><br />Enter the download URL or ID for the file from the ListFiles table.")
                .SetIsRaw(TableDefinition.eRawDataType.Binary).AsRequired(pOAuth2).AsExactlyOneOf(pExportPath, pFileId);
            ts.AddTableDefinition("DownloadRawFile")
                .AddSpecialTableRequirements(eSpecialTableRequirement.AutoGeneratedCode)
                .AsRequired(pOAuth2, pExportPath, pTargetPath)
                .SetNotes("Enter the downloadUrl for the file from the ListFiles table and a target path to save this file to.<br /><br />Note that if the file already exists, it will be overwritten.");

            // The four Wsp tables, which treat Drive as folder-and-file storage addressed by
            // folder ID and file name, are only declared when running integrated in Sense.
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                ts.AddTableDefinition("WspStore").SetIsRaw(TableDefinition.eRawDataType.Binary).AsRequired(pOAuth2).AsOptional(pFolderId).AsRequired(pFileName);
                ts.AddTableDefinition("WspListFoldersAndFiles").AsRequired(pOAuth2).AsOptional(pFolderId);
                ts.AddTableDefinition("WspFileMetadata").AsRequired(pOAuth2).AsOptional(pFolderId).AsRequired(pFileName);
                ts.AddTableDefinition("WspDownload").SetIsRaw(TableDefinition.eRawDataType.Binary).AsRequired(pOAuth2).AsOptional(pFolderId).AsRequired(pFileName);
            }

            // Folder ID is required here, unlike the Wsp tables which fall back to the root folder
            // when it is empty.
            ts.AddTableDefinition("UploadFile").AddSpecialTableRequirements(eSpecialTableRequirement.SkipDefaultCountStarQueryInPreview).AsRequired(pOAuth2, pFilePathForUpload, pFolderId, pFileName).SetNotes("Uploads a file to Google Drive. If a single file with the same name already exists in the folder, the file will be overwritten. If more than one file exists in the folder with the same name an error will occur.");
        }

        /// <summary>
        /// Entry point for each table request. The Inputs object is created per request, so
        /// concurrent requests never share parameter values once they are copied.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            Inputs i = new Inputs();
            // override temporary on load table call
            if (r.TableName == "GetRawFile")
                r.TableName = "GetRawFileAsText";
            // These renames run before validation, so the two names are validated and written as
            // the tables they map to.
            if (r.TableName == "GetSpreadsheet")
                r.TableName = "GetWorksheet";

            // All reads of parameter CurrentValue happen inside this callback; the ParameterSimple
            // objects are shared fields of the connector, and after this point the request reads
            // only its own Inputs copy.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {

                i.refresh_token = pOAuth2.refresh_token;

                i.fileQuery = pFileQuery.CurrentValue;
                i.spreadsheetQuery = pSpreadsheetQuery.CurrentValue;
                i.exportPath = pExportPath.CurrentValue;
                i.CSVCreateFilePath = pCSVFilePathForUpload.CurrentValue;

                i.fileId = pFileId.CurrentValue;
                i.spreadsheetKey = pSpreadsheet.CurrentValue;
                i.gidOverride = pGID.CurrentValue;
                i.worksheetKey = pWorkSheetKey.CurrentValue;
                i.targetPath = pTargetPath.CurrentValue;
                i.folderId = pFolderId.CurrentValue;
                i.driveId = pDriveId.CurrentValue;
                i.fileNameSpreadsheet = pFileNameSpreadsheet.CurrentValue;
                i.fileName = pFileName.CurrentValue;
                i.filePathUpload = pFilePathForUpload.CurrentValue;

                i.valueRenderOption = pValueRenderOption.CurrentValue;
                i.range = pRange.CurrentValue;
                i.datetimeRenderOption = pDateTimeRederOption.CurrentValue;

                // An empty skip-rows value gives null here, which the row-skipping code in
                // GetWorksheet and WriteSheetValueTable treats as "skip nothing".
                i.skipFirstXRows = pSkipFirstXRows.CurrentValueAsInt();
                i.generateNumberedColumns = pGenerateNumberedColumns.CurrentValueAsBool();
            });

            // A missing token only matters for tables that declare the OAuth2 parameter.
            // CanAuthenticate is let through so it can report the unauthenticated state in its
            // result; every other such table stops with an exception after the balloon is shown.
            if (string.IsNullOrEmpty(i.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, pOAuth2))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");

                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                {
                    throw new APIConnectorException("No refresh_token found for " + Name, this);
                }
            }

            WriteTable(r, r.TableName, i);
        }
        #endregion

        /// <summary>
        /// Builds the Drive v2 files listing shared by ListFiles and ListSpreadsheets. An empty
        /// drive ID adds no drive parameters; "*" adds only the all-drives flags; any other value
        /// also pins the search to that drive with corpora=drive. For example driveId "abc" gives
        /// driveId=abc, corpora=drive, includeItemsFromAllDrives=true and supportsAllDrives=true.
        /// </summary>
        APIQuery buildListFilesQuery(string driveId)
        {
            APIQuery theQuery = new APIQuery("https://www.googleapis.com/drive/v2/files");
            theQuery.SetQueryParam("maxResults", "460"); //just under the maximum result set (500) to avoid issues
            if (!string.IsNullOrEmpty(driveId))
            {
                if (driveId != "*")
                {
                    theQuery.SetQueryParam("driveId", driveId);
                    theQuery.SetQueryParam("corpora", "drive");
                    theQuery.SetQueryParam("includeItemsFromAllDrives", "true");
                    theQuery.SetQueryParam("supportsAllDrives", "true");
                }
                else
                {
                    theQuery.SetQueryParam("includeItemsFromAllDrives", "true");
                    theQuery.SetQueryParam("supportsAllDrives", "true");
                }
            }

            return theQuery;
        }

        private const string FileNotFound = "NotFound";
        ParameterSimple pFileQuery;
        ParameterSimple pSpreadsheetQuery;
        ParameterSimple pExportPath;
        ParameterSimple pCSVFilePathForUpload;
        ParameterSimple pFilePathForUpload;
        ParameterSimple pFileNameSpreadsheet;
        ParameterSimple pFileName;
        ParameterSimple pFileId;
        ParameterSimple pSpreadsheet;
        ParameterSimple pGID;
        ParameterSimple pWorkSheetKey;
        ParameterSimple pTargetPath;
        ParameterSimple pDriveId;
        ParameterSimple pFolderId;
        ParameterSimple pSkipFirstXRows;
        ParameterSimple pGenerateNumberedColumns;
        ParameterSimple pValueRenderOption;
        ParameterSimple pRange;
        ParameterSimple pDateTimeRederOption;
        private IOAuth2WithRefreshTokenAPIHelper _oauth2APIHelper;
        private ParameterOAuth2Token pOAuth2;
        private GoogleOAuth2Implementation _oauth2Implementation;
        private const string API_ROOT_DRIVE_v2 = "https://www.googleapis.com/drive/v2";
        private const string API_ROOT_DRIVE_v3 = "https://www.googleapis.com/drive/v3";
        private const string API_ROOT_DRIVE_v2_UPLOAD = "https://www.googleapis.com/upload/drive/v2";
        private const string API_ROOT_SPREADSHEET_V4 = "https://sheets.googleapis.com/v4/spreadsheets";

        /// <summary>
        /// Dispatches on the (possibly renamed) table name. A name with no matching case writes
        /// nothing.
        /// </summary>
        private void WriteTable(RequestPackage r, String tableName, Inputs i)
        {
            switch (tableName)
            {
                case "CanAuthenticate":
                    r.WriteSingle(_oauth2Implementation.GetAuthCheckTable(i.refresh_token, DataHelper, Logger));
                    break;

                case "ListSharedDrives":
                {
                    APIQuery theQuery = new APIQuery("https://www.googleapis.com/drive/v2/drives");
                    // The fields list includes nextPageToken because WriteLoopedTableApiV2 refuses
                    // a fields selection without it, since paging would otherwise stop after the
                    // first page.
                    theQuery.SetQueryParam("fields", "nextPageToken,items(id,name,createdDate,hidden,restrictions)");
                    theQuery.SetQueryParam("maxResults",
                        "100");
                    WriteLoopedTableApiV2(theQuery, r, i, SELS.DRIVES);
                }
                    break;

                case "ListFiles":

                    APIQuery filesQuery = buildListFilesQuery(i.driveId);
                    // The user's query is passed as the q parameter unchanged, so its syntax is
                    // Drive v2 search syntax.
                    if (!string.IsNullOrEmpty(i.fileQuery))
                    {
                        filesQuery.SetQueryParam("q", i.fileQuery);
                    }

                    WriteLoopedTableApiV2(filesQuery, r, i, SELS.FILES);
                    break;
                case "ListFilePermissions":
                    // The file ID is concatenated into the path unencoded; supportsAllDrives lets
                    // the call reach files on shared drives.
                    APIQuery filePermQuery = new APIQuery("https://www.googleapis.com/drive/v2/files/" + i.fileId + "/permissions");
                    filePermQuery.SetQueryParam("maxResults", "100");
                    filePermQuery.SetQueryParam("supportsAllDrives", "true");
                    WriteLoopedTableApiV2(filePermQuery, r, i, SELS.PERMISSIONS);
                    break;
                case "ListFileRevisions":
                    APIQuery fileRevisionQuery = new APIQuery("https://www.googleapis.com/drive/v2/files/" + i.fileId + "/revisions");
                    fileRevisionQuery.SetQueryParam("maxResults", "1000");
                    WriteLoopedTableApiV2(fileRevisionQuery, r, i, SELS.REVISION);
                    break;

                // The spreadsheet MIME-type filter is always applied. With no user query,
                // trashed=false is added; with a user query, that query replaces the trashed
                // filter. For example "title contains 'x'" gives
                // "mimeType='application/vnd.google-apps.spreadsheet' and title contains 'x'".
                case "ListSpreadsheets":

                    APIQuery sheetQuery = buildListFilesQuery(i.driveId);

                    string strSpreadsheetQuery = "mimeType='application/vnd.google-apps.spreadsheet'";
                    if (!string.IsNullOrEmpty(i.spreadsheetQuery))
                    {
                        strSpreadsheetQuery = strSpreadsheetQuery + " and " + i.spreadsheetQuery;
                    }
                    else
                    {
                        strSpreadsheetQuery += " and trashed=false";   
                    }
                                        
                    sheetQuery.SetQueryParam("q", strSpreadsheetQuery);
                    WriteLoopedTableApiV2(sheetQuery, r, i, SELS.SPREADSHEET);

                    break;

                case "ListWorksheets":

                    WriteWorksheets(r, i);
                    break;

                case "GetWorksheet":

                    GetWorksheet(r, i);

                    break;

                case "GetSheetInformation":
                    // WriteSingleTable wraps this response and picks the sheets' properties nodes,
                    // giving one row per sheet.
                    string urlGetSheetInformation = $"{API_ROOT_SPREADSHEET_V4}/{i.spreadsheetKey}";
                    WriteSingleTable(urlGetSheetInformation, r, i, SELS.SHEETINFO, "/sheets/properties");
                    break;

                case "GetSheetValues":
                    // The range is URL-encoded because A1 notation such as 'Sheet Name'!A1:B2
                    // contains quotes, spaces and an exclamation mark; both render options come
                    // from the validated select lists.
                    string urlGetSheetValues = $"{API_ROOT_SPREADSHEET_V4}/{i.spreadsheetKey}/values/{Web.UrlEncode(i.range)}?valueRenderOption={i.valueRenderOption}&dateTimeRenderOption={i.datetimeRenderOption}";
                    WriteSheetValueTable(urlGetSheetValues, r, i);
                    break;

                #region EarlyRaw Tables

                case "GetRawFileAsText":
                {
                    // The whole body is read as UTF-8 text; binary files should use
                    // GetRawFileAsBinary, which reads the bytes without decoding.
                    IHttpHelperBasicResponse response = GetRawRespone(i, r);
                    r.WriteRaw(response.ReadString("utf-8"), "text/plain");
                    break;
                }

                case "GetRawFileAsBinary":
                {
                    IHttpHelperBasicResponse response = GetRawRespone(i, r);
                    r.WriteRaw(response.ReadBytes(), "application/octet-stream");
                    break;
                }

                // Failures are not thrown here: any exception, including a refused target path,
                // becomes a row whose status column holds the exception message, so the caller
                // always gets one row back with the target path.
                case "DownloadRawFile":
                    using (DataTable theResultSetTable = DataHelper.CreateEmptyDataTable(new[] {"status", "path"}))
                    {
                        try
                        {
                            // The path check comes before the throttled API call, so a disallowed
                            // target never costs an API request.
                            HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.targetPath);

                            GetCallThrottler(i).Wait();

                            IHttpHelperBasicResponse response = _oauth2APIHelper.GetWithRefreshToken(i.exportPath, i.refresh_token,
                                TrackingInfo.Table(r.TableName));
                            // The full response is buffered in memory by ReadBytes and written in
                            // one go, replacing any existing file at the target path.
                            File.WriteAllBytes(i.targetPath, response.ReadBytes());
                            theResultSetTable.Rows.Add("OK", i.targetPath);
                        }
                        catch (Exception ex)
                        {
                            theResultSetTable.Rows.Add(ex.Message, i.targetPath);
                        }

                        r.WriteSingle(theResultSetTable);
                    }

                    break;
                // Creation takes two calls: the CSV bytes are uploaded with convert=true so Drive
                // turns them into a Google spreadsheet, then, if a name or folder was given, a
                // PATCH sets the title and/or parent on the new file ID.
                case "CreateGoogleSpreadSheet":
                    //https://developers.google.com/drive/v2/reference/files#methods
                    //POST https://www.googleapis.com/upload/drive/v2/files?uploadType=media&convert=true

                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.CSVCreateFilePath);
                   // The file is read even if another process has it open, so a CSV still being
                   // held by another program can be uploaded.
                   byte[] CSVContent = Files.ReadFileEvenIfOpen(i.CSVCreateFilePath);

                    GetCallThrottler(i).Wait();

                    string urlCreateGoogleSpreadSheet = $"{API_ROOT_DRIVE_v2_UPLOAD}/files?uploadType=media&convert=true&supportsAllDrives=true";

                    // The CreateFileState carries the text/csv content type that
                    // HttpHelper_ConfigureRequest puts on the request.
                    string strContent= _oauth2APIHelper.MakeRequestWithRefreshToken(eHTTPMethod.POST, urlCreateGoogleSpreadSheet, i.refresh_token, CSVContent, new CreateFileState { contentType = "text/csv" },TrackingInfo.Table(r.TableName)).ReadString();

                    XmlDocument xmlDocument = DataHelper.ConvertJsonToXml(strContent);
                    IList<XmlNode> tableList = xmlDocument.SafeSelectNodes("DATA");
                    // The new file's ID is read from the top-level id of the upload response; it
                    // is needed for the PATCH URL below.
                    string createdFileId = xmlDocument.SelectSingleNode("DATA/id").InnerText;
                    // Three shapes are possible: name and folder, folder only, or name only. With
                    // neither, this stays null and no PATCH is sent. For example a name with an
                    // empty folder ID serialises to just a title property.
                    object updateFileNameAndLocation = null;
                    if (!string.IsNullOrEmpty(i.fileNameSpreadsheet) && !string.IsNullOrEmpty(i.folderId))
                    {
                        updateFileNameAndLocation = new
                        {
                            title = i.fileNameSpreadsheet,
                            parents = new[] { new { id = i.folderId } }
                        };
                    }
                    else if (!string.IsNullOrEmpty(i.folderId))
                    {
                        updateFileNameAndLocation = new
                        {
                            parents = new[] { new { id = i.folderId } }
                        };
                    }
                    else if(!string.IsNullOrEmpty(i.fileNameSpreadsheet))
                    {
                        updateFileNameAndLocation = new
                        {
                            title = i.fileNameSpreadsheet
                        };
                    }

                    if (updateFileNameAndLocation != null)
                    {
                        //update file name and/or location - careful of id-shared-drive which will need the supportsAllDrives ot be true
                        string updatedJsonData = updateFileNameAndLocation.ToJson(false);
                        Logger.Trace(this,
                            $"Updating file id and/or location with: {updatedJsonData}.");

                        GetCallThrottler(i).Wait();

                        string postData = _oauth2APIHelper
                            .MakeRequestWithRefreshToken(eHTTPMethod.PATCH,
                                $"{API_ROOT_DRIVE_v2}/files/{createdFileId}?supportsAllDrives=true", i.refresh_token, updatedJsonData, new CreateFileState {contentType = "application/json"},
                                TrackingInfo.Table(r.TableName)).ReadString();
                        // The PATCH response describes the file after renaming or moving, so the
                        // result row is taken from it instead of the upload response.
                        xmlDocument = DataHelper.ConvertJsonToXml(postData);
                        tableList = xmlDocument.SafeSelectNodes("DATA");
                    }

                    // Whichever response was parsed last is written as one file row with the same
                    // columns as ListFiles.
                    using (DataTable theResultSetTable = DataHelper.ConvertToDataTable(tableList, SELS.FILES))
                    {
                        r.WriteSingle(theResultSetTable);
                    }

                    break;
                case "UpdateGoogleSpreadSheet":
                    //https://developers.google.com/drive/v2/reference/files#methods

                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.CSVCreateFilePath);

                    // The whole CSV replaces the file's content; the PATCH with convert=true
                    // produces a fresh single worksheet, as the table notes describe.
                    byte[] updateFileContent = Files.ReadFileEvenIfOpen(i.CSVCreateFilePath);

                    // A separate helper is built here so that a retry strategy can be set for this
                    // upload alone without changing the shared helper used by the other tables.
                    IOAuth2WithRefreshTokenAPIHelper tempHelper = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
                    tempHelper.ConfigureRequest += HttpHelper_ConfigureRequest;
                    // Retries follow Google's exponential back-off, applied only to 500, 502, 503
                    // and 504 responses as chosen in getGoogleRetryStrategy.
                    tempHelper.UnderlyingHttpHelper.SetRetryStrategy(getGoogleRetryStrategy);

                    GetCallThrottler(i).Wait();

                    string urlUpdateGoogleSpreadSheet = $"{API_ROOT_DRIVE_v2_UPLOAD}/files/{i.fileId}?uploadType=media&convert=true&supportsAllDrives=true";

                    string contentUpdateFile = tempHelper
                        .MakeRequestWithRefreshToken(eHTTPMethod.PATCH,
                            urlUpdateGoogleSpreadSheet, i.refresh_token,
                            updateFileContent, new CreateFileState { contentType = "text/csv" }, TrackingInfo.Table(r.TableName)).ReadString();
                    XmlDocument xmlUpdateFileDoc = DataHelper.ConvertJsonToXml(contentUpdateFile);
                    IList<XmlNode> tableUpdateFileList = xmlUpdateFileDoc.SafeSelectNodes("DATA");

                    using (DataTable theResultSetUpdateFileTable =
                        DataHelper.ConvertToDataTable(tableUpdateFileList, SELS.FILES))
                    {
                        r.WriteSingle(theResultSetUpdateFileTable);
                    }

                    break;

                #endregion EarlyRaw Tables

                #region WebStorageProvider

                // Presents Drive as a folder tree. An empty folder ID lists two pseudo-folders:
                // "root" (My Drive) and "shared-drives". Choosing "shared-drives" lists the shared
                // drives as folders; any other ID lists the non-trashed children of that folder or
                // drive.
                case "WspListFoldersAndFiles":

                    string foldId = i.folderId;
                    if (string.IsNullOrEmpty(foldId))
                    {
                        using (DataTable theResultSetTable =
                            DataHelper.CreateEmptyDataTable(new[] { "id", "title", "mimeType", "fileSize","createdDate","modifiedDate" }))
                        {
                            // Only the first three columns are filled; size and dates stay null
                            // for these pseudo-entries.
                            theResultSetTable.Rows.Add("root", "My Drive", "application/vnd.google-apps.folder");
                            theResultSetTable.Rows.Add("shared-drives", "Shared drives", "application/vnd.google-apps.folder");
                            r.WriteSingle(theResultSetTable);
                        }
                    }
                    else
                    {
                        if (foldId != "shared-drives")
                        {
                            APIQuery wspQuery = new APIQuery("https://www.googleapis.com/drive/v2/files");

                            wspQuery.SetQueryParam("fields", "nextPageToken,items(id,fileSize,title,mimeType,createdDate,modifiedDate)");
                            // The folder ID is placed inside single quotes in the search
                            // expression, so only children whose parents include that ID are
                            // returned.
                            wspQuery.SetQueryParam("q", $"'{foldId}' in parents and trashed=false");
                            wspQuery.SetQueryParam("includeItemsFromAllDrives", "true");
                            wspQuery.SetQueryParam("supportsAllDrives", "true");
                            wspQuery.SetQueryParam("maxResults", "460"); //just under the maximum result set (500) to avoid issues
                            // Sense preview capping is turned off so the folder browser always
                            // receives the full listing across all pages.
                            WriteLoopedTableApiV2(wspQuery, r, i, SELS.WSP_FILE_METADATA, limitResultsInSenseUI: false);
                        }
                        else
                        {
                            APIQuery theQuery = new APIQuery("https://www.googleapis.com/drive/v2/drives");
                            theQuery.SetQueryParam("fields", "nextPageToken,items(id,name,createdDate,hidden)");
                            theQuery.SetQueryParam("maxResults",
                                "100");
                            // Hidden shared drives are left out of the browser listing, unlike
                            // ListSharedDrives which returns them with a hidden column.
                            theQuery.SetQueryParam("q", "hidden=false");
                            // The custom row writer reshapes each page of drives into the
                            // file-metadata columns so drives look like folders: name becomes
                            // title, and the MIME type is fixed to the folder type.
                            WriteLoopedTableApiV2(theQuery, r, i, SELS.DRIVES, dt =>
                            {
                                using (DataTable wspdt = DataHelper.CreateDataTable(SELS.WSP_FILE_METADATA, false))
                                {
                                    foreach (DataRow driveRow in dt.Rows)
                                    {
                                        DataRow newRow = wspdt.NewRow();
                                        newRow["id"] = (string)driveRow["id"];
                                        newRow["title"] = (string)driveRow["name"];
                                        newRow["mimeType"] = "application/vnd.google-apps.folder";
                                        newRow["fileSize"] = null;
                                        newRow["createdDate"] = (string)driveRow["createdDate"];
                                        wspdt.Rows.Add(newRow);
                                    }

                                    r.Write(wspdt);
                                }
                            }, limitResultsInSenseUI: false);
                        }
                    }

                    break;

                // The file is found by name inside the folder, defaulting to "root". When the
                // helper finds no matching ID, the table fails with the short "NotFound" message
                // rather than returning an empty table.
                case "WspFileMetadata":
                {
                    GoogleDriveHelper helper = CreateGoogleDriveHelper(i.refresh_token);

                    string folderId = string.IsNullOrEmpty(i.folderId) ? "root" : i.folderId;

                    string fileId = helper.GetFileId(folderId, i.fileName);

                    if (string.IsNullOrEmpty(fileId))
                    {
                        throw new APIConnectorException(FileNotFound, this);
                    }

                    APIQuery wspFileQuery = new APIQuery($"https://www.googleapis.com/drive/v2/files/{fileId}");
                    wspFileQuery.SetQueryParam("supportsAllDrives", "true");
                    wspFileQuery.SetQueryParam("fields", "id,fileSize,title,mimeType,createdDate,modifiedDate");

                    // The single-file response is wrapped as items by WriteSingleTableWsp so it
                    // maps through the same selectors as the folder listing.
                    WriteSingleTableWsp(wspFileQuery.GetUrl(), r, i, SELS.WSP_FILE_METADATA);

                    break;
                }

                case "WspDownload":
                {
                    string folderId = string.IsNullOrEmpty(i.folderId) ? "root" : i.folderId;

                    GoogleDriveHelper helper = CreateGoogleDriveHelper(i.refresh_token);

                    string fileId = helper.GetFileId(folderId, i.fileName);

                    if (string.IsNullOrEmpty(fileId))
                    {
                        throw new APIConnectorException(FileNotFound, this);
                    }

                    // The file is downloaded by ID with alt=media, and the live response is
                    // wrapped as a RawWebResponse so its body is passed on to the output rather
                    // than read into memory here.
                    IHttpHelperBasicResponse response = _oauth2APIHelper.GetWithRefreshToken(
                        $"https://www.googleapis.com/drive/v2/files/{fileId}?alt=media", i.refresh_token,
                        TrackingInfo.Table(r.TableName));
                    r.WriteRaw(new RawWebResponse(response.Response), "application/octet-stream");
                    break;
                }

                case "WspStore":

                    // WspStore does not read any local file. The helper is initiated for the
                    // target name and folder, then handed over as the raw output; UploadFile shows
                    // the same helper being fed data chunk by chunk.
                    GoogleDriveHelper helperStore = CreateGoogleDriveHelper(i.refresh_token);

                    string folderNameStore = string.IsNullOrEmpty(i.folderId) ? "root" : i.folderId;

                    helperStore.Initiate(i.fileName,folderNameStore);
                    r.WriteRaw(helperStore, "application/octet-stream");

                    break;
                #endregion

                case "UploadFile":
                    // The local path is checked before UploadFile opens it for streaming.
                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(i.filePathUpload);
                    UploadFile(i,r);
                    break;
            }
        }

        /// <summary>
        /// Each call builds a fresh OAuth2 helper from the shared implementation for a new
        /// GoogleDriveHelper. Unlike _oauth2APIHelper, this helper has no ConfigureRequest handler
        /// attached here.
        /// </summary>
        private GoogleDriveHelper CreateGoogleDriveHelper(string refreshToken)
        {
            IOAuth2WithRefreshTokenAPIHelper tempHelper = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
            GoogleDriveHelper helper = new GoogleDriveHelper(refreshToken, tempHelper, Logger);

            return helper;
        }

        /// <summary>
        /// Writes one status row. On success it records the operation value returned by Initiate;
        /// on failure the status is "Error" and the message is the parsed web error summary when
        /// one can be found, otherwise the exception message. Errors are not rethrown.
        /// </summary>
        private void UploadFile(Inputs i, RequestPackage r)
        {
            using (DataTable theResultSetTable = DataHelper.CreateEmptyDataTable(new[] {"status", "operation", "message"}))
            {
                try
                {
                    GoogleDriveHelper helper = CreateGoogleDriveHelper(i.refresh_token);
                    // Initiate runs before the file is opened, so a failure there leaves no file
                    // stream open.
                    GoogleDriveHelper.eOperation op = helper.Initiate(i.fileName, i.folderId);
                    using (FileStream fs = Files.GetFileStreamEvenIfOpen(i.filePathUpload))
                    {
                        // The file is streamed in CHUNK_SIZE (5 MiB) pieces, reporting to the
                        // request's progress object as it goes.
                        GoogleDriveHelper.WriteStreamToGrpcHandler(fs, helper, r.Progress, CHUNK_SIZE);
                        theResultSetTable.Rows.Add("OK",op.ToString(), "");
                    }
                } 
                catch(Exception ex)
                {
                    WebExceptionDetails wed = WebExceptionDetails.FindAndParseWebException(ex);
                    string message = wed?.GetAsSummaryString(", ", false) ?? ex.Message;
                    theResultSetTable.Rows.Add("Error",null,message);
                }

                r.WriteSingle(theResultSetTable);
            }
        }

        /// <summary>
        /// Convenience overload whose row writer appends each page to the request's table writer.
        /// </summary>
        private void WriteLoopedTableApiV2(APIQuery apiQuery, RequestPackage r, Inputs i, List<Selector> sels,
            bool limitResultsInSenseUI = true)
        {
            WriteLoopedTableApiV2(apiQuery, r, i, sels, dt => r.TableWriter.WriteTable(dt), limitResultsInSenseUI);
        }
        
        /// <summary>
        /// Pages through a Drive v2 list endpoint. Each page's items are mapped with the given
        /// selectors and passed to writeRows, and nextPageToken is copied into pageToken for the
        /// next call. The loop ends when no token is returned, when the user cancels, or after one
        /// page in Sense designer preview.
        /// </summary>
        private void WriteLoopedTableApiV2(APIQuery apiQuery, RequestPackage r, Inputs i, List<Selector> sels,
            Action<DataTable> writeRows,
            bool limitResultsInSenseUI = true)
        {
            
            string queryFields = apiQuery.GetParam("fields");
            // A fields selection that omits nextPageToken would hide the token and silently stop
            // paging after page one, so the query is rejected before any call is made.
            if (queryFields != null && !queryFields.Contains("nextPageToken"))
            {
                throw new APIConnectorException(
                    "nextPageToken must be requested if you are selecting fields to support paging", this);
            }

            bool capAPIResponse = false;
            int iPage = 0;
            while (true)
            {
                iPage++;
                r.Progress.Set(0,0,$"Retrieving page {iPage} of results");

                // In the Sense designer, maxResults is overwritten with the preview row limit and
                // the loop stops after the first page; pass limitResultsInSenseUI false to turn
                // this off.
                if (limitResultsInSenseUI && r.Environment == eEnvironment.Designer && HostServices.Environment.IsRunningIntegratedInSense)
                {
                    apiQuery.SetQueryParam("maxResults", CONSTS.SENSE_PREVIEW_ROW_LIMIT.ToString());
                    capAPIResponse = true;
                }

                // The wait happens once per page, so a long listing is paced like separate calls.
                GetCallThrottler(i).Wait();

                try
                {

                    TrackingInfo table = TrackingInfo.TableAndPage(r.TableName, iPage);
                    IHttpHelperBasicResponse response = _oauth2APIHelper.GetWithRefreshToken(apiQuery.GetUrl(),
                        i.refresh_token, table);
                    string content = response.ReadString();
                    XmlDocument xmlDocument = DataHelper.ConvertJsonToXml(content);
                    // Only the items array becomes rows; the nextPageToken sits beside it under
                    // DATA and is read separately below.
                    IList<XmlNode> tableList = xmlDocument.SafeSelectNodes("DATA/items");

                    using (DataTable theResultSetTable = DataHelper.ConvertToDataTable(tableList, sels))
                    {
                        writeRows(theResultSetTable);
                    }

                    //extra check enables cancel to only go one page further than expected
                    if (r.Progress.Cancelled || capAPIResponse)
                    {
                        break;
                    }

                    XmlNode nextPageToken = xmlDocument.SelectSingleNode("DATA/nextPageToken");

                    // An empty token element ends paging just as a missing one does.
                    if (nextPageToken != null && !String.IsNullOrEmpty(nextPageToken.InnerText))
                    {
                        apiQuery.SetQueryParam("pageToken", nextPageToken.InnerText);
                    }
                    else
                        break;
                }
                catch (Exception ex)
                {
                    // Revisions are special-cased only on the first page. Drive reports some files
                    // as not supporting revisions; when the error body is JSON with exactly that
                    // message, an empty table with the revision columns is written and the loop
                    // ends instead of failing.
                    if (sels == SELS.REVISION && iPage == 1)
                    {
                        string errorResponse = WebExceptionDetails.FindAndParseWebException(ex)?.ResponseBody;

                        if (!string.IsNullOrEmpty(errorResponse) && errorResponse.IsJson())
                        {
                            dynamic o = errorResponse.FromJson();
                            if (o?.error?.message == "File does not support revisions")
                            {
                               using (DataTable theResultSetTable = DataHelper.CreateDataTable(sels, false))
                                {
                                    Logger.Trace(this, "File does not support revisions");
                                    r.WriteSingle(theResultSetTable);
                                    break;
                                }
                            }
                        }
                    }

                    //otherwise
                    throw;
                }
            }
        }

        /// <summary>
        /// Fetches one JSON object and writes it as a single table. The body is wrapped as {items:
        /// ...} so the object lands under DATA/items, the same path the list responses use, letting
        /// the same selectors apply.
        /// </summary>
        private void WriteSingleTableWsp(string url, RequestPackage r, Inputs inputs, List<Selector> sels)
        {
            GetCallThrottler(inputs).Wait();

            IHttpHelperBasicResponse response = _oauth2APIHelper.GetWithRefreshToken(url,
                inputs.refresh_token, TrackingInfo.Table(r.TableName));
            string content = response.ReadString();
            XmlDocument xmlDocument = DataHelper.ConvertJsonToXml("{items:" + content + "}");
            IList<XmlNode> tableList = xmlDocument.SafeSelectNodes("DATA/items");

            using (DataTable theResultSetTable = DataHelper.ConvertToDataTable(tableList, sels))
            {
                r.WriteSingle(theResultSetTable);
            }
        }

        /// <summary>
        /// Like WriteSingleTableWsp, but picks nodes below the wrapped object using xPathChildNode.
        /// With "/sheets/properties" the path becomes "DATA/items//sheets/properties", and the
        /// double slash matches sheets elements at any depth under items.
        /// </summary>
        private void WriteSingleTable(string url, RequestPackage r, Inputs inputs, List<Selector> sels, string xPathChildNode)
        {
            GetCallThrottler(inputs).Wait();

            IHttpHelperBasicResponse response = _oauth2APIHelper.GetWithRefreshToken(url,
                inputs.refresh_token, TrackingInfo.Table(r.TableName));
            string content = response.ReadString();
            XmlDocument xmlDocument = DataHelper.ConvertJsonToXml("{items:" + content + "}");
            IList<XmlNode> tableList = xmlDocument.SafeSelectNodes("DATA/items/" + xPathChildNode);

            using (DataTable theResultSetTable = DataHelper.ConvertToDataTable(tableList, sels))
            {
                r.WriteSingle(theResultSetTable);
            }
        }

        /// <summary>
        /// Builds the download URL from whichever input is set. If both were set, the file ID would
        /// win because it is checked second, but the table definitions require exactly one of them.
        /// </summary>
        private IHttpHelperBasicResponse GetRawRespone(Inputs i, RequestPackage r)
        {
            GetCallThrottler(i).Wait();

            string finalUrl = "";
            if (!string.IsNullOrEmpty(i.exportPath))
            {
                finalUrl = i.exportPath;
            }

            if (!string.IsNullOrEmpty(i.fileId))
            {
                finalUrl = $"https://www.googleapis.com/drive/v2/files/{i.fileId}?alt=media";
            }

            IHttpHelperBasicResponse response = _oauth2APIHelper.GetWithRefreshToken(finalUrl, i.refresh_token,
                TrackingInfo.Table(r.TableName));
            return response;
        }

        /// <summary>
        /// Sets the Content-Type header only for requests carrying a CreateFileState with a
        /// non-empty type. GET requests pass no such state and are left unchanged.
        /// </summary>
        private void HttpHelper_ConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            if (e.State is CreateFileState createFileState)
            {
                if (!string.IsNullOrEmpty(createFileState.contentType))
                {
                    e.WebRequest.ContentType = createFileState.contentType;
                }
            }
        }
        /// <summary>
        /// Used only by the update upload. It treats 500, 502, 503 and 504 as retryable; any other
        /// status, such as 4xx, is not retried by this strategy.
        /// </summary>
        private IRetryWebRequestStrategy getGoogleRetryStrategy()
        {
            return WaitRetryStrategy.GetGoogleExponentialStrategy(wed => 
                
                wed.StatusCode == 500 || 
                wed.StatusCode == 502 || 
                wed.StatusCode == 503 || 
                wed.StatusCode == 504
            );
        }

        /// <summary>
        /// Adds timestamp, date and time fields for date columns: columns ending in "Date" on three
        /// list tables, and "updated"/"created" on ListSpreadsheets. For a value shaped like
        /// YYYY-MM-DDThh:mm:ss..., left(col, 10) takes the date, and mid(col, 12, 8) starts after
        /// the T at position 11 and takes the eight-character time. Other columns return null,
        /// meaning no extra fields.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            bool hasDatesFields = false;
            if ((tableName == "ListSharedDrives" || tableName == "ListFiles" || tableName == "ListFileRevisions") && columnName.EndsWith("Date"))
            {
                hasDatesFields = true;
            }
            else if (tableName == "ListSpreadsheets" && (columnName == "updated" || columnName == "created"))
            {
                hasDatesFields = true;
            }

            if (hasDatesFields)
            {

                string[] res =
                {
                    GetAdditionalFieldsHelper.Timestamp($"left({columnName}, 10) & ' ' & mid({columnName}, 12, 8)",
                        "YYYY-MM-DD hh:mm:ss", qualifier, columnName),
                    GetAdditionalFieldsHelper.Date($"left({columnName}, 10)", "YYYY-MM-DD", qualifier, columnName),
                    GetAdditionalFieldsHelper.Time($"mid({columnName}, 12, 8)", "hh:mm:ss", qualifier, columnName)
                };
                return res;
            }
            return null;
        }

        /// <summary>
        /// Lists every host the connector calls: the OAuth URLs, the three Drive roots, the Sheets
        /// v4 root and the docs.google.com spreadsheets path used by GetWorksheet's CSV export.
        /// </summary>
        public override IRequiredPermissions GetRequiredPermissions()
        {
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().ToArray()).
                AddIfNotPresent(API_ROOT_DRIVE_v2,
                    API_ROOT_DRIVE_v3,
                    API_ROOT_DRIVE_v2_UPLOAD,
                    "https://docs.google.com/spreadsheets/",
                    API_ROOT_SPREADSHEET_V4);
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return new List<UsefulLink>
            {
                new UsefulLink("Google Sheets API version 4.0", "https://developers.google.com/sheets/api/reference/rest", ""),
                new UsefulLink("Google Drive REST API Overview", "https://developers.google.com/drive/api/v2/reference", ""),
                new UsefulLink("Google Drive REST API Overview", "https://developers.google.com/drive/api/v3/reference", ""),
            };
        }
        public override IEnumerable<UsefulLink> GetAPIStatusPage() => UsefulLink.Single("Google Apps Status Dashboard", "http://www.google.com/appsstatus", "");

        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList() => UsefulLink.Single(GoogleOAuth2Implementation.OAUTH_REVOKE_URL);

        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return new List<UsefulLink>()
            {
                new UsefulLink("Google APIs Terms of Service", "https://developers.google.com/terms/", ""),
            };
        }

        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.E3;
        }

        /// <summary>
        /// Reads one worksheet as CSV through the Sheets export URL. The key must look like
        /// "spreadsheetKey:_gid" as built by WriteWorksheets; for example "abc:_123" yields
        /// spreadsheet "abc" and gid "123". A gid override replaces the part after the colon and
        /// must also begin with an underscore, otherwise the unsupported-gid error is raised.
        /// </summary>
        private void GetWorksheet(RequestPackage r, Inputs inputs)
        {

            // Only the first two parts of the split are used; any text after a second colon is
            // ignored.
            string[] keys = inputs.worksheetKey.Split(':');
            if (keys.Length < 2)
            {
                throw new APIConnectorException(
                    "No gid parameter found. Key should be in the format {WorkSheetKey}:{WorkSheetKeygid}. You can locate this via the ListWorksheets table (after using the ListSpreadsheets table to get the spreadsheet ID).",
                    this);
            }

            string strWorkSheetKey = keys[0];
            string strWorkSheetGId = keys[1];

            if (!string.IsNullOrEmpty(inputs.gidOverride))
            {
                strWorkSheetGId = inputs.gidOverride;
            }
            //https://docs.google.com/spreadsheets/d/${key}/export?key=${key}&gid=${worksheetid}&format=tsv
            
            string url = "";
            string format = "csv"; //alternative is tsv

            if (strWorkSheetGId.StartsWith("_"))
            {
                // Replace removes every underscore, not just the leading one, before the gid goes
                // into the export URL.
                url =
                    $"https://docs.google.com/spreadsheets/d/{strWorkSheetKey}/export?gid={strWorkSheetGId.Replace("_", "")}&format={format}";
            }
            else
            {
                throw new APIConnectorException(
                    "Unsupported sheet gid found in worksheetKey. Please try regenerating the the worksheetKey from the ListWorksheets table",
                    this);
            }

            try
            {

                // The export call is retried on HTTP 429 with a 10000 ms delay, because export
                // requests can be rate-limited separately from the API calls.
                WebRequestRetrier<string> retier = WebRequestRetrier<string>.GetDelayedRetry(Logger, 429,10000);

                GetCallThrottler(inputs).Wait();

                string temp = retier.Run(()=>
                        _oauth2APIHelper.GetWithRefreshToken(url, inputs.refresh_token,
                            TrackingInfo.Table(r.TableName)).ReadString("utf-8")
                    );
                
                // The second argument is the inverse of the numbered-columns flag, so the first
                // CSV row is used for column names only when numbered columns are off.
                using (DataTable dt = temp
                    .ConvertDelimitedFileToDataTable(",", !inputs.generateNumberedColumns))
                {
                    // With numbered columns on, the first row is removed here, so the original
                    // header row never appears as data in this table.
                    if (inputs.generateNumberedColumns && dt.Rows.Count > 0)
                    {
                       dt.Rows.RemoveAt(0);
                    }
                    // Skipping runs after any header handling and stops early when rows run out;
                    // for example skipping 5 rows from a 3-row table leaves it empty without
                    // error.
                    if (inputs.skipFirstXRows != null)
                    {
                        for (int c = 0; c < inputs.skipFirstXRows; c++)
                        {
                            if (dt.Rows.Count == 0)
                                break;
                            dt.Rows.RemoveAt(0);
                        }
                    }
                    r.WriteSingle(dt);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex,$"Error in writeSpreadsheet for {inputs.worksheetKey} - {ex.Message}");
                // Only in the designer, a 404 on the message or inner exception ends the request
                // with no table written instead of failing, so a stale gid pointing to a deleted
                // sheet does not break the designer. Elsewhere the error is rethrown after
                // logging.
                if (r.Environment == eEnvironment.Designer)
                {
                    if (ex.Message.Contains("404") ||
                        (ex.InnerException != null && ex.InnerException.Message.Contains("404")))
                    {
                        //workaround for deleted sheet being referenced by gid in past instance of garvovex app
                        return;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Lists one row per grid sheet in a spreadsheet using the Sheets v4 metadata without grid
        /// data, and fills worksheetKey in the form GetWorksheet expects.
        /// </summary>
        private void WriteWorksheets(RequestPackage r, Inputs i)
        {

            string url = $"{API_ROOT_SPREADSHEET_V4}/{i.spreadsheetKey}?includeGridData=false";

            GetCallThrottler(i).Wait();

            string temp = _oauth2APIHelper.GetWithRefreshToken(url, i.refresh_token,TrackingInfo.Table(r.TableName)).ReadString();
            XmlDocument xmlDocument = DataHelper.ConvertJsonToXml(temp);
            // Only GRID sheets are kept because other sheet types, such as charts, cannot be
            // exported as CSV rows.
            IEnumerable<XmlNode> tableList = xmlDocument.SafeSelectNodes("//sheets/properties").Where(n => n["sheetType"].InnerText == "GRID");

            //Exclude None Grid sheets - https://developers.google.com/sheets/api/reference/rest/v4/spreadsheets/sheets#SheetType

            using (DataTable dt = DataHelper.ConvertToDataTable(tableList, SELS.WORKSHEET))
            {
                foreach (DataRow dataRow in dt.Rows)
                {
                    string strSheetId = (string) dataRow["sheetId"];
                    // The underscore before the sheet ID marks the key format GetWorksheet
                    // accepts; for example spreadsheet "abc" and sheet ID "0" give "abc:_0".
                    dataRow["worksheetKey"] = i.spreadsheetKey + ":_" + strSheetId;
                }

                r.WriteSingle(dt);
            }
        }

        /// <summary>
        /// One throttler per account: the key is built from a hash of the refresh token, so all
        /// requests using the same token share the ten-per-second pacing, different tokens are
        /// paced separately, and the raw token never appears in the key.
        /// </summary>
        private ICallThrottler GetCallThrottler(Inputs i)
        {
            string key ="throttler-"+ Security.Hash(i.refresh_token);
            ICallThrottler throttler = GetCallThrottler(key, this.msBetweenReqs);
            return throttler;
        }

        #region Spreadsheet Data Retrieval

        #region Value Based
        /// <summary>
        /// Builds a table from the Sheets values array, where each row is a list of cell strings.
        /// The first row becomes column names unless numbered columns are requested or it is empty;
        /// then ColumnN names are used and that first row is kept as data. Rows wider than the
        /// current columns add extra ColumnN columns, so ragged rows are kept whole.
        /// </summary>
        private void WriteSheetValueTable(string url, RequestPackage r, Inputs inputs)
        {
            GetCallThrottler(inputs).Wait();

            string response = _oauth2APIHelper.GetWithRefreshToken(url, inputs.refresh_token,
                TrackingInfo.Table(r.TableName)).ReadString();
            XmlDocument xmlDocument = DataHelper.ConvertJsonToXml(response);
            IList<XmlNode> values = xmlDocument.SafeSelectNodes("DATA/values");

            using (DataTable dt = new DataTable())
            {
                bool isHeader = true;
                foreach (XmlNode dataRow in values)
                {
                    if (isHeader)
                    {
                        isHeader = false;
                        // For example values [["a","b"],["1","2","3"]] give columns a and b from
                        // the first row; the second row has three cells, so Column3 is added
                        // before it is stored.
                        if (!inputs.generateNumberedColumns && dataRow.HasChildNodes)
                        {
                            foreach (XmlNode h in dataRow.ChildNodes)
                            {
                                dt.Columns.Add(h.InnerText);
                            }

                            continue;
                        }
                        //else fall through and output data including header - will be empty if no rows were exported
                        int i = 1;
                        // With numbered columns, a three-cell first row creates Column1 to
                        // Column3, and that row is then added below as the first data row.
                        while (dataRow.ChildNodes.Count >= i)
                        {
                            dt.Columns.Add($"Column{i}");
                            i++;
                        }
                    }

                    int length = dataRow.ChildNodes.Count;
                    object[] data = new object[length];
                    int dataCounter = 0;
                    foreach (XmlNode child in dataRow.ChildNodes)
                    {
                        data[dataCounter++] = child.InnerText;
                    }

                    //if content rows wider than columns, create new columns;
                    int currentNumberOfColumns = dt.Columns.Count;
                    // The Sheets API omits trailing empty cells, so rows can be shorter than the
                    // header; DataRowCollection.Add leaves the missing trailing columns empty, and
                    // only longer rows need new columns.
                    if (length > currentNumberOfColumns)
                    {
                        while (length > currentNumberOfColumns)
                        {
                            currentNumberOfColumns++;
                            dt.Columns.Add($"Column{currentNumberOfColumns}");
                        }
                    }

                    dt.Rows.Add(data);
                }

                // Skipping applies to the data rows after the header is consumed; with numbered
                // columns the first skipped row is the original header row.
                if (inputs.skipFirstXRows != null)
                {
                    for (int i = 0; i < inputs.skipFirstXRows; i++)
                    {
                        if (dt.Rows.Count == 0)
                            break;
                        dt.Rows.RemoveAt(0);
                    }
                }

                r.Write(dt);
            }
        }

        //https://developers.google.com/sheets/api/reference/rest/v4/spreadsheets/sheets#DateTimeRenderOption

        #endregion Value Based
        #endregion

        private class Inputs
        {
            /// <summary>
            /// Per-request snapshot of parameter values, filled inside the thread-safe validation
            /// callback and passed to every writer so none of them read the shared parameter
            /// objects.
            /// </summary>
            internal string driveId;
            internal string folderId;
            internal string fileQuery;
            internal string spreadsheetQuery;
            internal string exportPath;
            internal string CSVCreateFilePath;
            internal string filePathUpload;
            internal string fileNameSpreadsheet;
            internal string fileName;
            /// <summary>
            /// Used for every API call and also hashed into the throttler key; the tables that
            /// declare the OAuth2 parameter never reach their writer with it empty, apart from
            /// CanAuthenticate.
            /// </summary>
            internal string refresh_token;
            internal string fileId;
            internal string spreadsheetKey;
            internal string gidOverride;
            internal string worksheetKey;
            internal string targetPath;
            internal string valueRenderOption;
            internal string range;
            internal string datetimeRenderOption;
            /// <summary>
            /// Null when no value was given, which the row-skipping loops treat as nothing to skip;
            /// zero or a negative value also skips nothing.
            /// </summary>
            internal int? skipFirstXRows;
            /// <summary>
            /// When true, column names come from ColumnN numbering instead of the sheet's first
            /// row.
            /// </summary>
            internal bool generateNumberedColumns;
        }

        /// <summary>
        /// Request state that HttpHelper_ConfigureRequest recognises by type; passing one with a
        /// content type is how the upload calls set their Content-Type header.
        /// </summary>
        private class CreateFileState
        {
            internal string contentType;
        }
    }
}
