using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using System;
using System.Collections.Generic;
using System.Net;

namespace APIConnectorInterfaces.HTTP_and_Authorisation
{
    public enum eHTTPMethod
    {
        POST,
        GET,
        PUT,
        DELETE,
        FILE,
        PATCH,
        HEAD,
        // 052's spellings. An alias may print in place of its member, so the request's method is
        // taken from HttpHelper.Verb, not from ToString().
        DEFAULT_GET = GET,
        DEFAULT_POST = POST
    }

    /// <summary>
    /// HTTP client for connectors with pluggable retry behaviour.
    /// </summary>
    public interface IHttpHelper
    {
        /// <summary>
        /// Raised before each request so callers can adjust it.
        /// </summary>
        event EventHandler<HttpHelperBeforeRequestEventArgs> ConfigureRequest;

        string Get(string url);
        string Get(string url, System.Object state);

        string Post(string url, string postData);
        string Post(string url, string postData, System.Object state);

        /// <summary>
        /// The entity can be a string or a byte array; state is passed through to handlers.
        /// </summary>
        IHttpHelperBasicResponse MakeRequest(eHTTPMethod method, string url, object enclosedEntityStringOrByteArray = null, object state = null, HttpCallConfig callConfig = null);

        /// <summary>
        /// Takes a factory rather than an instance, so a strategy that counts attempts can be
        /// created fresh for each request.
        /// </summary>
        void SetRetryStrategy(Func<IRetryWebRequestStrategy> getStrategy);
        /// <summary>
        /// Retry wait times; null means the implementation chooses.
        /// </summary>
        void SetWaitRetryStrategy(int[] retryWaits = null);
    }

    /// <summary>
    /// Must be disposed to release the underlying WebResponse.
    /// </summary>
    public interface IHttpHelperBasicResponse : IDisposable
    {
        WebResponse Response { get; }

        // The bytes of the stream are only read
        // when ReadBytes() is called
        byte[] ReadBytes();

        // The string is only read
        // when ReadString() is called
        string ReadString(string encoding = null);

        IEnumerable<KeyValuePair<string, string>> ResponseHeaders { get; }

        string ResponseHeader(string key);

        // Cookies are set when either ReadBytes()
        // or ReadString() is called as the request
        // stream must be read before the cookies are parsed.
        CookieContainer CookieContainer { get; }

        HttpStatusCode StatusCode { get; }
    }
}
