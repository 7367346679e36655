/*
 * Streams data to Dropbox through an upload session. WriteByteRange passes caller chunks into a 10
 * MB request buffer, and SendRequest posts each full buffer. The first post starts the session and
 * records its id, and later posts append at the running byte offset. Complete sends any remaining
 * bytes, then finishes the session and commits it to the target path in overwrite mode. Callers
 * use WriteByteRange zero or more times, then Complete once; _sessionId and _totalBytesSent carry
 * the state between these calls.
 */
using APIConnector.Interfaces;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace DropboxConnector {
    internal class UploadSessionHandler {
        private readonly Part _request;
        private readonly IOAuth2APIHelper _httpApi;
        private readonly IDataHelper _dataHelper;
        private readonly string _accessToken;
        private readonly string _dropboxUploadPath;
        private readonly string _tableName;
        private readonly ILogger _logger;
        /// <summary>
        /// Lets the very first call through even with zero bytes; after that, a zero count means
        /// the input has ended.
        /// </summary>
        private bool _firstTime = true;
        private string _sessionId;
        /// <summary>
        /// Offset Dropbox expects for the next append or finish; after two full sends it is
        /// 20,971,520.
        /// </summary>
        private long _totalBytesSent;
        private int _requestNumber = 1;
        public UploadSessionHandler(IOAuth2APIHelper httpApi, IDataHelper dataHelper, string accessToken,
            string dropboxUploadPath, string tableName, ILogger logger) {
            var mb = 10;

            // Request capacity is 10 * 1024 * 1024 = 10,485,760 bytes.
            _request = new Part(mb * 1024 * 1024);
            _httpApi = httpApi;
            _dataHelper = dataHelper;
            _accessToken = accessToken;
            _dropboxUploadPath = dropboxUploadPath;
            _tableName = tableName;
            _logger = logger;
            _logger.Trace(this, $"Created {nameof(UploadSessionHandler)} size {mb}MB.");
        }

        public bool WriteByteRange(byte[] chunkBuffer, int bytesReadCount) {
            // Returning false tells the caller to stop feeding data and move on to Complete.
            if (!_firstTime && bytesReadCount == 0) {
                _logger.Trace(this, $"WriteByteRange found {bytesReadCount} == 0, returning...");
                return false;
            }

            _request.CopyIn(chunkBuffer, bytesReadCount);
            if (_request.IsFull) {
                // Sent as a non-final part; the reset lets the next chunk start a fresh request.
                SendRequest(_request.Bytes, false);
                _request.Reset();
            }

            if (_firstTime) {
                _firstTime = false;
            }

            return true;
        }

        public void Complete() {
            _logger.Trace(this, $"Complete for session id={_sessionId}.");
            // Sending even an empty buffer when no session exists yet ensures a session is
            // started, so the finish call below has an id.
            if (_request.HasBytes || string.IsNullOrEmpty(_sessionId))
                SendRequest(_request.Bytes, true);
            var stub = new {
                cursor = new {
                    session_id = _sessionId,
                    offset = _totalBytesSent
                },
                commit = new {
                    path = _dropboxUploadPath,
                    mode = "overwrite"
                }
            };
            var json = Json.ToJson(stub, true);

            // The finish request has an empty body; the cursor and commit details travel in the
            // Dropbox-API-Arg header.
            DropboxConnector.RequestJson(_httpApi, DropboxConnector.ContentApiRoot + "/2/files/upload_session/finish",
                _accessToken, new byte[0], new DropboxConnector.State {
                    SendOctetStream = true,
                    Header = "Dropbox-API-Arg: " + json
                }, _tableName);
        }

        private void SendRequest(byte[] bytes, bool isComplete) {
            var completeMessage = isComplete ? " on complete" : "";
            _logger.Trace(this, $"About to send request={_requestNumber}{completeMessage} ({bytes.Length} bytes).");
            // The first send both starts the session and uploads these bytes; the id is read from
            // the JSON response after converting it to XML.
            if (string.IsNullOrEmpty(_sessionId)) {
                var json = DropboxConnector.RequestJson(_httpApi,
                    DropboxConnector.ContentApiRoot + "/2/files/upload_session/start", _accessToken, bytes,
                    new DropboxConnector.State {
                        SendOctetStream = true
                    }, _tableName);

                var doc = _dataHelper.ConvertJsonToXml(json, null, "DATA");
                _sessionId = doc.SelectSingleNode("//DATA/session_id")?.InnerText;
                if (string.IsNullOrEmpty(_sessionId))
                    throw new APIConnectorException("Could not get session id!", this);
            } else {
                // The offset must equal the bytes already sent, or the append lands at the wrong
                // position.
                var stub = new {
                    cursor = new {
                        session_id = _sessionId,
                        offset = _totalBytesSent
                    }
                };
                var json = Json.ToJson(stub, true);

                DropboxConnector.RequestJson(_httpApi,
                    DropboxConnector.ContentApiRoot + "/2/files/upload_session/append_v2", _accessToken, bytes,
                    new DropboxConnector.State {
                        SendOctetStream = true,
                        Header = "Dropbox-API-Arg: " + json
                    }, _tableName);
            }

            // Counted after either branch, because the start request also uploads data.
            _totalBytesSent += bytes.Length;
            _requestNumber++;
        }
    }
}
