using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using APIConnectorInterfaces.Helpers;

namespace AmazonS3Connector.Helpers
{
    /// <summary>
    /// Builds the S3 REST URIs the connector asks for (virtual-hosted style: the bucket in the host name,
    /// the object key as the path) and signs requests with AWS Signature Version 4 (service "s3",
    /// headers host, x-amz-content-sha256, x-amz-date and any extra ones).
    /// </summary>
    public static class AmazonRequestHelper
    {
        /// <summary>
        /// Hex SHA-256 of an empty body, the payload hash of requests without one.
        /// </summary>
        private const string EmptyBodySha256 = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";

        /// <summary>
        /// The service root without a bucket (ListBuckets and the service-wide check); with a bucket
        /// and an object key, the object; with a bucket alone, the bucket, with the listing query
        /// parameters that are given (list-type, max-keys, prefix, continuation-token).
        /// </summary>
        public static string BuildUri(string region, string bucket, string tableName, string objectKey, string prefix, string contToken, int? maxKeys, int? listType)
        {
            if (string.IsNullOrEmpty(bucket))
                return ServiceRoot(region);
            if (!string.IsNullOrEmpty(objectKey))
                return BucketRoot(region, bucket) + EncodeKey(objectKey);

            var query = new List<string>();
            if (listType.HasValue) query.Add("list-type=" + listType.Value);
            if (maxKeys.HasValue) query.Add("max-keys=" + maxKeys.Value);
            if (!string.IsNullOrEmpty(prefix)) query.Add("prefix=" + Encode(prefix));
            if (!string.IsNullOrEmpty(contToken)) query.Add("continuation-token=" + Encode(contToken));
            return BucketRoot(region, bucket) + (query.Count > 0 ? "?" + string.Join("&", query) : "");
        }

        /// <summary>
        /// A ListObjectsV2 URI that groups keys by the delimiter (one directory level).
        /// </summary>
        public static string BuildListUri(string region, string bucket, string prefix, string delimiter, string token, int maxKeys)
        {
            var uri = BucketRoot(region, bucket) + "?list-type=2&delimiter=" + Encode(delimiter) + "&max-keys=" + maxKeys;
            if (!string.IsNullOrEmpty(prefix)) uri += "&prefix=" + Encode(prefix);
            if (!string.IsNullOrEmpty(token)) uri += "&continuation-token=" + Encode(token);
            return uri;
        }

        /// <summary>
        /// The object's URI with a multipart-upload query, e.g. "uploads" or "partNumber=1&amp;uploadId=X".
        /// </summary>
        public static string BuildUploadUri(string region, string bucket, string key, string query)
        {
            return BucketRoot(region, bucket) + EncodeKey(key) + "?" + query;
        }

        public static string BuildInProgressUploadsUri(string region, string bucket)
        {
            return BucketRoot(region, bucket) + "?uploads";
        }

        public static HttpWebRequest BuildRequest(string region, string accessKey, string secretKey, string uri, string method)
        {
            return BuildRequest(region, accessKey, secretKey, uri, method, null, null);
        }

        public static HttpWebRequest BuildRequest(string region, string accessKey, string secretKey, string uri, string method, IDictionary<string, string> headers)
        {
            return BuildRequest(region, accessKey, secretKey, uri, method, null, headers);
        }

        public static HttpWebRequest BuildRequest(string region, string accessKey, string secretKey, string uri, string method, string bodySha256, IDictionary<string, string> headers)
        {
            return BuildRequest(region, accessKey, secretKey, uri, method, bodySha256, headers, DateTime.UtcNow);
        }

        /// <summary>
        /// A request for the URI signed at the given UTC time. bodySha256 is the hex SHA-256 of the body
        /// that the caller writes (null: no body).
        /// </summary>
        public static HttpWebRequest BuildRequest(string region, string accessKey, string secretKey, string uri, string method, string bodySha256, IDictionary<string, string> headers, DateTime requestTimeUtc)
        {
            var request = Web.CreateWebRequestWithProxyAndOtherDefaults(uri);
            request.Method = method;

            var amzDate = requestTimeUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            var date = requestTimeUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var payloadHash = bodySha256 ?? EmptyBodySha256;

            // Lower-case names, sorted; later values of the same name replace earlier ones.
            var signed = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["host"] = request.RequestUri.IsDefaultPort ? request.RequestUri.Host : request.RequestUri.Host + ":" + request.RequestUri.Port,
                ["x-amz-content-sha256"] = payloadHash,
                ["x-amz-date"] = amzDate
            };
            if (headers != null)
                foreach (var h in headers)
                    signed[h.Key.ToLowerInvariant()] = h.Value.Trim();

            var canonicalHeaders = string.Concat(signed.Select(h => h.Key + ":" + h.Value + "\n"));
            var signedHeaders = string.Join(";", signed.Keys);
            var canonicalRequest = method + "\n"
                                   + CanonicalPath(request.RequestUri) + "\n"
                                   + CanonicalQuery(request.RequestUri) + "\n"
                                   + canonicalHeaders + "\n"
                                   + signedHeaders + "\n"
                                   + payloadHash;

            var scope = date + "/" + region + "/s3/aws4_request";
            var stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + Hex(Sha256(Encoding.UTF8.GetBytes(canonicalRequest)));

            var signingKey = Hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), date);
            signingKey = Hmac(signingKey, region);
            signingKey = Hmac(signingKey, "s3");
            signingKey = Hmac(signingKey, "aws4_request");
            var signature = Hex(Hmac(signingKey, stringToSign));

            foreach (var h in signed.Where(h => h.Key != "host"))
                request.Headers[h.Key] = h.Value;
            request.Headers["Authorization"] = "AWS4-HMAC-SHA256 Credential=" + accessKey + "/" + scope
                                               + ",SignedHeaders=" + signedHeaders + ",Signature=" + signature;
            return request;
        }

        private static string ServiceRoot(string region)
        {
            return IsGlobalRegion(region) ? "https://s3.amazonaws.com/" : $"https://s3.{region}.amazonaws.com/";
        }

        private static string BucketRoot(string region, string bucket)
        {
            return IsGlobalRegion(region) ? $"https://{bucket}.s3.amazonaws.com/" : $"https://{bucket}.s3.{region}.amazonaws.com/";
        }

        private static bool IsGlobalRegion(string region) => string.IsNullOrEmpty(region) || region == "us-east-1";

        /// <summary>
        /// Each segment of the key encoded, the '/' between them kept.
        /// </summary>
        private static string EncodeKey(string key)
        {
            return string.Join("/", key.Split('/').Select(Encode));
        }

        /// <summary>
        /// RFC 3986 encoding as SigV4 wants it: everything but A-Z a-z 0-9 - _ . ~ as %XX (upper case).
        /// </summary>
        private static string Encode(string value)
        {
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(value ?? ""))
            {
                var c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        private static string CanonicalPath(Uri uri)
        {
            var path = uri.AbsolutePath;
            return string.IsNullOrEmpty(path) ? "/" : string.Join("/", path.Split('/').Select(s => Encode(Uri.UnescapeDataString(s))));
        }

        /// <summary>
        /// Name=value pairs sorted by name (then value), both encoded; a name without value gets "=".
        /// </summary>
        private static string CanonicalQuery(Uri uri)
        {
            var query = uri.Query.TrimStart('?');
            if (query.Length == 0)
                return "";
            return string.Join("&", query.Split('&')
                .Select(p =>
                {
                    var eq = p.IndexOf('=');
                    var name = Uri.UnescapeDataString(eq < 0 ? p : p.Substring(0, eq));
                    var value = eq < 0 ? "" : Uri.UnescapeDataString(p.Substring(eq + 1));
                    return new KeyValuePair<string, string>(Encode(name), Encode(value));
                })
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }

        private static byte[] Hmac(byte[] key, string data)
        {
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }
}
