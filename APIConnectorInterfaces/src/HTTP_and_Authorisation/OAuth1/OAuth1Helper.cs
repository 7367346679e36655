/*
 * Signs OAuth 1.0 requests with HMAC-SHA1 and builds the matching Authorization header and
 * HttpWebRequest objects. Each public BuildHeader or CreateRequest call seeds a dictionary with
 * its flow-specific oauth_ values. BuildHeaderInternal then adds consumer key, nonce, timestamp,
 * signature method and version, calls GenerateSignature over those plus any URL and form
 * parameters, and appends oauth_signature before the header is rendered. Nonce and timestamp come
 * from swappable providers, which the ForTest setters replace so signatures can be repeated.
 * BuildRequest is where every outgoing request gets its method, Accept value and Authorization
 * header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.OAuth1
{
    /// <summary>
    /// Uri.EscapeDataString throws ArgumentNullException on null, so every key and value passed
    /// through the signing and header code must be non-null.
    /// </summary>
    public class RFC3986Encoder
    {
        public string Encode(string value)
        {
            return Uri.EscapeDataString(value);
        }
    }

    public class DefaultTotalUnixSecondsProvider : ITotalUnixSecondsProvider
    {
        public int TotalUnixSeconds
        {
            get
            {
                var timespan = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The cast truncates fractional seconds, so the value is whole seconds since the
                // Unix epoch in UTC.
                return (int)timespan.TotalSeconds;
            }
        }
    }

    public class DefaultNonceProvider : INonceProvider
    {
        /// <summary>
        /// Length handed to the shared generator; each read of Nonce calls the generator again.
        /// </summary>
        private static readonly int _nonceLength = 32;

        public string Nonce
        {
            get
            {
                return Helpers.Security.GenerateNonce(_nonceLength);
            }
        }
    }

    public class TokenAndTokenSecret
    {
        public string Token { get; set; }
        public string TokenSecret { get; set; }
    }

    /// <summary>
    /// Result shape for an upgraded token; ExpiresInSeconds is nullable so a response without an
    /// expiry can be represented.
    /// </summary>
    public class UpgradedTokenAndTokenSecret
    {
        public string Token { get; set; }
        public string TokenSecret { get; set; }

        public int? ExpiresInSeconds { get; set; }

        public string ExtraInfoForUI { get; set; }
        public IDictionary<string, string> ExtraInfo { get; set; }
        public string user_id { get; set; }
    }

    public class OAuth1MetaData
    {
        public string ConsumerKey;
        public string RedirectURL;
    }

    public class OAuth1Helper
    {
        /// <summary>
        /// The nonce and time providers below are not readonly, so the test setters can swap them
        /// after construction.
        /// </summary>
        private readonly RFC3986Encoder _encoder = new RFC3986Encoder();
        private INonceProvider _nonceProvider = new DefaultNonceProvider();
        private ITotalUnixSecondsProvider _totalUnixSecondsProvider = new DefaultTotalUnixSecondsProvider();

        private string _consumerKey;
        private string _consumerSecret;

        private string Nonce => _nonceProvider.Nonce;

        public void SetNonceProviderForTest(INonceProvider nonceProvider)
        {
            this._nonceProvider = nonceProvider;
        }

        private int TotalSecondsSinceUnixEpoch => _totalUnixSecondsProvider.TotalUnixSeconds;

        public void SetTotalUnixSecondsProviderForTest(ITotalUnixSecondsProvider totalUnixSecondsProvider)
        {
            this._totalUnixSecondsProvider = totalUnixSecondsProvider;
        }

        public OAuth1Helper(string consumerKey, string consumerSecret)
        {
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
        }

        /// <summary>
        /// Request-token step: only oauth_callback is flow-specific and no token secret exists yet,
        /// so the default empty secret leaves the HMAC key ending in a bare '&amp;'.
        /// </summary>
        public string BuildHeader(string httpMethod, string uri, string redirectUri)
        {
            var oAuthParameters = new Dictionary<string, string>();

            oAuthParameters.Add("oauth_callback", redirectUri);

            return BuildHeaderInternal(oAuthParameters, new Dictionary<string, string>(), new Dictionary<string, string>(), httpMethod, uri);
        }

        /// <summary>
        /// Signs a call made with an already issued token; tokenSecret becomes the second half of
        /// the HMAC key.
        /// </summary>
        public string BuildHeader(string httpMethod, string uri, string token, string tokenSecret)
        {
            var oAuthParameters = new Dictionary<string, string>();

            oAuthParameters.Add("oauth_token", token);

            return BuildHeaderInternal(oAuthParameters, new Dictionary<string, string>(), new Dictionary<string, string>(),
                                        httpMethod, uri, tokenSecret);
        }

        /// <summary>
        /// Access-token step: sends the verifier alongside the request token.
        /// </summary>
        public string BuildHeader(string httpMethod, string uri, string token, string tokenSecret, string verifier)
        {
            var oAuthParameters = new Dictionary<string, string>();

            oAuthParameters.Add("oauth_token", token);
            oAuthParameters.Add("oauth_verifier", verifier);

            return BuildHeaderInternal(oAuthParameters, new Dictionary<string, string>(), new Dictionary<string, string>(),
                                        httpMethod, uri, tokenSecret);
        }

        /// <summary>
        /// Adds the standard oauth_ entries and finally oauth_signature to the caller's dictionary,
        /// so the same dictionary cannot be passed twice: Add throws on the repeated keys. The
        /// signature is computed before oauth_signature is added, which keeps it out of its own
        /// input.
        /// </summary>
        private string BuildHeaderInternal(
            IDictionary<string, string> oAuthParameters,
            IDictionary<string, string> uriParameters,
            IDictionary<string, string> postParameters,
            string httpMethod,
            string uri,
            string tokenSecret = "")
        {
            oAuthParameters.Add("oauth_consumer_key", _consumerKey);
            oAuthParameters.Add("oauth_nonce", Nonce);
            oAuthParameters.Add("oauth_signature_method", "HMAC-SHA1");
            oAuthParameters.Add("oauth_timestamp", TotalSecondsSinceUnixEpoch.ToString());
            oAuthParameters.Add("oauth_version", "1.0");

            string signature = GenerateSignature(httpMethod, uri, oAuthParameters, uriParameters, postParameters, _consumerSecret, tokenSecret);

            oAuthParameters.Add("oauth_signature", signature);

            return SortParametersAndBuildHeader(oAuthParameters);
        }

        /// <summary>
        /// Renders e.g. OAuth oauth_consumer_key="k", oauth_nonce="n", ... with keys in sorted
        /// order and both keys and values percent-encoded.
        /// </summary>
        private string SortParametersAndBuildHeader(IDictionary<string, string> oAuthParameters)
        {
            var sortedDictionary = new SortedDictionary<string, string>();

            foreach (var key in oAuthParameters.Keys)
            {
                sortedDictionary.Add(key, oAuthParameters[key]);
            }

            return "OAuth " + string.Join(", ", sortedDictionary.Select(a => _encoder.Encode(a.Key) + "=\"" + _encoder.Encode(a.Value) + "\""));
        }

        /// <summary>
        /// Builds the base string METHOD&amp;encoded-path&amp;encoded-parameters and signs it with
        /// HMAC-SHA1 keyed by encoded consumer secret &amp; encoded token secret, returning the
        /// Base64 digest.
        /// </summary>
        public string GenerateSignature(
            string httpMethod,
            string url,
            IDictionary<string, string> oAuthParameters,
            IDictionary<string, string> uriParameters,
            IDictionary<string, string> postParameters,
            string consumerSecret,
            string tokenSecret)
        {
            var uri = new Uri(url);
            string uriPath = uri.GetLeftPart(UriPartial.Path);

            // Ordinal ordering over already encoded names gives byte order; a name present in more
            // than one of the three dictionaries makes Add throw ArgumentException.
            var sortedDictionary = new SortedDictionary<string, string>(StringComparer.Ordinal);

            foreach (var key in oAuthParameters.Keys)
            {
                sortedDictionary.Add(_encoder.Encode(key), _encoder.Encode(oAuthParameters[key]));
            }

            foreach (var key in uriParameters.Keys)
            {
                sortedDictionary.Add(_encoder.Encode(key), _encoder.Encode(uriParameters[key]));
            }

            foreach (var key in postParameters.Keys)
            {
                sortedDictionary.Add(_encoder.Encode(key), _encoder.Encode(postParameters[key]));
            }

            // The joined pairs are encoded again as a whole below, so '=' and '&' inside become
            // %3D and %26 in the base string.
            string sortedParametersString = string.Join("&", sortedDictionary.Select(a => a.Key + "=" + a.Value));

            string base_string = httpMethod.ToUpper()
                + "&" + _encoder.Encode(uriPath)
                + "&" + _encoder.Encode(sortedParametersString);

            // E.g. consumer secret cs with an empty token secret gives the key cs&.
            string key_string = _encoder.Encode(consumerSecret) + "&" + _encoder.Encode(tokenSecret);

            Encoding encoding = Encoding.ASCII;
            using (HMACSHA1 hmacsha1 = new HMACSHA1(encoding.GetBytes(key_string)))
            {
                return Convert.ToBase64String(hmacsha1.ComputeHash(encoding.GetBytes(base_string)));
            }
        }

        /// <summary>
        /// JSON variant: only URL parameters are signed, never the JSON body. A body is written
        /// only for POST with a non-empty payload; otherwise the request is returned with no body
        /// written.
        /// </summary>
        public HttpWebRequest CreateRequest(string httpMethod, string uri, IDictionary<string, string> urlParameters, string jsonPayload, string token, string tokenSecret)
        {
            var oAuthParameters = new Dictionary<string, string>();
            oAuthParameters.Add("oauth_token", token);

            string authHeader = BuildHeaderInternal(
                oAuthParameters,
                urlParameters,
                new Dictionary<string, string>(),
                httpMethod,
                uri,
                tokenSecret);

            // The signature used the bare uri plus urlParameters, while the request targets the
            // uri with those parameters appended as a query string.
            var request = BuildRequest(BuildUri(uri, urlParameters), httpMethod, authHeader);

            if (httpMethod.ToUpper().Equals("POST") && !string.IsNullOrEmpty(jsonPayload))
            {
                request.ContentType = "application/json";

                // Writing the POST body
                using (Stream body = request.GetRequestStream())
                {
                    var postContent = System.Text.Encoding.UTF8.GetBytes(jsonPayload);
                    body.Write(postContent, 0, postContent.Length);
                }
            }

            return request;
        }

        /// <summary>
        /// Form POST: body parameters are signed and also written to the body. The body and the
        /// signature both percent-encode the pairs, so the sent values match the signed ones.
        /// </summary>
        public HttpWebRequest CreateRequest(string httpMethod, string uri, IDictionary<string, string> urlParameters, IDictionary<string, string> postParameters, string token, string tokenSecret)
        {
            // postParameters are signed whatever the method but written to the body only for POST;
            // a POST with no pairs still sends an empty form body.
            var oAuthParameters = new Dictionary<string, string>();
            oAuthParameters.Add("oauth_token", token);

            string authHeader = BuildHeaderInternal(
                oAuthParameters,
                urlParameters,
                postParameters,
                httpMethod,
                uri,
                tokenSecret);

            var request = BuildRequest(BuildUri(uri, urlParameters), httpMethod, authHeader);

            if (httpMethod.ToUpper().Equals("POST"))
            {
                request.ContentType = "application/x-www-form-urlencoded";

                string parameters = "";

                if (postParameters.Keys.Any())
                {
                    parameters = string.Join("&", postParameters.Select(a => _encoder.Encode(a.Key) + "=" + _encoder.Encode(a.Value)));
                }

                // Writing the POST body
                byte[] postContent = Encoding.UTF8.GetBytes(parameters);
                using (Stream body = request.GetRequestStream())
                {
                    body.Write(postContent, 0, postContent.Length);
                }
            }

            return request;
        }

        private string BuildUri(string uri, IDictionary<string, string> urlParameters)
        {
            string urlEncodedParameters = string.Join("&", urlParameters.Select(a => a.Key + "=" + _encoder.Encode(a.Value)));

            if (!string.IsNullOrEmpty(urlEncodedParameters))
            {
                return uri + "?" + urlEncodedParameters;
            }
            else
            {
                return uri;
            }
        }

        /// <summary>
        /// Bodyless send: ContentLength 0 declares an empty body, and GetResponse blocks until a
        /// response arrives, throwing WebException for error status codes.
        /// </summary>
        public static HttpWebResponse SendRequest(string uri, string httpMethod, string authorizationHeader)
        {
            var request = BuildRequest(uri, httpMethod, authorizationHeader);

            request.ContentLength = 0;
            return (HttpWebResponse)request.GetResponse();
        }

        /// <summary>
        /// parameters is written verbatim as UTF-8, so the caller supplies an already form-encoded
        /// string.
        /// </summary>
        public static HttpWebResponse SendRequest(string uri, string httpMethod, string authorizationHeader, string parameters)
        {
            var request = BuildRequest(uri, httpMethod, authorizationHeader);

            request.ContentType = "application/x-www-form-urlencoded";

            // Writing the POST body
            byte[] postContent = Encoding.UTF8.GetBytes(parameters);
            using (Stream body = request.GetRequestStream())
            {
                body.Write(postContent, 0, postContent.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }

        private static HttpWebRequest BuildRequest(string uri, string httpMethod, string authorizationHeader)
        {
            var request = Helpers.Web.CreateWebRequestWithProxyAndOtherDefaults(uri, 180000);
            request.Method = httpMethod;
            request.Accept = "*/*";

            request.Headers.Add("Authorization", authorizationHeader);
            return request;
        }
    }
}
