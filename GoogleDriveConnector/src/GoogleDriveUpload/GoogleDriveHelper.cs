/*
 * Uploads a file to Google Drive through the resumable upload protocol, either creating a new file
 * in a folder or replacing the content of an existing one. Initiate looks the name up in the
 * folder and opens an upload session, keeping the Location URI it returns. WriteByteRange then
 * gathers incoming buffers into a 10 MB Part and sends each full part as a chunk with a
 * Content-Range header, and Complete sends what remains as the final chunk. The chunk offset, the
 * held buffer and the part are state shared across these calls, so they run in that order, and
 * each initiation resets them. A handler on the OAuth helper adds headers and timeouts only to
 * requests tagged with this instance's state objects, and a retry strategy retries server errors
 * and timeouts with growing pauses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.GrpcSupport;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnector.Interfaces;

namespace GoogleDriveConnector.GoogleDriveUpload
{
    //https://developers.google.com/drive/api/v3/reference/files/update
    //https://developers.google.com/drive/api/v3/reference/files/create

    public class GoogleDriveUploadRetryStrategy : IRetryWebRequestStrategy
    {
        readonly ILogger _logger;
        /// <summary>
        /// Counts every ShouldRetry call on this instance, whatever the error, and is never reset,
        /// so one instance allows at most two retries in its lifetime.
        /// </summary>
        int retryAttempt = 0;

        public GoogleDriveUploadRetryStrategy(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Retries only 5xx statuses and timeouts. The third call returns false before looking at
        /// the error, so the waits are 500 ms after the first failure and 1000 ms after the second,
        /// and each wait blocks the calling thread.
        /// </summary>
        public bool ShouldRetry(TimeSpan timeSinceStartOfRequest, Exception ex)
        {
            retryAttempt++;
            if (retryAttempt >= 3)
                return false;

            var webEx = WebExceptionDetails.FindAndParseWebException(ex);
            if (webEx != null && webEx.StatusCode.HasValue && webEx.StatusCode.Value >= 500 && webEx.StatusCode.Value < 600)
            {
                var sleepInterval = retryAttempt * 500;
                _logger.Warn(this, $"Status code {webEx.StatusCode.Value} found on retry attempt {retryAttempt}. Will wait {sleepInterval} and request a retry.");
                Thread.Sleep(sleepInterval);
                return true;
            }
            else if (webEx?.WebException != null && webEx.WebException.Status == WebExceptionStatus.Timeout)
            {
                var sleepInterval = retryAttempt * 500;
                _logger.Warn(this, $"Timeout occurred on retry attempt {retryAttempt}. Will wait {sleepInterval} and request a retry.");
                Thread.Sleep(sleepInterval);
                return true;
            }
            return false;
        }
    }
    
    /// <summary>
    /// Runs one Drive resumable session at a time; the fields below describe the session in
    /// progress.
    /// </summary>
    public class GoogleDriveHelper : IGrpcUploadHandler
    {
        readonly IOAuth2WithRefreshTokenAPIHelper _oauthHelper;
        readonly string _refreshToken;
        readonly ILogger _logger;

        /// <summary>
        /// Session URI taken from the Location header of the initiation response; every chunk is
        /// sent to it.
        /// </summary>
        string _uploadLocation;
        eOperation _operation;
        readonly Part _part;
        
        /// <summary>
        /// Last buffer passed to WriteByteRange, held back one call so that the final buffer is
        /// still pending when Complete runs and can go out in the chunk marked final.
        /// </summary>
        byte[] _previousBytes;
        int _previousBytesRead;

        const string API_UPLOAD_ROOT = "https://www.googleapis.com/upload/drive/v3";

        /// <summary>
        /// Called at the start of both initiations so that an offset, part contents or held buffer
        /// from an earlier upload does not carry into the new session.
        /// </summary>
        void Reset()
        {
            _part.Reset();
            _rangeEnd = 0;
            _previousBytes = null;
            _previousBytesRead = 0;
        }

        public GoogleDriveHelper(string refreshToken, IOAuth2WithRefreshTokenAPIHelper oAuthHelper, ILogger logger)
        {
            int megabytes = 10;

            // 10 * 1024 * 1024 = 10485760 bytes, which is 40 units of 256 KiB and so passes
            // CheckChunkSize.
            int chunkSize = megabytes * 1024 * 1024;
            CheckChunkSize(chunkSize);
            _part = new Part(chunkSize);

            _oauthHelper = oAuthHelper;
            _refreshToken = refreshToken;
            _logger = logger;

            // Every request made through the OAuth helper raises this event, so the handler tests
            // each request's state object for this instance before changing anything.
            _oauthHelper.ConfigureRequest += _oauthHelper_ConfigureRequest;
            // Installs a factory rather than a single strategy object, because each strategy keeps
            // its own attempt count.
            oAuthHelper.UnderlyingHttpHelper.SetRetryStrategy(() => new GoogleDriveUploadRetryStrategy(logger));
        }

        /// <summary>
        /// Chunk size must be a multiple of 262144 bytes: 10485760 / 262144 = 40 passes, while
        /// 1000000 leaves a remainder and throws.
        /// </summary>
        void CheckChunkSize(int chunkSize)
        {
            if (chunkSize % (256 * 1024) != 0)
            {
                throw new Exception($"Chunk size must be divisible by 256 * 1024 but was {chunkSize}");
            }
        }

        /// <summary>
        /// Requests whose state is not a GetFileState or UploadState owned by this instance pass
        /// through unchanged. A GetFileState only sets the timeout; an UploadState sets the body
        /// type, the Content-Range on chunk sends and, on initiation, the X-Upload-Content-Type
        /// naming the file's content type.
        /// </summary>
        void _oauthHelper_ConfigureRequest(object sender, HttpHelperBeforeRequestEventArgs e)
        {
            if (e.State is GetFileState getFileState && getFileState.Uploader == this)
            {
                e.WebRequest.Timeout = getFileState.TimeoutMs;
                return;
            }
            if (!(e.State is UploadState uploadState) || uploadState.Uploader != this)
                return;

            if(!string.IsNullOrEmpty(uploadState.ContentType))
                e.WebRequest.ContentType = uploadState.ContentType;

            if (uploadState.ContentRange != null)
            {
                _logger.Trace(this, "Setting Content-Range to " + uploadState.ContentRange);
                e.WebRequest.Headers.Add("Content-Range", uploadState.ContentRange);
                // A chunk's 308 is no redirect; followed, Mono fails it without the response.
                e.WebRequest.AllowAutoRedirect = false;
            }

            if(!string.IsNullOrEmpty(uploadState.XContentType))
                e.WebRequest.Headers.Add("X-Upload-Content-Type", uploadState.XContentType);
        }

        /// <summary>
        /// Requests only checksum, name, MIME type and size, so the other GoogleDriveItem fields,
        /// id included, stay at their defaults.
        /// </summary>
        public GoogleDriveItem GetFileMetaData(string fileId)
        {
            var getResponse = _oauthHelper.MakeRequestWithRefreshToken(eHTTPMethod.GET, $"https://www.googleapis.com/drive/v3/files/{fileId}?supportsAllDrives=true&fields=md5Checksum,name,mimeType,size", _refreshToken, TrackingInfo.Operation("GetFileMetaData"));

            var json = getResponse.ReadString();
            var fileData = Json.FromJson<GoogleDriveItem>(json);
            return fileData;
        }

        public string GetFileId(string folderOrDriveId, string fileName)
        {
            // Backslashes are escaped before quotes for the Drive query literal; in the other
            // order the backslash added before each quote would itself be doubled. For example
            // O'Neil becomes O\'Neil.
            var escapedFileName = fileName.Replace("\\", "\\\\").Replace("'", "\\'");
            var query = new APIQuery("https://www.googleapis.com/drive/v3/files");
            var q = "'" + folderOrDriveId + "' in parents and trashed=false and name='" + escapedFileName + "'";
            query.SetQueryParam("q", q);
            query.SetQueryParam("supportsAllDrives", "true");
            query.SetQueryParam("includeItemsFromAllDrives", "true");
            
            // The GetFileState makes the handler give this lookup a 5000 ms timeout.
            var getResponse = _oauthHelper.MakeRequestWithRefreshToken(eHTTPMethod.GET, query.GetUrl(), _refreshToken, null, new GetFileState(this, 5000), TrackingInfo.Operation("FindFile"));

            var json = getResponse.ReadString();
            var fileList = Json.FromJson<GoogleDriveList>(json);
            var files = fileList.Files;
            // No match returns null, which Initiate reads as a new upload; more than one match
            // throws because the file to overwrite would be ambiguous.
            if (files.Count == 0)
                return null;
            if (files.Count == 1)
                return files.Single().id;
            throw new Exception($"There were {files.Count} files found in folder/drive id {folderOrDriveId} named {fileName}. This connector currently only supports a single file in folder with same name.");
        }

        /// <summary>
        /// Name is left out when empty and parents when folderId is null, so the overwrite call,
        /// passing nulls, sends only description. Example: ("a.txt", "F1", "") gives name a.txt,
        /// parents ["F1"] and an empty description.
        /// </summary>
        string GetInitiateJsonMetadata(string fileName, string folderId, string description)
        {
            var meta = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(fileName))
                meta["name"] = fileName;
            if (folderId != null)
                meta["parents"] = new string[] {folderId};

            meta["description"] = description;

            var metadata = Json.ToJson(meta, false);
            return metadata;
        }

        /// <summary>
        /// Find a file first and then decide on new or overwrite operation.
        /// </summary>
        public eOperation Initiate(string fileName, string folderId)
        {
            // Either branch returns _operation, which the chosen initiation has just set.
            var fileId = GetFileId(folderId, fileName);
            if (!string.IsNullOrEmpty(fileId))
            {
                InitiateChunkedOverwrite(fileId);
                return _operation;
            }
            InitiateChunkedUpload(fileName, folderId);
            return _operation;
        }

        /// <summary>
        /// POSTs the metadata to open a create session; the state gives the JSON body type and
        /// announces octet-stream content, with no Content-Range.
        /// </summary>
        public void InitiateChunkedUpload(string fileName, string folderId)
        {
            Reset();
            _operation = eOperation.Upload;

            var description = "";
            // All chunk requests are sent to this session URI, so it must be captured before any
            // WriteByteRange call. The response is disposed at once: only its header is read, and
            // an open response keeps its connection from the next request.
            using (var initiateResponse = _oauthHelper.MakeRequestWithRefreshToken(eHTTPMethod.POST, $"{API_UPLOAD_ROOT}/files?uploadType=resumable&supportsAllDrives=true", _refreshToken, GetInitiateJsonMetadata(fileName, folderId, description),
                new UploadState(this, "application/json; charset=UTF-8", "application/octet-stream", null), TrackingInfo.Operation("Initiate", ExtraInfo.Create(_operation.ToString()))))
                _uploadLocation = initiateResponse.ResponseHeader("Location");
            _logger.Info(this, $"Initiated for {_operation}");
        }

        /// <summary>
        /// Works like InitiateChunkedUpload but PATCHes the existing file id, sending no name or
        /// parents, so those are not changed by this request.
        /// </summary>
        public void InitiateChunkedOverwrite(string fileId)
        {
            Reset();
            _operation = eOperation.Overwrite;

            var description = "";
            using (var initiateResponse = _oauthHelper.MakeRequestWithRefreshToken(eHTTPMethod.PATCH, $"{API_UPLOAD_ROOT}/files/{fileId}?uploadType=resumable&supportsAllDrives=true", _refreshToken, GetInitiateJsonMetadata(null, null, description), 
                new UploadState(this, "application/json; charset=UTF-8", "application/octet-stream", null), TrackingInfo.Operation("Initiate", ExtraInfo.Create(_operation.ToString()))))
                _uploadLocation = initiateResponse.ResponseHeader("Location");
            _logger.Info(this, $"Initiated for {_operation}");
        }

        /// <summary>
        /// Bytes sent so far in this session, which is also the offset of the next chunk's first
        /// byte.
        /// </summary>
        long _rangeEnd = 0;
        /// <summary>
        /// Each call first copies the previous call's buffer into the part and sends the part as a
        /// non-final chunk once it is full, then holds the new buffer. The array is kept by
        /// reference until the next call, so the caller must not refill it;
        /// WriteStreamToGrpcHandler passes a fresh copy each time.
        /// </summary>
        public void WriteByteRange(byte[] byteBuffer, int bytesRead)
        {
            if (_previousBytes != null)
            {
                _part.CopyIn(_previousBytes, _previousBytesRead);
                if (_part.IsFull)
                {
                    WriteDataToDrive(_part.Bytes, false);
                    _part.Reset();
                }
            }

            _previousBytes = byteBuffer;
            _previousBytesRead = bytesRead;
        }

        /// <summary>
        /// Copies in the held buffer, then sends the final chunk carrying the total size. If the
        /// part reports leftovers, the full part goes as an ordinary chunk first and what
        /// Part.Bytes holds after Reset goes as the final chunk.
        /// </summary>
        public string CompleteAndReturnFileId()
        {
            _part.CopyIn(_previousBytes, _previousBytesRead);
            if (_part.HasLeftOvers)
            {
                WriteDataToDrive(_part.Bytes, false);
                _part.Reset();
                return WriteDataToDrive(_part.Bytes, true);
            }

            return WriteDataToDrive(_part.Bytes, true);
        }

        /// <summary>
        /// Writes a chunk of bytes to drive either by overwriting or appending to existing file.
        /// The API is identical in both cases but allows you to include optional metadata and set to overwrite a file.
        /// The HTTP method is different however, POST or PATCH.
        /// </summary>
        string WriteDataToDrive(byte[] bytes, bool isFinal)
        {
            // The chunk verb follows the operation chosen at initiation.
            var method = _operation == eOperation.Upload ? eHTTPMethod.POST : eHTTPMethod.PATCH;
            //For final we could instead say "bytes 0-{length - 1}/length"
            var rangeEnd = this._rangeEnd += bytes.Length;
            // The field is advanced first and the start derived from the new end. Example: after
            // one 10485760-byte chunk, a final 1000-byte chunk gives bytes
            // 10485760-10486759/10486760; a non-final chunk puts * as the total because the size
            // is not yet known.
            var rangeStart = rangeEnd - bytes.Length;
            var endStr = isFinal ? _rangeEnd.ToString() : "*";
            var contentRange = $"bytes {rangeStart}-{rangeEnd-1}/{endStr}";
            _logger.Trace(this, "Sending " + contentRange);
            // A non-final chunk is answered with 308. Chunk requests do not follow redirects (see
            // ConfigureRequest), so the 308 comes back here as the response with its Range header.
            var sendResponse = _oauthHelper.MakeRequestWithRefreshToken(method, _uploadLocation, _refreshToken, bytes, new UploadState(this, "application/octet-stream", null, contentRange), new HttpCallConfig(false), TrackingInfo.Operation("Upload"));
            // Any status other than 308 is taken as the end of the upload, and the response body
            // is parsed for the file id.
            if ((int)sendResponse.StatusCode != 308)
            {
                _logger.Info(this, $"{_operation} complete.");
                var json = sendResponse.ReadString();
                var fileResponse = Json.FromJson<GoogleDriveItem>(json);
                return fileResponse.id;
            }
            using (sendResponse)
            {
                // A 308 from a resumable upload means the chunk was accepted and more data is expected.
                var range = sendResponse.ResponseHeader("Range");
                _logger.Trace(this, "Range header returned: " + range);

                // The header has the form bytes=0-10485759; the part after the dash is the last
                // byte Drive holds, and it must equal the last byte sent, otherwise the upload
                // stops instead of resending.
                var split = range.Split('-');
                var lastByteReceived = long.Parse(split[1]);
                var expectedLastByteReceived = _rangeEnd - 1;
                if (lastByteReceived != expectedLastByteReceived)
                    throw new Exception($"Range header in response was {range} but last byte sent was {expectedLastByteReceived}. Connector does not currently handle resending missed data.");

                // Null marks a chunk that did not finish the upload.
                return null;
            }
        }

        /// <summary>
        /// Always returns true.
        /// </summary>
        public bool WriteByteRange(byte[] buffer)
        {
            WriteByteRange(buffer, buffer.Length);
            return true;
        }

        /// <summary>
        /// Discards the file id that the final chunk returns.
        /// </summary>
        public void Complete()
        {
            CompleteAndReturnFileId();
        }

        /// <summary>
        /// Passed as request state so ConfigureRequest can tell that a request belongs to this
        /// uploader and which headers it needs.
        /// </summary>
        internal class UploadState
        {
            public readonly string ContentType;
            public readonly string XContentType;
            public readonly string ContentRange;
            public readonly GoogleDriveHelper Uploader;

            public UploadState(GoogleDriveHelper uploader, string contentType, string xContentType, string contentRange)
            {
                Uploader = uploader;
                ContentType = contentType;
                XContentType = xContentType;
                ContentRange = contentRange;
            }
        }

        /// <summary>
        /// Marks a file lookup made by this uploader and carries its timeout in milliseconds.
        /// </summary>
        internal class GetFileState
        {
            public readonly GoogleDriveHelper Uploader;
            public readonly int TimeoutMs;

            public GetFileState(GoogleDriveHelper uploader, int timeoutMs)
            {
                Uploader = uploader;
                TimeoutMs = timeoutMs;
            }
        }

        /// <summary>
        /// Shape of the Drive file JSON; only fields the request asked for, or that Drive returns
        /// by default, are filled.
        /// </summary>
        public class GoogleDriveItem
        {
            public string kind;
            public string id;
            public string name;
            public long size; //This is provided as a string in JSON, but json deserialiser handles it anyway
            public string mimeType;
            public string md5Checksum;
        }

        internal class GoogleDriveList
        {
            public List<GoogleDriveItem> Files;
        }

        public enum eOperation
        {
            Upload, Overwrite
        }

        /// <summary>
        /// Reads one buffer ahead so the end of the stream is known before the last buffer is
        /// handed over, then calls Complete. Progress is reported each time at least 5 more MB have
        /// been read. The stream must support Length. If progress is cancelled the loop stops
        /// without calling Complete.
        /// </summary>
        public static void WriteStreamToGrpcHandler(System.IO.Stream stream, IGrpcUploadHandler grpcHandler, IProgress progress, int bufferSize = 65536)
        {
            var bytes = new byte[bufferSize];
            int bytesRead = 0;
            var nextBytes = new byte[bufferSize];

            long totalProcessed = 0;
            long lastMbToComplete = 0;

            int megabyte = 1024 * 1024;
            long totalMBsToProcess = stream.Length / megabyte;

            bytesRead = stream.Read(bytes, 0, bufferSize);

            while (!progress.Cancelled)
            {
                // A fresh array sized to the bytes read, because the handler keeps each buffer
                // until its next call while the read arrays are filled again.
                var sendBytes = new byte[bytesRead];
                Array.Copy(bytes, sendBytes, bytesRead);
                grpcHandler.WriteByteRange(sendBytes);
                var nextBytesRead = stream.Read(nextBytes, 0, bufferSize);
                totalProcessed += nextBytesRead;
                long totalMBsProcessed = totalProcessed / megabyte;

                if (totalMBsProcessed - lastMbToComplete >= 5)
                {
                    progress.Set((int)totalMBsToProcess, (int)totalMBsProcessed, "Processing...");
                    lastMbToComplete = totalMBsProcessed;
                }

                // A read of zero marks the end; an empty stream still sends one empty buffer
                // before Complete.
                if (nextBytesRead == 0)
                {
                    grpcHandler.Complete();
                    break;
                }

                bytesRead = nextBytesRead;
                // From here bytes and nextBytes name one array; the copy into sendBytes at the top
                // of the loop is taken before that array is read into again.
                bytes = nextBytes;
            }
        }
    }
}
