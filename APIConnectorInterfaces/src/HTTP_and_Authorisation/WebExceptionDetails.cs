using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace APIConnectorInterfaces.HTTP_and_Authorisation
{
    /// <summary>
    /// Status, headers and body of the response behind a WebException. The body is read once per
    /// WebException and shared by every WebExceptionDetails made for it, since a response stream
    /// can be read only once.
    /// </summary>
    public class WebExceptionDetails
    {
        private const int MaxBodyInSummary = 4000;

        private static readonly ConditionalWeakTable<WebException, Snapshot> Snapshots = new ConditionalWeakTable<WebException, Snapshot>();

        private readonly Snapshot _snapshot;

        public WebException WebException { get; }

        /// <summary>
        /// Throws ArgumentException when ex holds no WebException.
        /// </summary>
        public WebExceptionDetails(Exception ex)
        {
            WebException = FindWebException(ex) ?? throw new ArgumentException("No WebException found in the exception or its inner exceptions.", nameof(ex));
            _snapshot = Snapshots.GetValue(WebException, w => new Snapshot(w.Response));
        }

        /// <summary>
        /// Details of the first WebException in ex or its inner exceptions; null when there is none.
        /// </summary>
        public static WebExceptionDetails FindAndParseWebException(Exception ex)
            => FindWebException(ex) == null ? null : new WebExceptionDetails(ex);

        private static WebException FindWebException(Exception ex)
        {
            for (int depth = 0; ex != null && depth < 50; depth++)
            {
                if (ex is WebException we)
                    return we;
                if (ex is AggregateException ae && ae.InnerExceptions.Count > 0)
                {
                    var found = ae.InnerExceptions.Select(FindWebException).FirstOrDefault(w => w != null);
                    if (found != null)
                        return found;
                }
                ex = ex.InnerException;
            }
            return null;
        }

        /// <summary>
        /// Null when there was no response, e.g. a timeout or a DNS failure.
        /// </summary>
        public int? StatusCode => _snapshot.StatusCode;

        public HttpStatusCode? HttpStatusCode => StatusCode.HasValue ? (HttpStatusCode?)StatusCode.Value : null;

        /// <summary>
        /// Null when there was no response or it could not be read.
        /// </summary>
        public string ResponseBody => _snapshot.Body;

        public string ContentType => _snapshot.ContentType;

        public IEnumerable<KeyValuePair<string, string>> Headers => _snapshot.Headers;

        /// <summary>
        /// Case-insensitive; null when the header is absent.
        /// </summary>
        public string ResponseHeader(string name)
            => _snapshot.Headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();

        /// <summary>
        /// e.g. "StatusCode=404 (NotFound), Status=ProtocolError, Message=…, ContentType=…,
        /// ResponseBody=…" (body capped); headers are added when includeHeaders, sensitive ones
        /// masked.
        /// </summary>
        public string GetAsSummaryString(string separator = ", ", bool includeHeaders = false)
        {
            var parts = new List<string>
            {
                "StatusCode=" + (StatusCode.HasValue ? StatusCode.Value + " (" + (HttpStatusCode)StatusCode.Value + ")" : "NULL"),
                "Status=" + WebException.Status,
                "Message=" + WebException.Message
            };
            if (!string.IsNullOrEmpty(ContentType))
                parts.Add("ContentType=" + ContentType);
            if (!string.IsNullOrEmpty(ResponseBody))
                parts.Add("ResponseBody=" + ResponseBody.EXT_CapLength(MaxBodyInSummary, "..."));
            if (includeHeaders)
                foreach (var h in Headers)
                    parts.Add("Header_" + h.Key + "=" + (CONSTS.SENSITIVE_HTTP_HEADERS.Any(s => s.EXT_AreSameLetters(h.Key)) ? CONSTS.SENSITIVE_PARAM_VALUE_PLACEHOLDER : h.Value));
            return string.Join(separator ?? ", ", parts);
        }

        /// <summary>
        /// What was read from the response, once.
        /// </summary>
        private sealed class Snapshot
        {
            public readonly int? StatusCode;
            public readonly string ContentType;
            public readonly string Body;
            public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

            public Snapshot(WebResponse response)
            {
                if (response == null)
                    return;
                StatusCode = HttpWebResponseHelper.GetStatusCode(response);
                try
                {
                    ContentType = response.ContentType;
                    var headers = response.Headers;
                    if (headers != null)
                        foreach (var key in headers.AllKeys)
                            Headers.Add(new KeyValuePair<string, string>(key, headers[key]));
                }
                catch (Exception)
                {
                    // A disposed response has no headers left to read.
                }
                try
                {
                    using (var stream = response.GetResponseStream())
                        if (stream != null)
                            using (var reader = new StreamReader(stream, HttpWebResponseHelper.GetEncoding(ContentType) ?? Encoding.UTF8))
                                Body = reader.ReadToEnd();
                }
                catch (Exception)
                {
                    // Already read elsewhere or the connection broke; the body stays null.
                }
            }
        }
    }
}
