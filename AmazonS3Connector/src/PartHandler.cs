/*
 * Streams one object to S3 as a multipart upload. Initiate obtains an upload id, WriteByteRange
 * gathers caller chunks into a 10 MiB buffer and sends it as a part each time it fills, and
 * Complete sends what is left and posts the list of part numbers and ETags. Calls must come in
 * that order, since every later request uses the upload id that Initiate stores, and SendPart
 * advances the shared part counter and ETag dictionary. Each request goes through
 * RetryRequestHelper, which is given a lambda that builds and signs the request, plus tracking
 * info naming the step.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using APIConnector.Interfaces;
using AmazonS3Connector.Helpers;
using APIConnectorInterfaces;
using APIConnectorInterfaces.Exceptions;
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using TrackingInfo = APIConnectorInterfaces.Interfaces.Connector_Services.TrackingInfo;

namespace AmazonS3Connector
{
    // Basing code on info here:
    // https://docs.aws.amazon.com/AmazonS3/latest/dev/llJavaUploadFile.html

    // Initiate multipart upload -> https://docs.aws.amazon.com/AmazonS3/latest/API/mpUploadInitiate.html
    // Upload part -> https://docs.aws.amazon.com/AmazonS3/latest/API/mpUploadUploadPart.html
    // Complete multipart upload -> https://docs.aws.amazon.com/AmazonS3/latest/API/mpUploadComplete.html

    internal class PartHandler
    {
        private readonly Part _part;
        private readonly String _region;
        private readonly String _bucketName;
        private readonly String _objectKey;
        private readonly String _accessKey;
        private readonly String _secretKey;
        private readonly String _sseHeader;
        private readonly Action<DateTime, TrackingInfo> _trackApiCall;
        private readonly String _tableName;
        private readonly ILogger _logger;

        /// <summary>
        /// Set only by Initiate, and only when the response holds exactly one UploadId element;
        /// otherwise it stays null.
        /// </summary>
        private String _uploadId;
        /// <summary>
        /// Lets the very first WriteByteRange call go through even with zero bytes, so an empty
        /// source still produces one part; after that a zero count marks the end of input.
        /// </summary>
        private Boolean _firstTime = true;
        /// <summary>
        /// S3 part numbers start at 1; this counter is advanced only after a part's ETag is
        /// recorded and is capped at 10000 in SendPart.
        /// </summary>
        private Int32 _partNumber = 1;
        /// <summary>
        /// Filled by SendPart and read by Complete both to build the completion body and, through
        /// its count, to tell whether any part has been sent yet.
        /// </summary>
        private readonly Dictionary<Int32, String> _partNumbersAndETags = new Dictionary<Int32, String>();

        public PartHandler(String region, String bucketName, String objectKey, 
            String accessKey, String secretKey, 
            String sseHeader,
            String tableName, Action<DateTime, TrackingInfo> trackApiCall, ILogger logger)
        {
            // 10 × 1024 × 1024 = 10,485,760 bytes per part; together with the 10000-part cap in
            // SendPart, this bounds how large an upload can grow.
            var partSizeMb = 10;
            _part = new Part(partSizeMb * 1024 * 1024);
            _region = region;
            _bucketName = bucketName;
            _objectKey = objectKey;
            _accessKey = accessKey;
            _secretKey = secretKey;
            _sseHeader = sseHeader;
            _tableName = tableName;
            _trackApiCall = trackApiCall;
            _logger = logger;

            _logger.Trace(this, $"Created {nameof(PartHandler)} size {partSizeMb}MB.");
        }

        public void Initiate()
        {
            // Builds a POST to the object URI with the "uploads" query; the server-side encryption
            // header is added, trimmed, only when a non-blank value was supplied.
            var requestHelper = new RetryRequestHelper(() =>
            {
                var requestUriString = AmazonRequestHelper.BuildUploadUri(_region, _bucketName, _objectKey, "uploads");

                var headers = new Dictionary<string, string>();
                if (!String.IsNullOrWhiteSpace(_sseHeader))
                {
                    headers.Add("x-amz-server-side-encryption", _sseHeader.Trim());
                }

                var request = AmazonRequestHelper.BuildRequest(_region, _accessKey, _secretKey, requestUriString, "POST", headers);

                return request;
            }, _trackApiCall, _tableName, _logger);
            requestHelper.SetTrackingInfo(TrackingInfo.Table(_tableName, ExtraInfo.Create("Initiate")));

            using (var response = requestHelper.GetResponse())
            using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                var resultString = reader.ReadToEnd();

                var xmlDoc = Xml.CreateSafeXmlDocument();

                xmlDoc.LoadXml(resultString);

                var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                nsmgr.AddNamespace("x", xmlDoc.DocumentElement.NamespaceURI);

                // Anything other than exactly one UploadId node leaves _uploadId unset without
                // raising an error here.
                var uploadIdNodes = xmlDoc.SafeSelectNodes("//x:UploadId", nsmgr);
                if (uploadIdNodes != null && uploadIdNodes.Count == 1)
                {
                    var uploadId = uploadIdNodes[0].InnerText;
                    _uploadId = uploadId;

                    _logger.Trace(this, $"Initiated for upload id={_uploadId}.");
                }
            }
        }

        public bool WriteByteRange(byte[] chunkBuffer, int bytesReadCount)
        {
            // Returning false tells the caller that input is finished.
            if (!_firstTime && bytesReadCount == 0)
            {
                _logger.Trace(this, $"WriteByteRange found {bytesReadCount} == 0, returning...");
                return false;
            }

            _part.CopyIn(chunkBuffer, bytesReadCount);

            // A full buffer is sent as a non-final part and then reset, so the next chunk starts a
            // new part.
            if (_part.IsFull)
            {
                SendPart(_part.Bytes, false);

                _part.Reset();
            }

            if (_firstTime)
            {
                _firstTime = false;
            }

            return true;
        }

        public void Complete()
        {
            _logger.Trace(this, $"Complete for upload id={_uploadId}.");

            // Sends the leftover partial buffer as the last part. An empty remainder is skipped
            // unless no part has been sent yet.
            if (_part.HasBytes || _partNumbersAndETags.Count == 0)
            {
                SendPart(_part.Bytes, true);
            }

            var xmlDoc = BuildDoc(_partNumbersAndETags);

            var bytes = System.Text.Encoding.UTF8.GetBytes(xmlDoc.OuterXml);

            // The hash is taken once over the exact body bytes and used both as the content-SHA256
            // header and in the signature, so the bytes written below must be these same bytes.
            var bodyHashValue = Security.GetSha256Hash(bytes);

            var requestHelper = new RetryRequestHelper(() =>
            {
                var requestUriString = AmazonRequestHelper.BuildUploadUri(_region, _bucketName, _objectKey, $"uploadId={_uploadId}");

                var headers = new Dictionary<string, string> { { "X-Amz-Content-SHA256", bodyHashValue } };

                var request = AmazonRequestHelper.BuildRequest(_region, _accessKey, _secretKey, requestUriString, "POST", bodyHashValue, headers);

                // ContentLength must be set before the request stream is opened, or writing the
                // body fails.
                request.ContentLength = bytes.Length;

                using (var writer = request.GetRequestStream())
                {
                    writer.Write(bytes, 0, bytes.Length);
                    writer.Close();
                }

                return request;
            }, _trackApiCall, _tableName, _logger);
            requestHelper.SetTrackingInfo(TrackingInfo.Table(_tableName, ExtraInfo.Create("Complete")));

            using (var response = requestHelper.GetResponse())
            using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                String resultString = reader.ReadToEnd();

                // The body is checked for an Error element even when the status is OK, and any
                // failure becomes an exception carrying the summary.
                var multipartUploadResult = new MultipartUploadResult(response.StatusCode, resultString);

                if (multipartUploadResult.Successful)
                {
                    _logger.Trace(this, $"Completed upload id={_uploadId}.");
                }
                else
                {
                    throw new APIConnectorException($"Completion of upload id={_uploadId} was not successful. Error={multipartUploadResult.ErrorSummary}.", this);
                }
            }
        }

        private void SendPart(byte[] bytes, Boolean isComplete)
        {
            // S3 allows part numbers only up to 10000, so this throws before part 10001 would be
            // sent.
            if (_partNumber > 10000)
            {
                throw new APIConnectorException("Ran out of part numbers!", this);
            }

            var completeNotification = (isComplete ? " on complete" : "");
            _logger.Trace(this, $"About to send part={_partNumber}{completeNotification} ({bytes.Length} bytes).");

            // Both hashes are computed once per part: the MD5 lets the server check the body it
            // received, and the SHA-256 feeds the signed content header.
            var bodyHashValue = Security.GetSha256Hash(bytes);

            var md5HashValue = Security.GetMd5Hash(bytes);

            var requestHelper = new RetryRequestHelper(() =>
            {
                // The lambda reads _partNumber when it runs, and since the counter only moves
                // after the response, every attempt for this part uses the same number.
                var requestUriString = AmazonRequestHelper.BuildUploadUri(_region, _bucketName, _objectKey, $"partNumber={_partNumber}&uploadId={_uploadId}");

                var headers = new Dictionary<string, string> { { "X-Amz-Content-SHA256", bodyHashValue }, { "Content-MD5", md5HashValue } };

                var request = AmazonRequestHelper.BuildRequest(_region, _accessKey, _secretKey, requestUriString, "PUT", bodyHashValue, headers);

                request.ContentLength = bytes.Length;

                using (var writer = request.GetRequestStream())
                {
                    writer.Write(bytes, 0, bytes.Length);
                    writer.Close();
                }

                return request;
            }, _trackApiCall, _tableName, _logger);
            requestHelper.SetTrackingInfo(TrackingInfo.Table(_tableName, 
                ExtraInfo.Create("SendPart", _uploadId, _partNumber.ToString())));

            using (var response = requestHelper.GetResponse())
            {
                var responseHeaders = response.Headers.EXT_ToDictionary();

                // Indexing throws if the ETag header is absent, and then the part is neither
                // recorded nor counted.
                var etagValue = responseHeaders["ETag"];
                _partNumbersAndETags.Add(_partNumber, etagValue);

                _logger.Trace(this, $"Completed send for part={_partNumber}{completeNotification}.");
            }

            // Advancing only after a successful send keeps part numbers contiguous from 1.
            _partNumber += 1;
        }

        /// <summary>
        /// Builds a CompleteMultipartUpload root with no namespace holding one Part element per
        /// dictionary entry, each with its PartNumber and ETag; two sent parts give two Part
        /// children.
        /// </summary>
        private static XmlDocument BuildDoc(Dictionary<Int32, String> partNumbersAndETags)
        {
            var xmlDoc = Xml.CreateSafeXmlDocument();

            // Create root node...
            var rootNode = xmlDoc.CreateNode(XmlNodeType.Element, "CompleteMultipartUpload", "");
            xmlDoc.AppendChild(rootNode);

            foreach (var pair in partNumbersAndETags)
            {
                var partNode = xmlDoc.CreateNode(XmlNodeType.Element, "Part", "");
                rootNode.AppendChild(partNode);

                var partNumberNode = xmlDoc.CreateNode(XmlNodeType.Element, "PartNumber", "");
                partNumberNode.InnerText = pair.Key.ToString();
                partNode.AppendChild(partNumberNode);

                var eTagNode = xmlDoc.CreateNode(XmlNodeType.Element, "ETag", "");
                eTagNode.InnerText = pair.Value;
                partNode.AppendChild(eTagNode);
            }

            return xmlDoc;
        }
    }
}
