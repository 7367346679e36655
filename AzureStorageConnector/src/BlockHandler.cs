/*
 * Uploads data to an Azure block blob in pieces. WriteByteRange is called repeatedly with chunks
 * that are gathered in a 10 MB buffer, and each full buffer is sent as one block through a PUT
 * with comp=block. Complete must be called once at the end. It sends any partial buffer and then
 * commits every sent block, in order, with a PUT with comp=blocklist. The buffer, the block
 * counter and the list of sent block IDs are shared between these calls, so one instance serves
 * exactly one blob upload.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml;
using APIConnector;
using APIConnector.Interfaces;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.HTTP_and_Authorisation.OAuth2;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using State = AzureStorageConnector.AzureStorageConnector.State;

namespace AzureStorageConnector
{
    internal class BlockHandler
    {
        private readonly IOAuth2WithRefreshTokenAPIHelper _httpApi;
        private readonly string _refreshToken;
        private readonly string _blobPath;
        private readonly string _tableName;
        private readonly ILogger _logger;
        private readonly Part _block;

        /// <summary>
        /// Lets the first call pass even with zero bytes, so an empty source still counts as a
        /// started upload.
        /// </summary>
        private bool _firstTime = true;
        /// <summary>
        /// Block numbering starts at 1, and the counter also serves as the count checked against
        /// the block limit.
        /// </summary>
        private int _blockCounter = 1;
        /// <summary>
        /// Encoded IDs of the blocks that were sent successfully, in upload order; Complete commits
        /// them in this order, which fixes the order of the blob's content.
        /// </summary>
        private readonly List<string> _blockIds = new List<string>();

        public BlockHandler(IOAuth2WithRefreshTokenAPIHelper httpApi, string refreshToken, string apiPath, string tableName, ILogger logger)
        {
            _httpApi = httpApi;
            _refreshToken = refreshToken;
            _blobPath = apiPath;
            _tableName = tableName;
            _logger = logger;
            const int mb = 10;
            // The buffer is 10 * 1024 * 1024 = 10,485,760 bytes; it is flushed whenever it reports
            // full.
            _block = new Part(mb * 1024 * 1024);
            _logger.Trace(this, $"Created {nameof(BlockHandler)} size {mb}MB.");
        } 

        /// <summary>
        /// Returns false to signal the end of input on a zero-byte read after the first call;
        /// otherwise it copies the chunk in, sends the buffer once full and returns true.
        /// </summary>
        public bool WriteByteRange(byte[] chunkBuffer, int bytesReadCount)
        {
            if (!_firstTime && bytesReadCount == 0)
            {
                _logger.Trace(this, $"{nameof(WriteByteRange)} found {bytesReadCount} == 0, returning...");
                return false;
            }
            _block.CopyIn(chunkBuffer, bytesReadCount);
            if (_block.IsFull)
            {
                SendBlock(_block.Bytes, false);
                _block.Reset();
            }

            if (_firstTime)
                _firstTime = false;
            return true;
        }

        public void Complete()
        {
            _logger.Trace(this, "Complete for upload.");
            // The last, partial block is sent only if it holds bytes; after an empty upload the
            // block list is committed with no entries.
            if (_block.HasBytes)
            {
                SendBlock(_block.Bytes, true);
            }
            
            string url = _blobPath + "?comp=blocklist";
            var doc = Xml.CreateSafeXmlDocument();
            var root = doc.CreateNode(XmlNodeType.Element, "BlockList", "");
            doc.AppendChild(root);
            foreach (var id in _blockIds)
            {
                // Each block is listed as Uncommitted because every block sent by this class is
                // still uncommitted until this list is put.
                var node = doc.CreateNode(XmlNodeType.Element, "Uncommitted", "");
                node.InnerText = id;
                root.AppendChild(node);
            }
            
            var utf8 = Encoding.UTF8.GetBytes(doc.OuterXml);
            var state = new State
            {
                ContentLength = utf8.Length,
            };
            using (IHttpHelperBasicResponse response = _httpApi.MakeRequestWithRefreshToken(eHTTPMethod.PUT, url, _refreshToken, utf8, state, TrackingInfo.Table(_tableName, ExtraInfo.Create(nameof(Complete)))))
                if (response.StatusCode != HttpStatusCode.Created)
                    throw new APIConnectorException($"Failed to put blocklist. {nameof(HttpStatusCode)}={response.StatusCode}", this);
        }

        private void SendBlock(byte[] bytes, bool isComplete)
        {
            // A blob holds at most 50,000 blocks; since the counter starts at 1, blocks 1 to
            // 50,000 pass. At 10 MB each, this caps an upload at about 488 GB.
            if (_blockCounter > 50000)
                throw new APIConnectorException($"Ran out of blocks!", this);

            string suffix = isComplete ? " on complete" : "";
            _logger.Trace(this, $"About to send block={_blockCounter}{suffix} ({bytes.Length} bytes).");
            
            // Block IDs within a blob must all be the same length, so the counter is zero-padded
            // to six digits. For example, block 1 becomes "000001" and is base64-encoded as
            // "MDAwMDAx" before being URL-encoded into the query.
            string blockCounterStr = _blockCounter.ToString("d6");
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(blockCounterStr));
            string url = _blobPath + "?comp=block&blockid=" + Helpers.Web.UrlEncode(base64);
            var state = new State
            {
                BlobTypeHeader = "BlockBlob",
                ContentMd5Header = Security.GetMd5Hash(bytes),
                ContentLength = bytes.Length
            };
            // Each response is disposed, or its connection stays taken and later requests wait.
            using (IHttpHelperBasicResponse response = _httpApi.MakeRequestWithRefreshToken(eHTTPMethod.PUT, url, _refreshToken, bytes, state, TrackingInfo.Table(_tableName, ExtraInfo.Create(nameof(SendBlock), blockCounterStr))))
                if (response.StatusCode != HttpStatusCode.Created)
                    throw new APIConnectorException($"Failed to put block. {nameof(HttpStatusCode)}={response.StatusCode}", this);

            // The ID is recorded and the counter advanced only after a 201 response, because a
            // failed PUT throws before reaching this line.
            _blockIds.Add(base64);
            _logger.Trace(this, $"Completed send for block={_blockCounter}{suffix}.");
            _blockCounter++;
        }
    }
}
