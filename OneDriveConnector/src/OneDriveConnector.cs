/*
 * Exposes OneDrive as a set of tables. PopulateTableSet builds the OAuth2 objects and declares
 * each table with its parameters. onRequestTable copies the current parameter values, checks for a
 * refresh token, and dispatches on the table name to a writer that builds the REST URL and writes
 * the result. The OAuth2 implementation, HTTP helper and token parameter created in
 * PopulateTableSet are shared fields that the request handlers and GetRequiredPermissions depend
 * on, so PopulateTableSet must run first. JSON listings are turned into XML and flattened into a
 * DataTable through selectors. Raw tables return content as text or bytes, and DownloadFile saves
 * bytes to disk and reports the outcome as a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Parameters;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;

namespace OneDriveConnector
{
    public class OneDriveConnector : APIConnectorBase
    {
        /// <summary>
        /// Base for the listing and raw-content URLs; GetRequiredPermissions also adds it to the
        /// permission list.
        /// </summary>
        private const string _rootUrl = "https://api.onedrive.com/v1.0";
        private const string _apiDocs = "https://dev.onedrive.com/README.htm#root-resources";

        public override string Name => "Garvovex OneDrive Connector";

        public override IEnumerable<string> Tags => new[] { "Deprecated" };

        private static readonly IEnumerable<string> notImplementedTableNames = new List<string>
        {
            "OtherData"
        };

        public override string APIVersion => "v1.0";
        public override string HelpUrl => ConvertHelpIdToURL("helpid:OneDrive_connector");

        /// <summary>
        /// Appends the recommendation to whatever description the base class produces.
        /// </summary>
        public override string Description => base.Description + " NOTE - We would recommend you start testing with the 'Garvovex OneDrive Connector (v2)' which will eventually replace this.";

        /// <summary>
        /// These fields stay null until PopulateTableSet assigns them, and every request reads them
        /// afterwards.
        /// </summary>
        private ParameterSimple pDriveId;
        private ParameterSimple pFolderId;
        private ParameterSimple pFileId;
        private ParameterSimple pLocalPath;
        private ParameterOAuth2Token _pOauthToken;
        private IOAuth2ImplementationRefreshToken _oauth2Implementation;
        private IOAuth2WithRefreshTokenAPIHelper _httpAPI;

        protected override void PopulateTableSet(TableSet ts)
        {
            var clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            var clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            // One OAuth2 implementation backs both the HTTP helper and the token parameter, so
            // refreshing and storing tokens go through the same client credentials.
            _oauth2Implementation = new OneDriveOAuth2(clientId, clientSecret, HostServices.APICallTracker);
            _httpAPI = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
            _pOauthToken = new ParameterOAuth2Token(_oauth2Implementation);

            // Each parameter is declared optional here; a table that needs one marks it required
            // through AsRequired.
            pDriveId = new ParameterSimple("driveId") {Label = "Drive ID", ParameterMode = eInputParameterMode.OPTIONAL, Notes = "The drive ID. Default value is user's default drive."};
            pFolderId = new ParameterSimple("folderId") {Label = "Folder ID", ParameterMode = eInputParameterMode.OPTIONAL, Notes = "The folder ID. Default value is root folder."};
            pFileId = new ParameterSimple("fileId") {Label = "File ID", ParameterMode = eInputParameterMode.OPTIONAL, Notes = "The file ID." };
            // Despite the FOLDER type, the value is a full file path including name and extension,
            // and DownloadFile writes to it directly.
            pLocalPath = new ParameterSimple("localPath") {Label = "Local download path", Notes = "The local path to download to (including filename and extension).", ParameterMode = eInputParameterMode.OPTIONAL, Type = eInputParameterType.FOLDER};

            // The connection-check columns "authenticated" (success value "true") and
            // "error_message" match the columns that WriteAuthCheckTable produces. The notes
            // include the revoke links returned by GetRevokeAccessUrlList.
            ts.AddTableDefinition("CanAuthenticate").SetIsConnectionCheckTable("authenticated", "true", "error_message").AsRequired(_pOauthToken).SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()) + CONSTS.MICROSOFT_AUTH_DESCRIPTION);

            ts.AddTableDefinition("Drives").AsRequired(_pOauthToken).SetNotes("Lists all available drives for the authenticated user.");
            ts.AddTableDefinition("Items").AsRequired(_pOauthToken).AsOptional(pDriveId, pFolderId).SetNotes("Items in the specified drive and folder. Includes sub-folders and files.");
            ts.AddTableDefinition("GetRawFileAsText").AsRequired(_pOauthToken, pFileId).SetIsRaw(TableDefinition.eRawDataType.TEXT).SetNotes("Returns the raw contents of a file as text. <br/><br/> Note: Only the first megabyte of data will be shown in the preview.");
            ts.AddTableDefinition("GetRawFileAsBinary").AsRequired(_pOauthToken, pFileId).SetIsRaw(TableDefinition.eRawDataType.BINARY).SetNotes("Returns the raw contents of a file.");
            // Besides the folder-permission requirement declared here, DownloadFile checks the
            // path again at write time before fetching anything.
            tableSet.AddTableDefinition("DownloadFile").AsRequired(_pOauthToken, pFileId, pLocalPath).AddSpecialTableRequirements(eSpecialTableRequirement.REQUIRES_FOLDER_PERMISSION).SetNotes("Download a file from OneDrive. Note this will overwrite any local file in the same location.");
        }

        /// <summary>
        /// Holds a snapshot of parameter values, so the rest of the request reads locals instead of
        /// the shared parameter objects.
        /// </summary>
        private class Inputs
        {
            internal string driveId;
            internal string folderId;
            internal string fileId;
            internal string refresh_token;
            internal string localPath;
        }

        protected override void onRequestTable(RequestPackage r)
        {
            var inputs = new Inputs();
            // Values are copied inside the callback passed to the thread-safe validator, which is
            // where the parameters hold this request's values.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.driveId = pDriveId.CurrentValue;
                inputs.folderId = pFolderId.CurrentValue;
                inputs.fileId = pFileId.CurrentValue;
                inputs.refresh_token = _pOauthToken.refresh_token;
                inputs.localPath = pLocalPath.CurrentValue;
            });

            // A missing token only matters for tables that declare the token parameter. The
            // balloon is shown in every such case.
            if (string.IsNullOrEmpty(inputs.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, _pOauthToken))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                // CanAuthenticate is let through without a token so WriteAuthCheckTable can report
                // a "false" row. Every other table stops with an exception.
                if (!r.TableName.EXT_AreSameLetters(CONSTS.CAN_AUTHENTICATE, true))
                {
                    throw new APIConnectorException("No refresh_token found for " + Name, this);
                }
            }

            switch (r.TableName)
            {
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, inputs.refresh_token);
                    return;
                case "Drives":
                    {
                        string url = _rootUrl + "/drives";
                        // The JSON is wrapped under a DATA root when converted to XML, so each
                        // element of the top-level "value" array becomes one row.
                        WriteTable(url, r, inputs, "/DATA/value", SELS.OneDrive_drives);
                    }
                    return;
                case "Items":
                    {
                        // An empty driveId and folderId give .../drive/root/children; driveId
                        // "abc" with folderId "123" gives .../drives/abc/items/123/children.
                        string driveSegment = string.IsNullOrEmpty(inputs.driveId)
                            ? "/drive"
                            : $"/drives/{inputs.driveId}";
                        string item = string.IsNullOrEmpty(inputs.folderId)
                            ? "/root"
                            : $"/items/{inputs.folderId}";
                        string url = _rootUrl + driveSegment + item + "/children";

                        WriteTable(url, r, inputs, "/DATA/value", SELS.OneDrive_items);
                    }
                    return;
                case "GetRawFileAsText":
                    {
                        // Raw content is always fetched through the default drive path; driveId is
                        // not used here.
                        string url = _rootUrl + $"/drive/items/{inputs.fileId}/content";

                        WriteRawTableAsText(url, r, inputs);
                    }
                    return;
                case "GetRawFileAsBinary":
                    {
                        string url = _rootUrl + $"/drive/items/{inputs.fileId}/content";

                        WriteRawTableAsBinary(url, r, inputs);
                    }
                    return;
                case "DownloadFile":
                    {
                        string url = "https://api.onedrive.com/v1.0/drive/items/" + inputs.fileId + "/content";
                        DownloadFile(url, r, inputs, inputs.localPath);
                    }
                    return;
            }

            // Any table name without a matching case ends here.
            throw new APIConnectorUnsupportedTableException(this, r.TableName);
        }

        /// <summary>
        /// Writes one row. The row reads "true" only when a token fetch for the refresh token
        /// returns a non-empty access token. An exception becomes a "false" row carrying its
        /// message instead of propagating.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, string refresh_token)
        {
            using (var table = new System.Data.DataTable())
            {
                table.Columns.Add("authenticated");
                table.Columns.Add("error_message");

                if (string.IsNullOrEmpty(refresh_token))
                {
                    table.Rows.Add("false", "No refresh_token found.");
                }
                else
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(_httpAPI.GetCurrentToken(refresh_token, true).AccessToken))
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
                        table.Rows.Add("false", ex.Message);
                    }
                }
                r.WriteSingle(table);
            }
        }

        /// <summary>
        /// Issues one GET with the refresh token and converts the body to XML. It selects nodes
        /// with nodesXPath and maps them to columns through sels before writing the table.
        /// </summary>
        private void WriteTable(string startUrl, RequestPackage r, Inputs inputs, string nodesXPath, IEnumerable<Selector> sels)
        {
            var url = startUrl;
            var response = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName)).ReadString();
            var nodes = DataHelper.ConvertJsonToXml(response, null, "DATA").SafeSelectNodes(nodesXPath);
            using (var table = DataHelper.ConvertToDataTable(nodes, sels))
            {
                r.WriteSingle(table);
            }
        }

        private void WriteRawTableAsText(string url, RequestPackage r, Inputs inputs)
        {
            var response = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName));
            // In the view environment the stream is read with the 1000000 limit passed to
            // ReadFileToText, in line with the one-megabyte preview noted for this table. Other
            // environments read the whole body as a string.
            if (r.Environment == eEnvironment.GarvovexView)
            {
                var text = APIConnectorInterfaces.Helpers.Files.ReadFileToText(response.Response.GetResponseStream(), 1000000, r.Progress);
                r.WriteRaw(text.Item1, "text/plain", text.Item2);
            }
            else
            {
                var text = response.ReadString();
                r.WriteRaw(text, "text/plain");
            }
        }

        private void WriteRawTableAsBinary(string url, RequestPackage r, Inputs inputs)
        {
            var response = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName));
            // The whole body is buffered in memory before being written out.
            var bytes = response.ReadBytes();
            r.WriteRaw(bytes, "application/octet-stream");
        }

        /// <summary>
        /// Reports the outcome as a single status row: "OK" with an empty message, or "error" with
        /// the exception message. A permission, HTTP or IO failure therefore never propagates to
        /// the caller.
        /// </summary>
        private void DownloadFile(string url, RequestPackage r, Inputs inputs, string localPath)
        {
            using (var table = new System.Data.DataTable())
            {
                table.Columns.Add("status");
                table.Columns.Add("error_message");

                try
                {
                    // The path check runs before the download, so a disallowed path costs no
                    // network call.
                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(localPath);
                    var bytes = _httpAPI.GetWithRefreshToken(url, inputs.refresh_token, TrackingInfo.Table(r.TableName)).ReadBytes();
                    // WriteAllBytes replaces any existing file at localPath, as the table notes
                    // warn.
                    System.IO.File.WriteAllBytes(localPath, bytes);
                    table.Rows.Add("OK", string.Empty);
                }
                catch (Exception ex)
                {
                    table.Rows.Add("error", ex.Message);
                }

                r.WriteSingle(table);
            }
        }

        public override IRequiredPermissions GetRequiredPermissions()
        {
            // Uses the OAuth endpoint list without duplicates, plus the API root if it is not
            // already present. It needs _oauth2Implementation, so PopulateTableSet must have run.
            return new SimpleRequiredPermissionsList(_oauth2Implementation.GetOAuthUrls().Distinct().ToArray()).AddIfNotPresent(_rootUrl);
        }

        /// <summary>
        /// This and the following overrides return fixed metadata links and values.
        /// </summary>
        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return new List<UsefulLink>
            {
                new UsefulLink("OneDrive API Terms and Conditions",
                    @"https://dev.onedrive.com/terms-of-use.htm", "")
            };
        }

        public override IEnumerable<UsefulLink> GetAPIChangeLog()
        {
            return UsefulLink.Single("OneDrive Blog", @"https://blog.onedrive.com/");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("OneDrive API docs", _apiDocs);
        }

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("OneDrive status", @"https://portal.office.com/servicestatus");
        }

        /// <summary>
        /// The same list feeds the CanAuthenticate notes built in PopulateTableSet.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return UsefulLink.Single(@"https://account.live.com/consent/Manage");
        }

        public override string GetRSSFeedForAPI()
        {
            return @"https://blog.onedrive.com/feed/";
        }

        public override ePriceBand GetPriceBand() => ePriceBand.FREE;
    }
}
