/*
 * Exposes Azure Blob Storage operations as connector tables, authenticated with OAuth2 through a
 * refresh token. PopulateTableSet builds the OAuth2 implementation, the HTTP helper with its retry
 * rule and header hook, the input parameters and the table definitions, and onRequestTable relies
 * on all of these fields. Each request copies the parameter values into an Inputs object, checks
 * for a refresh token, and then dispatches on the table name to a listing, property, download,
 * upload or delete call against the container URL joined with the blob name. Every request sent
 * through the helper gets date and version headers from onConfigureRequest, plus any per-request
 * headers carried in a State object. Upload tables pass bytes to BlockHandler and finish with its
 * Complete call, while listing tables follow NextMarker page by page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Threading;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.GrpcSupport;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace AzureStorageConnector
{
    /// <summary>
    /// Connector whose tables map onto Blob service REST calls made on a container URL. All HTTP
    /// traffic goes through _httpAPI, which adds the bearer token obtained from the refresh token
    /// held by _pOauthToken.
    /// </summary>
    public class AzureStorageConnector : APIConnectorBase
    {
        // the page size when using 'next' field, e.g. &maxresults=1000
        const int LIST_PAGE_SIZE = 1000;

        /// <summary>
        /// Row cap used only by ListBlobsWsp, which has no max-results parameter of its own;
        /// ListBlobs takes its cap from pMaxResults instead.
        /// </summary>
        const int DEFAULT_MAXRESULTS = 10000;

        /// <summary>
        /// Copy of the parameter values for one request, filled inside the thread-safe validation
        /// callback so that the rest of the request reads these fields and not the shared parameter
        /// objects.
        /// </summary>
        class Inputs
        {
            /// <summary>
            /// Empty or null when the user has not authenticated; onRequestTable then rejects every
            /// table except CanAuthenticate.
            /// </summary>
            internal string refresh_token;
            /// <summary>
            /// Base URL of the container; blob paths are formed by joining this value with
            /// blobName.
            /// </summary>
            internal string blobContainerPath;
            internal string prefix;
            internal string blobName;
            internal string localSaveFile;
            internal string uploadFile;
            internal bool includeUncommitted;
            /// <summary>
            /// Nullable because the parameter may be blank; ListBlobs reads it with .Value.
            /// </summary>
            internal int? maxResults;
        }

        /// <summary>
        /// Per-request header values. onConfigureRequest reads them when a request carries an
        /// instance of this class as its state.
        /// </summary>
        internal class State
        {
            /// <summary>
            /// Sent as the x-ms-blob-type header only when non-empty.
            /// </summary>
            public string BlobTypeHeader { get; set; }
            /// <summary>
            /// Sent as the Content-MD5 header only when non-empty.
            /// </summary>
            public string ContentMd5Header { get; set; }
            /// <summary>
            /// Copied to the request's ContentLength whenever it is zero or more, so the default of
            /// 0 also gets applied.
            /// </summary>
            public long ContentLength { get; set; }
        }

        #region fields

        ParameterSimple pBlobContainerPath;
        ParameterSimple pPrompt;
        ParameterSimple pPrefix;
        ParameterSimple pBlobName;
        ParameterSimple pLocalSaveFile;
        ParameterSimple pUploadFile;
        ParameterSimple pIncludeUncommitted;
        ParameterSimple pMaxResults;

        /// <summary>
        /// Holds the refresh token. The container path and prompt parameters are registered as its
        /// dependents in PopulateTableSet.
        /// </summary>
        ParameterOAuth2Token _pOauthToken;

        /// <summary>
        /// Created once in PopulateTableSet and shared by the HTTP helper, the token parameter and
        /// GetRequiredPermissions.
        /// </summary>
        IOAuth2ImplementationRefreshToken _oauth2Implementation;
        /// <summary>
        /// Carries out every Blob service call, handling token refresh and the retry strategy set
        /// in PopulateTableSet.
        /// </summary>
        IOAuth2WithRefreshTokenAPIHelper _httpAPI;

        #endregion

        #region Name / HelpURL

        /// <summary>
        /// Returns a different display name when the host reports that it is running integrated.
        /// </summary>
        public override string Name
        {
            get
            {
                if (HostServices.Environment.IsRunningIntegratedInSense)
                    return "Garvovex Azure Storage Metadata Connector";
                else
                    return "Garvovex Azure Storage Connector";
            }
        }

        public override string HelpUrl => ConvertHelpIdToURL("helpid:AzureStorage_connector");

        /// <summary>
        /// Maps each allowed prompt setting to the value handed to the OAuth2 client details. The
        /// NoPrompt key maps to null, so that choice passes no prompt value. The keys also supply
        /// the combo-box choices of pPrompt.
        /// </summary>
        static readonly Dictionary<string, string> PromptKeyValuePairs = new Dictionary<string, string>
        {
            { CONSTS.NoPrompt, null },
            { CONSTS.ConsentPrompt, CONSTS.ConsentPrompt },
            { CONSTS.SelectAccountPrompt, CONSTS.SelectAccountPrompt }
        };

        #endregion

        #region PopulateTableSet
        /// <summary>
        /// Builds everything the connector needs and must complete before any table request. The
        /// OAuth2 implementation comes first because the HTTP helper, the token parameter and the
        /// permission list are all built from it. Two tables are added only when the host runs
        /// integrated.
        /// </summary>
        protected override void PopulateTableSet(TableSet ts)
        {

            // Client credentials are looked up once per call, using this connector's id.
            string clientId = HostServices.Environment.ConnectorSettings.GetClientId(ConnectorId);
            string clientSecret = HostServices.Environment.ConnectorSettings.GetClientSecret(ConnectorId);
            // Evaluated each time the OAuth2 code asks for client details, so a prompt setting
            // changed later is picked up. A blank setting falls back to ConsentPrompt. A value
            // that is not a key of PromptKeyValuePairs throws instead of being sent.
            Func<AzureStorageOAuth2.ClientDetails> getClientDetails = () =>
            {
                var settingPrompt = ((ISettingsReader)Settings).GetSetting(CONSTS.PromptSettingKey) as string;
                if (string.IsNullOrWhiteSpace(settingPrompt))
                    settingPrompt = CONSTS.ConsentPrompt;

                if (!PromptKeyValuePairs.ContainsKey(settingPrompt))
                    throw new APIConnectorException($@"Could not find key '{settingPrompt}' in valid prompt values.", this);

                return new AzureStorageOAuth2.ClientDetails(PromptKeyValuePairs[settingPrompt]);
            };

            _oauth2Implementation = new AzureStorageOAuth2(clientId, clientSecret, getClientDetails, HostServices.APICallTracker, Logger);

            _httpAPI = HostServices.GetOAuth2WithRefreshTokenAPIHelper(_oauth2Implementation);
            // Hooks every outgoing request so the Blob service date and version headers are added;
            // see onConfigureRequest.
            _httpAPI.ConfigureRequest += onConfigureRequest;
            // The factory supplies a fresh strategy. Only web errors with status 500 or 503 are
            // retried, after a half-second sleep. Any other status, or an exception that holds no
            // web error details, is returned to the caller.
            _httpAPI.UnderlyingHttpHelper.SetRetryStrategy(() =>
            {
                // retry in case of spurious 500 errors
                return new SimpleRetryWebRequestStrategy((ex) =>
                {
                    // Returns null when the exception chain holds no web response, and the
                    // predicate then declines to retry.
                    var info = WebExceptionDetails.FindAndParseWebException(ex);
                    if (info == null)
                        return false;
                    switch (info.StatusCode)
                    {
                        case 500:
                        case 503:
                            Thread.Sleep(500);
                            return true;
                        default:
                            return false;
                    }
                });
            });
            _pOauthToken = new ParameterOAuth2Token(_oauth2Implementation);

            // Connection parameter shared by every table, for example a storage account URL
            // followed by the container name.
            pBlobContainerPath = new ParameterSimple("blobContainerPath")
            {
                Label = "Blob container path",
                Type = eInputParameterType.Text,
                Notes = "e.g. https://myaccount.blob.core.windows.net/mycontainer",
                ParameterMode = eInputParameterMode.Mandatory,
                IsConnectionParam = true
            };
            // Ties the token to this container path as a dependent parameter.
            _pOauthToken.DependentParameters.Add(pBlobContainerPath);

            // Combo box limited to the keys of PromptKeyValuePairs; the getClientDetails callback
            // above reads the same setting key.
            pPrompt = new ParameterSimple(CONSTS.PromptSettingKey)
            {
                Label = "Prompt / consent level",
                ParameterMode = eInputParameterMode.Mandatory,
                Type = eInputParameterType.Text,
                UiType = eParameterExUIType.ComboBox,
                DefaultValue = CONSTS.ConsentPrompt,
                InitialUIValue = CONSTS.ConsentPrompt,
                Notes = $@"The default behaviour is to prompt for consent. If your admin has already granted permission for you, use '{CONSTS.NoPrompt}'.",
                IsConnectionParam = true
            }.SetPossibleValues(PromptKeyValuePairs.Select(kvp => kvp.Key).ToArray());
            _pOauthToken.DependentParameters.Add(pPrompt);

            pPrefix = new ParameterSimple("prefix")
            {
                Label = "Prefix",
                Type = eInputParameterType.Text,
                Notes = "Filters the results to return only blobs whose names begin with the specified prefix. Note that directories / folders are virtual.",
            };
            pBlobName = new ParameterSimple("blobName")
            {
                Label = "Blob name",
                Type = eInputParameterType.Text,
                Notes = "e.g. myblob",
            };

            pLocalSaveFile = new ParameterSimple("localSaveFile")
            {
                Label = "Local save file",
                Type = eInputParameterType.Text,
                Notes = "File to save to. If file exists it will be overwritten."
            };

            pUploadFile = new ParameterSimple("uploadFile")
            {
                Label = "File to upload",
                Type = eInputParameterType.Text,
                Notes = "File to upload.",
            };

            pIncludeUncommitted = new ParameterSimple("includeUncommitted")
            {
                Label = "Include uncommitted blobs",
                Type = eInputParameterType.Boolean,
                Notes = "Includes uncommitted blobs in the results.",
            };

            // Used only by ListBlobs as its total row cap, limited to the range 1 to 1,000,000.
            pMaxResults = new ParameterSimple("maxResults")
            {
                Label = "Max results",
                Type = eInputParameterType.Integer,
                DefaultValue = "1000",
                Minimum = 1,
                Maximum = 1000000,
                Notes = $@"Value should be between {1} and {1000000}. If left blank defaults to {"1000"}.",
            };

            // Connection check table. The row reports authenticated as true or false, with the
            // reason in error_message (see WriteAuthCheckTable). The token is required, but
            // onRequestTable still lets this table run without one so that it can report false.
            ts
                .AddTableDefinition("CanAuthenticate")
                .SetIsConnectionCheckTable("authenticated", "true", "error_message")
                .AsRequired(pBlobContainerPath)
                .AsOptional(pPrompt)
                .AsRequired(_pOauthToken)
                .SetNotes(CONSTS.BUILD_CAN_AUTH_DESCRIPTION_MULTIPLE_REVOKE_URLS(GetRevokeAccessUrlList()) ?? "");

            // Flat listing of every blob under the optional prefix, paged through NextMarker up to
            // the maxResults cap.
            ts
                .AddTableDefinition("ListBlobs")
                .AsRequired(pBlobContainerPath, _pOauthToken)
                .AsOptional(pPrefix, pIncludeUncommitted, pMaxResults)
                .SetNotes("Lists blobs in a container. Note that directories / folders are virtual - there is no such thing as an empty directory on the blob service.");

            // Hierarchical listing that returns virtual folders as well as blobs; it is registered
            // only when running integrated.
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                ts
                .AddTableDefinition("ListBlobsWsp")
                .AsRequired(pBlobContainerPath, _pOauthToken)
                .AsOptional(pPrefix)
                ;
            }

            ts
                .AddTableDefinition("GetBlobProperties")
                .AsRequired(pBlobContainerPath, _pOauthToken, pBlobName)
                .SetNotes("Returns properties for the blob.");

            // Streams the blob body back as binary raw output.
            ts
                .AddTableDefinition("GetRawBlob")
                .AsRequired(pBlobContainerPath, _pOauthToken, pBlobName)
                .SetIsRaw(TableDefinition.eRawDataType.Binary)
                .SetNotes("Reads / downloads a blob.");

            // Reads the whole blob into a string with any leading UTF-8 BOM removed.
            ts
                .AddTableDefinition("GetRawBlobAsText")
                .AsRequired(pBlobContainerPath, _pOauthToken, pBlobName)
                .SetIsRaw(TableDefinition.eRawDataType.Text)
                .SetNotes("Reads / downloads a blob.");

            // Writes the blob to a local file and reports a status row instead of returning the
            // data.
            ts
                .AddTableDefinition("SaveRawBlobToDisk")
                .AsRequired(pBlobContainerPath, _pOauthToken, pLocalSaveFile, pBlobName)
                .AddSpecialTableRequirements(eSpecialTableRequirement.CanWriteNotInBackground)
                .SetNotes("Reads / downloads a blob to disk.");

            // Uploads a local file in 64 KB pieces through BlockHandler and reports progress as it
            // goes.
            ts
                .AddTableDefinition("PutBlob")
                .AsRequired(pBlobContainerPath, _pOauthToken, pUploadFile, pBlobName)
                .AddSpecialTableRequirements(eSpecialTableRequirement.SupportsProgressHandler)
                .SetNotes("Writes / uploads a blob.");

            // Upload fed by a stream of chunks rather than by a local file; it is registered only
            // when running integrated.
            if (HostServices.Environment.IsRunningIntegratedInSense)
            {
                ts
                .AddTableDefinition("Store")
                .AsRequired(pBlobContainerPath, _pOauthToken, pBlobName)
                .SetIsRaw(TableDefinition.eRawDataType.Binary)
                ;
            }

            ts
                .AddTableDefinition("DeleteBlob")
                .AsRequired(pBlobContainerPath, _pOauthToken, pBlobName)
                .SetNotes("Deletes the specified blob.");
        }
        #endregion

        /// <summary>
        /// Runs before each request that _httpAPI sends. The Blob service expects a request date
        /// and a service version on every call, so both are always added here. The optional headers
        /// come from a State object when the caller passes one as request state.
        /// </summary>
        private void onConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            // The time is taken in local time and then converted to UTC, because the RFC 1123
            // pattern writes a literal GMT suffix and the value must really be UTC.
            DateTime utcNow = DateTime.Now;
            utcNow = utcNow.ToUniversalTime();
            // The en-US culture keeps day and month names in English whatever the machine's
            // locale.
            string reqByDate = utcNow.ToString(DateTimeFormatInfo.CurrentInfo.RFC1123Pattern, CultureInfo.CreateSpecificCulture("en-US"));

            e.WebRequest.Headers.Add("x-ms-date", reqByDate);
            e.WebRequest.Headers.Add("x-ms-version", "2019-02-02");
            if (e.State is State state)
            {
                if (!string.IsNullOrEmpty(state.BlobTypeHeader))
                {
                    // This overload takes a whole "name: value" header line.
                    e.WebRequest.Headers.Add("x-ms-blob-type: " + state.BlobTypeHeader);
                }
                if (!string.IsNullOrEmpty(state.ContentMd5Header))
                {
                    e.WebRequest.Headers.Add("Content-MD5: " + state.ContentMd5Header);
                }
                if (state.ContentLength >= 0)
                {
                    e.WebRequest.ContentLength = state.ContentLength;
                }
            }
        }

        #region onRequestTable
        /// <summary>
        /// Entry point for every table. It copies the inputs under the table set's lock, enforces
        /// the refresh-token rule, and then switches on the table name. Unknown names throw
        /// APIConnectorUnsupportedTableException. The write tables catch failures and report them
        /// as a status row, while the read tables let exceptions escape.
        /// </summary>
        protected override void onRequestTable(RequestPackage r)
        {
            var inputs = new Inputs();

            // Validates the request's parameter values and copies them while the parameters hold
            // this request's values, so that concurrent requests do not read each other's values.
            tableSet.ValidateAndUpdateParameterCurrentValuesThreadSafe(r, () =>
            {
                inputs.refresh_token = _pOauthToken.refresh_token;
                inputs.blobContainerPath = pBlobContainerPath.CurrentValue;
                inputs.prefix = pPrefix.CurrentValue;
                inputs.blobName = pBlobName.CurrentValue;
                inputs.localSaveFile = pLocalSaveFile.CurrentValue;
                inputs.uploadFile = pUploadFile.CurrentValue;
                inputs.includeUncommitted = pIncludeUncommitted.CurrentValueAsBool();
                inputs.maxResults = pMaxResults.CurrentValueAsInt();
            });

            // The token check only applies to tables that declare the token parameter. The user is
            // warned with a balloon in every such case, even when the request then goes on.
            if (string.IsNullOrEmpty(inputs.refresh_token) && tableSet.ContainsTableAndParameter(r.TableName, _pOauthToken))
            {
                HostServices.AttemptToShowUserBalloon(Name + " not authenticated.");
                // the only table we allow to run without an authentication token is CanAuthenticate
                if (!r.TableName.EXT_AreSameLetters("CanAuthenticate", true))
                    throw new APIConnectorException("No refresh_token found for " + Name, this);
            }

            switch (r.TableName)
            {
                #region CanAuthenticate
                case "CanAuthenticate":
                    WriteAuthCheckTable(r, inputs.refresh_token, inputs.blobContainerPath);
                    break;
                #endregion

                #region ListBlobs
                case "ListBlobs":
                    {
                        ListBlobs(r, inputs);
                    }
                    break;
                #endregion

                #region ListBlobsWsp
                case "ListBlobsWsp":
                    {
                        ListBlobsWsp(r, inputs);
                    }
                    break;
                #endregion

                #region GetBlobProperties
                case "GetBlobProperties":
                    {
                        string apiPath = ConnectorHelpers.ConcatenateUrls(inputs.blobContainerPath, inputs.blobName);
                        // A HEAD request returns the blob properties as headers without
                        // downloading the body. The four values are then copied into a single-row
                        // table.
                        using (var resp = _httpAPI.HeadWithRefreshToken(apiPath, inputs.refresh_token, TrackingInfo.Table(r.TableName, null)).Response)
                        {
                            // Column values are read from the header dictionary by name; the names
                            // are those sent by the Blob service.
                            var respHeaders = resp.Headers.EXT_ToDictionary();
                            using (DataTable respDataTable = base.DataHelper.CreateEmptyDataTable("Type", "Creation-Time", "Last-Modified", "Content-Length"))
                            {
                                respDataTable.Rows.Add(
                                    respHeaders["x-ms-blob-type"],
                                    respHeaders["x-ms-creation-time"],
                                    respHeaders["Last-Modified"],
                                    respHeaders["Content-Length"]
                                );
                                r.WriteSingle(respDataTable);
                            }
                        }
                    }
                    break;
                #endregion

                #region GetRawBlob
                case "GetRawBlob":
                    {
                        string apiPath = ConnectorHelpers.ConcatenateUrls(inputs.blobContainerPath, inputs.blobName);
                        // The response itself is passed to the raw writer, which reads the body
                        // from it.
                        WebResponse resp = _httpAPI.GetWithRefreshToken(apiPath, inputs.refresh_token, TrackingInfo.Table(r.TableName, null)).Response;
                        // In the preview environment the no-preview writer variant is used.
                        if (r.Environment == APIConnectorInterfaces.Tables_and_Data.eEnvironment.SEnse_GarvovexSense_Preview)
                            r.WriteRawStreamNoPreview(resp);
                        else
                            r.WriteRawStream(resp);
                    }
                    break;
                #endregion

                #region GetRawBlobAsText
                case "GetRawBlobAsText":
                    {
                        string apiPath = ConnectorHelpers.ConcatenateUrls(inputs.blobContainerPath, inputs.blobName);
                        // The whole body is read into memory as one string before being written.
                        string timeseriesJson = _httpAPI.GetWithRefreshToken(apiPath, inputs.refresh_token, TrackingInfo.Table(r.TableName, null)).ReadString();
                        timeseriesJson = RemoveBom(timeseriesJson);
                        r.WriteRaw(timeseriesJson, "text/plain");
                    }
                    break;
                #endregion

                #region SaveRawBlobToDisk
                case "SaveRawBlobToDisk":
                    {
                        // The status table is built before the try block so that any failure,
                        // including a denied path, is reported as an error row instead of being
                        // thrown.
                        var dt = new DataTable();
                        dt.Columns.Add("status");
                        dt.Columns.Add("error_message");
                        try
                        {
                            // Throws when the host does not allow access to this path; the catch
                            // block below turns that into an error row.
                            HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(inputs.localSaveFile);
                            // The existing file must be removed first, because the stream below
                            // opens with FileMode.CreateNew, which fails when the file is already
                            // there.
                            if (File.Exists(inputs.localSaveFile))
                                File.Delete(inputs.localSaveFile);
                            string apiPath = ConnectorHelpers.ConcatenateUrls(inputs.blobContainerPath, inputs.blobName);
                            using (IHttpHelperBasicResponse wr = _httpAPI.GetWithRefreshToken(apiPath, inputs.refresh_token, TrackingInfo.Table(r.TableName, null)))
                            {
                                using (Stream responseStream = wr.Response.GetResponseStream())
                                {
                                    int dataRead = 0;
                                    // The body is copied in 16 KB reads.
                                    byte[] byteBuffer = new byte[unchecked(16 * 1024)];
                                    using (FileStream fileWriter = new FileStream(inputs.localSaveFile, FileMode.CreateNew))
                                    {
                                        int localBytesRead = 0;
                                        // Each pass copies one buffer. The loop ends when the
                                        // response has no more data, or when the caller cancels,
                                        // leaving in the file whatever was copied so far.
                                        while ((localBytesRead = responseStream.Read(byteBuffer, 0, byteBuffer.Length)) > 0 && !r.Progress.Cancelled)
                                        {
                                            dataRead += localBytesRead;
                                            fileWriter.Write(byteBuffer, 0, localBytesRead);
                                        }
                                        // resp length was zero - special case
                                        if (dataRead == 0)
                                            fileWriter.Write(new byte[] { }, 0, 0);
                                    }
                                }
                            }
                            dt.Rows.Add("OK", String.Empty);
                        }
                        catch (Exception ex)
                        {
                            // When the exception wraps a web error, its summary replaces the bare
                            // message in error_message.
                            var webEx = WebExceptionDetails.FindAndParseWebException(ex);
                            if (webEx != null)
                            {
                                dt.Rows.Add(
                                    "error",
                                    webEx.GetAsSummaryString(", ", false)
                                );
                            }
                            else
                            {
                                dt.Rows.Add(
                                    "error",
                                    ex.Message
                                );
                            }
                        }
                    r.WriteSingle(dt);
                    }
                    break;
                #endregion

                #region PutBlob
                case "PutBlob":
                    // Unlike SaveRawBlobToDisk, the permission, existence and empty-file checks
                    // happen outside the try block, so their failures are thrown to the caller and
                    // do not become a status row.
                    HostServices.Environment.FileSystemAccess.PathPermissionChecker.ThrowExceptionIfAccessNotAllowed(inputs.uploadFile);
                    if (!File.Exists(inputs.uploadFile))
                    {
                        throw new APIConnectorException($@"File '{inputs.uploadFile}' does not exist - please check the {pUploadFile.Label} parameter.", this);
                    }
                    // Zero-length files are rejected before any request is made.
                    if ((new FileInfo(inputs.uploadFile)).Length == 0)
                    {
                        throw new APIConnectorException($@"File '{inputs.uploadFile}' is empty - putting an empty blob is currently not supported.", this);
                    }
                    using (DataTable dt = new DataTable())
                    {
                        dt.Columns.Add("status");
                        dt.Columns.Add("error_message");
                        try
                        {
                            string apiPath = ConnectorHelpers.ConcatenateUrls(inputs.blobContainerPath, inputs.blobName);
                            // One handler is used for this whole upload, and the loop below feeds
                            // it every read.
                            BlockHandler handler = new BlockHandler(
                                        httpApi: _httpAPI,
                                        refreshToken: inputs.refresh_token,
                                        apiPath: apiPath,
                                        tableName: r.TableName,
                                        logger: Logger
                                    );

                            r.Progress.Set(1, 0, "initiating...");

                            // The file is read in 64 KB pieces, and each piece is passed to the
                            // handler as it is read.
                            int bufferSize = unchecked(64 * 1024);
                            byte[] readByteBuffer = new byte[bufferSize];

                            long localBytesRead = 0;
                            long lastUploadedBlockId = 0;

                            const int BYTES_IN_1MB = 1048576;

                            // The file is opened through a helper whose name indicates it is meant
                            // to work even when the file is already open.
                            using (FileStream blobDataReader = Helpers.Files.GetFileStreamEvenIfOpen(inputs.uploadFile))
                            {
                                // Whole megabytes in the file, used as the progress total. For a
                                // 12 MB file this is 12; for a file under 1 MB it is 0.
                                var readrowstotal = blobDataReader.Length / BYTES_IN_1MB;

                                // The loop exits only when the handler returns false or the caller
                                // cancels. At end of file bytesRead is 0, and that zero count is
                                // also passed to the handler.
                                while (!r.Progress.Cancelled)
                                {
                                    int bytesRead = blobDataReader.Read(readByteBuffer, 0, bufferSize);
                                    if (!handler.WriteByteRange(readByteBuffer, bytesRead))
                                    {
                                        break;
                                    }
                                    localBytesRead += bytesRead;
                                    // Whole megabytes read so far. Progress is reported each time
                                    // this moves 5 or more past the last report. For a 12 MB file
                                    // that happens at 5 MB and at 10 MB, each after 80 reads of 64
                                    // KB.
                                    var blockId = Decimal.Floor(localBytesRead / BYTES_IN_1MB);
                                    if (blockId - lastUploadedBlockId >= 5)
                                    {
                                        r.Progress.Set((int)readrowstotal, (int)blockId, $@"uploading...");
                                        lastUploadedBlockId = (int)blockId;
                                    }
                                }
                            }
                            // After a cancelled upload, Complete is never called and no status row
                            // is added, so the table below is written with no rows.
                            if (!r.Progress.Cancelled)
                            {
                                r.Progress.Set(1, 1, "completing...");
                                handler.Complete();
                                dt.Rows.Add("OK", String.Empty);
                            }
                        }
                        catch (Exception ex)
                        {
                            var webEx = WebExceptionDetails.FindAndParseWebException(ex);
                            if (webEx != null)
                            {
                                dt.Rows.Add(
                                    "error",
                                    webEx.GetAsSummaryString(", ", false)
                                );
                            }
                            else
                            {
                                dt.Rows.Add(
                                    "error",
                                    ex.Message
                                );
                            }
                        }
                        r.WriteSingle(dt);
                    }
                    break;
                #endregion

                #region Store
                // Here the host pushes the upload data in chunks instead of the connector reading
                // a file. Both local functions close over the same BlockHandler, so every chunk
                // and the final completion go to one upload.
                case "Store":
                    {
                        string apiPath = ConnectorHelpers.ConcatenateUrls(inputs.blobContainerPath, inputs.blobName);
                        var blockHandler = new BlockHandler(
                                    httpApi: _httpAPI,
                                    refreshToken: inputs.refresh_token,
                                    apiPath: apiPath,
                                    tableName: r.TableName,
                                    logger: Logger
                                );

                        // Each chunk is written in full; its length is the whole buffer length.
                        Boolean WriteChunk(byte[] buffer)
                        {
                            return blockHandler.WriteByteRange(buffer, buffer.Length);
                        }

                        void CompleteUpload()
                        {
                            blockHandler.Complete();
                        }

                        // The handler calls WriteChunk for each incoming chunk and then
                        // CompleteUpload; it is handed to the host as raw output.
                        var uploadHandler = new GrpcUploadHandler(WriteChunk, CompleteUpload);

                        r.WriteRaw(uploadHandler, "application/octet-stream");
                    }
                    break;
                #endregion

                #region DeleteBlob
                // Reports the outcome as a status row, in the same way as PutBlob.
                case "DeleteBlob":
                    using (DataTable dt = new DataTable())
                    {
                        dt.Columns.Add("status");
                        dt.Columns.Add("error_message");
                        try
                        {
                            string apiPath = ConnectorHelpers.ConcatenateUrls(inputs.blobContainerPath, inputs.blobName);
                            // Success is assumed when no exception is thrown; the response is
                            // disposed unread.
                            _httpAPI.DeleteWithRefreshToken(apiPath, inputs.refresh_token, TrackingInfo.Table(r.TableName, null)).Dispose();
                            dt.Rows.Add("OK", String.Empty);
                        }
                        catch (Exception ex)
                        {
                            var webEx = WebExceptionDetails.FindAndParseWebException(ex);
                            if (webEx != null)
                            {
                                dt.Rows.Add(
                                    "error",
                                    webEx.GetAsSummaryString(", ", false)
                                );
                            }
                            else
                            {
                                dt.Rows.Add(
                                    "error",
                                    ex.Message
                                );
                            }
                        }
                        r.WriteSingle(dt);
                    }
                    break;
                #endregion

                default:
                    throw new APIConnectorUnsupportedTableException(this, r.TableName);
            }
        }

        /// <summary>
        /// Pages through the container listing until maxResults rows are written, NextMarker is
        /// empty, or the caller cancels. Each page is written as soon as it arrives. For example,
        /// with maxResults 2500 and page size 1000, the pages give 1000, 1000 and then min(1000,
        /// 500) = 500 rows, after which recordsProcessed reaches 2500 and the loop stops.
        /// </summary>
        private void ListBlobs(RequestPackage r, Inputs i)
        {
            int pageSize = LIST_PAGE_SIZE;

            // Requires maxResults to be set; blank values are expected to fall back to the
            // parameter default of 1000.
            int coerceResults = i.maxResults.Value;

            // Only in the preview environment while running integrated, both the page size and the
            // total are reduced to SENSE_PREVIEW_ROW_LIMIT.
            if (r.Environment == APIConnectorInterfaces.Tables_and_Data.eEnvironment.SEnse_GarvovexSense_Preview &&
                HostServices.Environment.IsRunningIntegratedInSense)
            {
                pageSize = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
                if (coerceResults > CONSTS.SENSE_PREVIEW_ROW_LIMIT)
                    coerceResults = CONSTS.SENSE_PREVIEW_ROW_LIMIT;
            }

            int apiCallCount = 0;
            int recordsProcessed = 0;
            string next = string.Empty;

            while (recordsProcessed < coerceResults)
            {
                apiCallCount++;

                // CleanupUrl is applied to the container URL before the list query string is
                // added.
                string apiPath = ConnectorHelpers.CleanupUrl(i.blobContainerPath) +
                    $@"?restype=container&comp=list&maxresults={pageSize}";

                // The prefix is escaped and added to the query.
                if (!string.IsNullOrEmpty(i.prefix))
                    apiPath += $@"&prefix={Uri.EscapeDataString(i.prefix)}";

                if (i.includeUncommitted)
                    apiPath += @"&include=uncommittedblobs";

                // The marker from the previous page asks the service for the next page; the first
                // request sends none.
                if (!string.IsNullOrEmpty(next))
                    apiPath += $@"&marker={Uri.EscapeDataString(next)}";

                string respDoc = _httpAPI.GetWithRefreshToken(apiPath, i.refresh_token, TrackingInfo.Table(r.TableName, null)).ReadString();
                respDoc = RemoveBom(respDoc);
                // The XML document comes from the shared helper rather than a plain new
                // XmlDocument.
                var xmlDocument = Helpers.Xml.CreateSafeXmlDocument();
                xmlDocument.LoadXml(respDoc);

                // Selects Blob elements anywhere in the response, so nesting under the Blobs
                // element does not matter.
                string xpath = "//Blob";

                var results = xmlDocument.SafeSelectNodes(xpath);
                // Trims the last page so the total never goes past the cap.
                int rowsToTake = Math.Min(results.Count, coerceResults - recordsProcessed);
                results = results.Take(rowsToTake).ToList();

                using (DataTable retDataTable = base.DataHelper.ConvertToDataTable(
                    results,
                    SELS.ListBlobs))
                {
                    r.Write(retDataTable);
                }
                recordsProcessed += results.Count;

                r.Progress.Set(coerceResults, recordsProcessed, $@"Retrieving page {apiCallCount} of results ({recordsProcessed} of {coerceResults})");
                if (r.Progress.Cancelled)
                    break;
                // A missing or empty NextMarker means this was the last page.
                next = xmlDocument.SelectSingleNode("//NextMarker")?.InnerText;
                if (string.IsNullOrEmpty(next))
                    break;
            }
        }

        /// <summary>
        /// Same paging as ListBlobs, but with delimiter=/ so the service groups names at each '/'
        /// into BlobPrefix entries, the virtual folders. Each page lists prefixes before blobs. The
        /// total is capped at DEFAULT_MAXRESULTS and uncommitted blobs are never requested.
        /// </summary>
        private void ListBlobsWsp(RequestPackage r, Inputs i)
        {
            int pageSize = LIST_PAGE_SIZE;
            int coerceResults = DEFAULT_MAXRESULTS;

            int apiCallCount = 0;
            int recordsProcessed = 0;
            string next = string.Empty;

            while (recordsProcessed < coerceResults)
            {
                apiCallCount++;

                string apiPath = ConnectorHelpers.CleanupUrl(i.blobContainerPath) +
                    $@"?restype=container&comp=list&delimiter=/&maxresults={pageSize}";

                if (!string.IsNullOrEmpty(i.prefix))
                    apiPath += $@"&prefix={Uri.EscapeDataString(i.prefix)}";

                if (!string.IsNullOrEmpty(next))
                    apiPath += $@"&marker={Uri.EscapeDataString(next)}";

                string respDoc = _httpAPI.GetWithRefreshToken(apiPath, i.refresh_token, TrackingInfo.Table(r.TableName, null)).ReadString();
                respDoc = RemoveBom(respDoc);
                var xmlDocument = Helpers.Xml.CreateSafeXmlDocument();
                xmlDocument.LoadXml(respDoc);

                var prefixes = xmlDocument.SafeSelectNodes("//BlobPrefix");
                var blobs = xmlDocument.SafeSelectNodes("//Blob");
                // Prefixes and blobs are merged into one list, so the cap and the
                // SELS.ListBlobsWsp selector apply to both kinds of row.
                var results = new List<XmlNode>(prefixes.Count + blobs.Count);
                results.AddRange(prefixes);
                results.AddRange(blobs);
                int rowsToTake = Math.Min(results.Count, coerceResults - recordsProcessed);
                results = results.Take(rowsToTake).ToList();

                using (DataTable retDataTable = base.DataHelper.ConvertToDataTable(
                    results,
                    SELS.ListBlobsWsp))
                {
                    r.Write(retDataTable);
                }
                recordsProcessed += results.Count;

                r.Progress.Set(coerceResults, recordsProcessed, $@"Retrieving page {apiCallCount} of results ({recordsProcessed} of {coerceResults})");
                if (r.Progress.Cancelled)
                    break;
                next = xmlDocument.SelectSingleNode("//NextMarker")?.InnerText;
                if (string.IsNullOrEmpty(next))
                    break;
            }
        }

        /// <summary>
        /// Decoding the UTF-8 preamble yields the single U+FEFF character. At most one occurrence
        /// is removed, and only at the very start of the string, so that the XML parser and text
        /// output do not see it.
        /// </summary>
        private static string RemoveBom(string data)
        {
            string byteOrderMark = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
            if (data.StartsWith(byteOrderMark, StringComparison.Ordinal))
                data = data.Remove(0, byteOrderMark.Length);
            return data;
        }

        /// <summary>
        /// Writes one row. When there is no token, false is written without making any request.
        /// Otherwise a container list call is made, and any success counts as authenticated. A
        /// failure writes false with the web error summary, or with the exception message when the
        /// failure is not a web error.
        /// </summary>
        private void WriteAuthCheckTable(RequestPackage r, string refreshToken, string blobContainerPath)
        {
            using (DataTable respDataTable = base.DataHelper.CreateEmptyDataTable("authenticated", "error_message"))
            {
                if (string.IsNullOrEmpty(refreshToken))
                {
                    respDataTable.Rows.Add("false", "No refresh_token found.");
                }
                else
                {
                    try
                    {
                        string apiPath = ConnectorHelpers.CleanupUrl(blobContainerPath) + $"?restype=container&comp=list";
                        // The body is read only to force the request to complete; its content is
                        // ignored.
                        _httpAPI.GetWithRefreshToken(apiPath, refreshToken, TrackingInfo.Table(r.TableName, null)).ReadString();
                        respDataTable.Rows.Add("true", "NA");
                    }
                    catch (Exception ex)
                    {
                        var webEx = WebExceptionDetails.FindAndParseWebException(ex);
                        if (webEx != null)
                        {
                            respDataTable.Rows.Add("false", webEx.GetAsSummaryString(", ", false));
                        }
                        else
                        {
                            respDataTable.Rows.Add("false", ex.Message);
                        }
                    }
                }
                r.WriteSingle(respDataTable);
            }
        }

        #endregion

        #region GetAdditionalFields
        /// <summary>
        /// For the Creation-Time and Last-Modified columns of ListBlobs and GetBlobProperties, with
        /// or without [ ] brackets, returns timestamp, date and time field expressions; every other
        /// column gets null. In the sample format above, 1-based characters 6 to 16 hold the day,
        /// month and year, and characters 18 to 25 hold the time.
        /// </summary>
        public override string[] GetAdditionalFields(string tableName, string columnName, string qualifier)
        {
            if (new string[] { "ListBlobs", "GetBlobProperties" }.Contains(tableName) &&
                new string[] { "Creation-Time", "Last-Modified" }.Contains(RemoveBrackets(columnName)))
            {
                // e.g. Mon, 28 Sep 2020 10:43:23 GMT
                string stampName = RemoveDash(RemoveBrackets(columnName));
                return new string[]
                {
                APIConnectorInterfaces.GetAdditionalFieldsHelper.Timestamp("mid(" + columnName + ", 6, 11) & ' ' & mid(" + columnName + ", 18, 8)"
                        , "dd MMM yyyy HH:mm:ss"
                        , qualifier
                        , stampName)
                  , APIConnectorInterfaces.GetAdditionalFieldsHelper.Date("mid(" + columnName + ", 6, 11)"
                        , "dd MMM yyyy"
                        , qualifier
                        , stampName)
                  , APIConnectorInterfaces.GetAdditionalFieldsHelper.Time("mid(" + columnName + ", 18, 8)"
                        , "HH:mm:ss"
                        , qualifier
                        , stampName)
                };
            }
            return null;
        }

        /// <summary>
        /// Strips every square bracket from a field reference, so both bracketed and plain column
        /// names match.
        /// </summary>
        private static string RemoveBrackets(string columnName)
        {
            columnName = columnName.Replace("[", "");
            columnName = columnName.Replace("]", "");
            return columnName;
        }

        private static string RemoveDash(string columnName)
        {
            columnName = columnName.Replace("-", "");
            return columnName;
        }
        #endregion

        #region GetRequiredPermissions
        public override IRequiredPermissions GetRequiredPermissions()
        {
            string blobContainerPath = ((ISettingsReader)Settings).GetSetting("blobContainerPath", "YOUR-BLOB-CONTAINER_PATH").ToString();
            // Adds the slash only when it is missing, so the wildcard always follows a single '/'.
            if (!blobContainerPath.EndsWith("/"))
                blobContainerPath += "/";

            blobContainerPath += "*";
            return new SimpleRequiredPermissionsList(((IOAuth2Implementation)_oauth2Implementation).GetOAuthUrls().Distinct().ToArray()).AddIfNotPresent(blobContainerPath);
        }
        #endregion

        #region GetPriceBand
        /// <summary>
        /// Fixed band for this connector.
        /// </summary>
        public override ePriceBand GetPriceBand()
        {
            return ePriceBand.BandD;
        }
        #endregion

        public override IEnumerable<UsefulLink> GetAPIStatusPage()
        {
            return UsefulLink.Single("https://status.azure.com/status");
        }

        public override IEnumerable<UsefulLink> GetAPIDocs()
        {
            return UsefulLink.Single("API Docs", "https://docs.microsoft.com/rest/api/storageservices/", "");
        }

        /// <summary>
        /// No terms-of-use links are listed.
        /// </summary>
        public override IEnumerable<UsefulLink> GetAPITermsOfUse()
        {
            return Enumerable.Empty<UsefulLink>();
        }

        /// <summary>
        /// Page where a user can remove the access granted to the app; it is also used in the
        /// CanAuthenticate table notes.
        /// </summary>
        public override IEnumerable<UsefulLink> GetRevokeAccessUrlList()
        {
            return UsefulLink.Single("https://myapps.microsoft.com/");
        }
    }
}
